// Stand-in for the host SDK's motion contracts (SDM.Motion.Abstractions): the point catalog and
// service, the setup service, and the axis handles with their jog helper, as Plugin.Platform.Point
// calls them.
using SDM.Core.Hardware;
using SDM.Core.Models;
using SDM.Motion.Models;

namespace SDM.Motion.Abstractions;

public sealed record PointData(Guid Id, string Name, string ModuleId);

/// <summary>Read access to the modules and their points; module keys are ids in "D" form.</summary>
public interface IPointCatalog
{
    IReadOnlyDictionary<string, ModuleInfo> Modules { get; }
    IReadOnlyList<PointData> ListPoints(Guid moduleId);
    PointData? GetPoint(Guid pointId);
}

public interface IPointService : IPointCatalog
{
    ModuleInfo? GetModule(string moduleId);
    IReadOnlyList<string> RefreshHardwareFromEquipmentCatalog();
    void EnsureWriteAllowed();
    PointCommandResult CommitConfiguration(CommitPointConfigurationCommand command);
    PointCommandResult<IReadOnlyDictionary<Guid, Guid>> TeachBatch(TeachPointsCommand command);
}

public interface ISetupService
{
    Task<IReadOnlyList<Setup>> ListSetupsAsync(SetupQuery query, CancellationToken cancellationToken = default);
    Task<Setup?> GetSetupAsync(Guid setupId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SetupVersion>> GetSetupVersionsAsync(Guid setupId, CancellationToken cancellationToken = default);
    Task<SetupValidationReport> ValidateCoverageAsync(SetupRef setupRef, IReadOnlyCollection<Guid> requiredPointIds, CancellationToken cancellationToken = default);
    Task<SetupCommandResult<Setup>> CreateSetupAsync(CreateSetupCommand command, CancellationToken cancellationToken = default);
    Task<SetupCommandResult<Setup>> RenameSetupAsync(RenameSetupCommand command, CancellationToken cancellationToken = default);
    Task<SetupCommandResult<Setup>> SetSetupStatusAsync(SetSetupStatusCommand command, CancellationToken cancellationToken = default);
    Task<SetupCommandResult> DeleteSetupAsync(DeleteSetupCommand command, CancellationToken cancellationToken = default);
    Task<SetupCommandResult<SetupVersion>> PublishSetupVersionAsync(PublishSetupVersionCommand command, CancellationToken cancellationToken = default);
    Task<SetupRef?> GetAppliedSetupAsync(string equipmentId, CancellationToken cancellationToken = default);
    Task<SetupCommandResult> LoadSetupVersionAsync(LoadSetupVersionCommand command, CancellationToken cancellationToken = default);
}

public interface IMotionAxis : IHardwareHandle
{
    AxisParam Parameters { get; }
    double PositionMm { get; }
    bool IsEnabled { get; }
    bool IsHomed { get; }

    /// <summary>Reads the axis state into PositionMm, IsEnabled and IsHomed.</summary>
    void Refresh();
    Task<bool> EnableAsync(CancellationToken ct);
    Task<bool> DisableAsync(CancellationToken ct);
    Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct);
    Task<bool> ClearErrorAsync(CancellationToken ct);
    Task<bool> MoveAbsAsync(double positionMm, double velocityMmPerSec, double? accelerationMmPerSec2 = null, CancellationToken ct = default);
    Task<bool> MoveRelAsync(double distanceMm, double velocityMmPerSec, double? accelerationMmPerSec2 = null, CancellationToken ct = default);
    /// <summary>Starts a continuous move at a signed velocity until stopped.</summary>
    Task<bool> StartJogAsync(double velocityMmPerSec, CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}

/// <summary>The machine's hardware handles by key; an unknown key throws KeyNotFoundException.</summary>
public interface IHardwareHandleTable
{
    IReadOnlyList<IMotionAxis> Axes { get; }
    IMotionAxis GetAxis(string key);
    IHardwareHandle GetDigitalInput(string key);
    IHardwareHandle GetDigitalOutput(string key);
}

public interface IMotionAxisCoordinator
{
    /// <summary>Moves every axis to its position together; true when all arrive.</summary>
    Task<bool> MoveToPointAsync(IReadOnlyList<IMotionAxis> axes, IReadOnlyList<double> positions, double velocityMmPerSec, CancellationToken ct);
}

public sealed record AxisJogDirectStartResult(bool Success, Exception? Error);

/// <summary>Starts and stops a jog directly on an axis.</summary>
public static class AxisJogController
{
    public static double SignedVelocityMmPerSec(double speedMmPerSec, bool positive) =>
        positive ? Math.Abs(speedMmPerSec) : -Math.Abs(speedMmPerSec);

    public static async Task<AxisJogDirectStartResult> StartDirectAsync(IMotionAxis axis, double velocityMmPerSec, CancellationToken ct)
    {
        try
        {
            return new AxisJogDirectStartResult(await axis.StartJogAsync(velocityMmPerSec, ct), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new AxisJogDirectStartResult(false, ex);
        }
    }

    public static Task StopDirectAsync(IMotionAxis axis, CancellationToken ct) => axis.StopAsync(ct);
}
