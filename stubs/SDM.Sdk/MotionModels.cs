// Stand-in for the host SDK's motion models (SDM.Motion.Models, SDM.Motion.Events): point
// definitions and revisions with their validation, setups with their commands and results, and the
// axis parameters, as Plugin.Platform.Point uses them.
using SDM.Core.Events;
using SDM.Core.Models;

namespace SDM.Motion.Models
{
    public enum PointValueSource
    {
        Taught,
        Teach,
        Create,
        Migrate
    }

    public enum PointPurpose
    {
        Operation,
        General,
        SafePath
    }

    public enum PointDefStatus
    {
        Draft,
        Published
    }

    public readonly record struct CoordinateSystemRef(Guid Id, int Version);

    public readonly record struct PointRef(Guid PointId, int DefVersion);

    public sealed record AxisMotionParams(
        string AxisPath,
        double VelocityMmPerSec,
        double AccelerationMmPerSec2,
        double DecelerationMmPerSec2,
        bool Enabled)
    {
        public int ExecutionOrder { get; init; }
        public int ExecutionGroup { get; init; }
    }

    public sealed class PointDef
    {
        public Guid PointId { get; init; }
        public int DefVersion { get; init; } = 1;
        public string DisplayName { get; init; } = string.Empty;
        public string Key { get; init; } = string.Empty;
        public string ModulePath { get; init; } = string.Empty;
        public string EquipmentScope { get; init; } = string.Empty;
        public CoordinateSystemRef CoordinateSystemRef { get; init; }
        public IReadOnlyList<string> AxisPaths { get; init; } = [];
        public PointPurpose Purpose { get; init; }
        public IReadOnlyList<string> CustomerEditableAxisPaths { get; init; } = [];
        public PointDefStatus Status { get; init; }
    }

    public sealed class PointValueRevision
    {
        public Guid RevisionId { get; init; }
        public PointRef PointRef { get; init; }
        public string EquipmentId { get; init; } = string.Empty;
        public IReadOnlyList<double> Values { get; init; } = [];
        public IReadOnlyList<AxisMotionParams> AxisParams { get; init; } = [];
        public string MotionMode { get; init; } = "Linkage";
        public PointValueSource Source { get; init; }
        public Guid? BaseRevisionId { get; init; }
        public DateTimeOffset TaughtAt { get; init; }
        public string TaughtBy { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
    }

    public sealed record PointValidationResult(bool IsAccepted, string ReasonCode, string Message)
    {
        public static PointValidationResult Accepted { get; } = new(true, string.Empty, string.Empty);

        public static PointValidationResult Reject(string reasonCode, string message) => new(false, reasonCode, message);
    }

    public static class PointValidation
    {
        /// <summary>Checks the point and coordinate system ids and that every axis path is set and unique.</summary>
        public static PointValidationResult ValidateDef(PointDef def)
        {
            if (def.PointId == Guid.Empty || def.CoordinateSystemRef.Id == Guid.Empty)
                return PointValidationResult.Reject("POINT_DEF_INVALID", $"点位或坐标系身份缺失: {def.DisplayName}");
            if (def.AxisPaths.Any(string.IsNullOrWhiteSpace)
                || def.AxisPaths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != def.AxisPaths.Count)
                return PointValidationResult.Reject("POINT_AXIS_PATH_INVALID", $"轴路径为空或重复: {def.DisplayName}");
            return PointValidationResult.Accepted;
        }

        /// <summary>
        /// Checks that the revision belongs to the definition and version, holds one finite value per
        /// axis, and is empty only where allowed.
        /// </summary>
        public static PointValidationResult ValidateRevision(PointDef def, PointValueRevision revision, bool allowEmptyValues)
        {
            if (revision.RevisionId == Guid.Empty || revision.PointRef.PointId != def.PointId
                || revision.PointRef.DefVersion != def.DefVersion)
                return PointValidationResult.Reject("POINT_REVISION_INVALID", $"点位修订与定义不符: {def.DisplayName}");
            if (revision.Values.Count == 0 && def.AxisPaths.Count > 0)
                return allowEmptyValues
                    ? PointValidationResult.Accepted
                    : PointValidationResult.Reject("POINT_VALUE_EMPTY", $"点位值不能为空: {def.DisplayName}");
            if (revision.Values.Count != def.AxisPaths.Count)
                return PointValidationResult.Reject("POINT_VALUE_DIMENSION_MISMATCH", $"值数量与轴数量不一致: {def.DisplayName}");
            if (revision.Values.Any(value => !double.IsFinite(value)))
                return PointValidationResult.Reject("POINT_VALUE_NOT_FINITE", $"点位值必须是有限数: {def.DisplayName}");
            return PointValidationResult.Accepted;
        }
    }

    public sealed class SetupPointValue
    {
        public IReadOnlyList<double> Values { get; init; } = [];
        public IReadOnlyList<AxisMotionParams> AxisParams { get; init; } = [];
        public string MotionMode { get; init; } = "Linkage";
    }

    public sealed record Setup
    {
        public Guid SetupId { get; init; }
        public string EquipmentId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public bool IsActive { get; init; }
    }

    public sealed class SetupVersion
    {
        public Guid SetupId { get; init; }
        public int VersionNo { get; init; }
        public IReadOnlyDictionary<Guid, SetupPointValue> Points { get; init; } = new Dictionary<Guid, SetupPointValue>();
        public IReadOnlyDictionary<string, string> Attributes { get; init; } = new Dictionary<string, string>();
        public string ChangeNote { get; init; } = string.Empty;
        public string PublishedBy { get; init; } = string.Empty;
        public DateTimeOffset PublishedAt { get; init; }
    }

    public readonly record struct SetupRef(Guid SetupId, int VersionNo)
    {
        public bool IsEmpty => SetupId == Guid.Empty;

        public override string ToString() => $"{SetupId:D}#{VersionNo}";
    }

    public sealed record SetupQuery(string EquipmentId, string? SearchText, bool? IsActive);

    public sealed record CreateSetupCommand(string EquipmentId, string Name, string Description, string CreatedBy);

    public sealed record RenameSetupCommand(Guid SetupId, string Name, string UpdatedBy);

    public sealed record SetSetupStatusCommand(Guid SetupId, bool IsActive, string UpdatedBy);

    public sealed record DeleteSetupCommand(Guid SetupId, string DeletedBy);

    public sealed record PublishSetupVersionCommand(
        Guid SetupId,
        IReadOnlyDictionary<string, string> Attributes,
        string ChangeNote,
        string PublishedBy);

    public sealed record LoadSetupVersionCommand(Guid SetupId, int VersionNo, string AppliedBy);

    public sealed record SetupCommandResult(bool IsSuccess, string ErrorCode, string Message)
    {
        public static SetupCommandResult Ok() => new(true, string.Empty, string.Empty);

        public static SetupCommandResult Fail(string errorCode, string message) => new(false, errorCode, message);
    }

    public sealed record SetupCommandResult<T>(bool IsSuccess, string ErrorCode, string Message, T? Value)
    {
        public static SetupCommandResult<T> Ok(T value) => new(true, string.Empty, string.Empty, value);

        public static SetupCommandResult<T> Fail(string errorCode, string message) => new(false, errorCode, message, default);
    }

    public sealed record SetupValidationReport(bool IsAccepted, string ReasonCode, string Message, IReadOnlyList<Guid>? MissingPointIds)
    {
        public static SetupValidationReport Accepted { get; } = new(true, string.Empty, string.Empty, null);

        public static SetupValidationReport Reject(string reasonCode, string message, IReadOnlyList<Guid>? missingPointIds) =>
            new(false, reasonCode, message, missingPointIds);
    }

    /// <summary>The point editor's draft modules, keyed by module id.</summary>
    public sealed record CommitPointConfigurationCommand(
        IReadOnlyDictionary<string, ModuleInfo> Modules,
        string Source,
        string Reason);

    /// <summary>Values to teach, per point id in axis order.</summary>
    public sealed record TeachPointsCommand(
        IReadOnlyDictionary<Guid, IReadOnlyList<double>> Values,
        string Source,
        string Actor);

    public sealed record PointCommandResult(bool IsSuccess, string ErrorCode, string Message)
    {
        public static PointCommandResult Ok() => new(true, string.Empty, string.Empty);

        public static PointCommandResult Fail(string errorCode, string message) => new(false, errorCode, message);
    }

    public sealed record PointCommandResult<T>(bool IsSuccess, string ErrorCode, string Message, T? Value)
    {
        public static PointCommandResult<T> Ok(T value) => new(true, string.Empty, string.Empty, value);

        public static PointCommandResult<T> Fail(string errorCode, string message) => new(false, errorCode, message, default);
    }

    public enum HomeMode
    {
        HomeSwitch,
        LimitSwitch
    }

    public enum HomeDirection
    {
        Negative,
        Positive
    }

    public sealed class AxisParam
    {
        public double MaxVelocityMmPerSec { get; init; } = 100;
        public HomeMode HomeMode { get; init; }
        public HomeDirection HomeDirection { get; init; }
        public double HomeVelocityMmPerSec { get; init; } = 10;
        public double HomeAccelerationMmPerSec2 { get; init; } = 100;
        public double DecelerationMmPerSec2 { get; init; } = 100;
        public double HomeOffsetMm { get; init; }
    }

    public sealed class MotionAxisHomeOptions
    {
        public HomeMode Mode { get; init; }
        public HomeDirection Direction { get; init; }
        public double VelocityMmPerSec { get; init; }
        public double AccelerationMmPerSec2 { get; init; }
        public double DecelerationMmPerSec2 { get; init; }
        public double OffsetMm { get; init; }
    }
}

namespace SDM.Motion.Events
{
    using SDM.Motion.Models;

    /// <summary>A setup version's point values were applied to the equipment.</summary>
    public sealed record PointSetAppliedEvent(SetupRef SourceSetup, string EquipmentId, string AppliedBy);

    /// <summary>The setup list or a setup's versions changed.</summary>
    public sealed class SetupWorkbenchChangedEvent : SDMEventBase
    {
    }

    /// <summary>Asks the point editor to open a module, and a point in it when named.</summary>
    public sealed record OpenPointEditorRequestEvent(Guid ModuleId, string? PointName);
}
