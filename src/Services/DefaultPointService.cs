/*
 * Serves point lookups, snapshots and edits by pairing a PointAuthorityStore, which holds
 * definitions and revisions, with a Modules map rebuilt from the captured equipment and the
 * hardware snapshots. Load must come first: it loads the store, sets the flag that
 * EnsureWriteAllowed checks, and rebuilds Modules. Lookups of definitions and revisions go
 * straight to the store, while module and point listings read Modules. Snapshot application,
 * reconciliation and configuration commits rebuild Modules after changing the store. Commit and
 * teach report a denied write or a refused point as a PointCommandResult failure instead of
 * throwing.
 */
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Equipment.Cfg;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Point.Services;

/// <summary>
/// 点位服务：点位定义与修订经 PointAuthorityStore 持久化，模组硬件经 PointHardwareDirectory 读取。
/// Modules lists every equipment module and every module the store holds points for, keyed by the
/// module id in "D" form. Points committed in a run show in Modules at once but become active
/// (GetDef, teach, setups) only at the next start, because the store captures the active
/// definitions once.
/// </summary>
[Singleton]
[Singleton<IPointService>]
[Singleton<IPointCatalog>]
public sealed class DefaultPointService : IPointService, IPointCatalog
{
    private readonly PointAuthorityStore _store;
    private readonly PointHardwareDirectory _hardware;
    private readonly IActiveMachineDefinition _definition;
    private readonly ILogService _logger;
    private readonly ISecurityService? _security;
    /// <summary>
    /// Replaced as a whole by RebuildModules and never changed in place, so a caller holding an
    /// earlier Modules keeps that old map; it stays empty until the first rebuild.
    /// </summary>
    private Dictionary<string, ModuleInfo> _modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Becomes true only after the store loaded without throwing, and nothing sets it back to
    /// false.
    /// </summary>
    private bool _loaded;

    public DefaultPointService(
        IMachineDocument document,
        IActiveMachineDefinition definition,
        IJsonStore jsonStore,
        ILogService logger,
        IStoragePathService storagePathService,
        PointHardwareDirectory hardware,
        ISecurityService? security = null)
    {
        _store = new PointAuthorityStore(document, definition, jsonStore, logger, storagePathService);
        _definition = definition;
        _hardware = hardware;
        _logger = logger;
        _security = security;
    }

    public IReadOnlyDictionary<string, ModuleInfo> Modules => _modules;

    public void EnsureRuntimeData() => _store.EnsureRuntimeData();

    /// <summary>
    /// Warnings from the rebuild are only logged here, while RefreshHardwareFromEquipmentCatalog
    /// returns them to its caller.
    /// </summary>
    public void Load()
    {
        _store.Load();
        _loaded = true;
        foreach (var warning in RebuildModules())
        {
            _logger.Warn(warning);
        }
    }

    /// <summary>
    /// Parsing and reformatting to "D" lets callers pass any Guid format, such as braces or bare
    /// digits; a string that is not a Guid gives null rather than throwing.
    /// </summary>
    public ModuleInfo? GetModule(string moduleId) =>
        Guid.TryParse(moduleId, out var id) && _modules.TryGetValue(id.ToString("D"), out var module) ? module : null;

    /// <summary>
    /// An unknown module gives an empty array; each point carries the "D" module key, the same key
    /// GetPoint reports.
    /// </summary>
    public IReadOnlyList<PointData> ListPoints(Guid moduleId)
    {
        var key = moduleId.ToString("D");
        return _modules.TryGetValue(key, out var module)
            ? module.EnumeratePointsByName().Select(pair => new PointData(pair.Value.Id, pair.Value.Name, key)).ToArray()
            : [];
    }

    /// <summary>
    /// Linear search over every module; if one point id appears under two modules, the first module
    /// enumerated wins, and a miss gives null.
    /// </summary>
    public PointData? GetPoint(Guid pointId)
    {
        foreach (var (key, module) in _modules)
        {
            if (module.TryGetPoint(pointId, out var point))
                return new PointData(point.Id, point.Name, key);
        }
        return null;
    }

    public PointDef? GetDef(Guid pointId) => _store.GetDef(pointId);

    public PointValueRevision? GetRevision(Guid revisionId) => _store.GetRevision(revisionId);

    public bool TryGetCurrentRevision(Guid pointId, out Guid revisionId) => _store.TryGetCurrentRevision(pointId, out revisionId);

    public PointCategory? GetPointCategory(Guid pointId) => _store.GetCategory(pointId);

    public IReadOnlyDictionary<Guid, SetupPointValue> SnapshotCurrentWorkPoints() => _store.SnapshotCurrentWorkPoints();

    public PointValidationResult ValidateSnapshotPoints(IReadOnlyDictionary<Guid, SetupPointValue> points, bool allowEmpty) =>
        _store.ValidateSnapshotPoints(points, allowEmpty);

    /// <summary>
    /// The rebuild's warnings are dropped here; only Load logs them.
    /// </summary>
    public void ApplySnapshot(IReadOnlyDictionary<Guid, SetupPointValue> points, string appliedBy)
    {
        _store.ApplySnapshot(points, appliedBy);
        RebuildModules();
    }

    /// <summary>Re-reads every module's hardware into Modules; returns the unresolved-endpoint warnings.</summary>
    public IReadOnlyList<string> RefreshHardwareFromEquipmentCatalog() => RebuildModules();

    /// <summary>
    /// Moves the points of a module that left the equipment to the equipment module with the same
    /// path, or removes them when there is none. Saves only when something changed.
    /// </summary>
    public void ReconcileWithEquipmentCatalog()
    {
        // With no equipment modules every stored module would count as gone and all points would
        // be removed, so reconciliation stops here instead.
        var equipmentModules = EquipmentModules();
        if (equipmentModules.Count == 0)
        {
            _logger.Warn("设备目录没有模组，跳过点位与模组对齐。");
            return;
        }

        var changed = 0;
        // Guid.Parse throws on a key that is not a Guid, ending the method before it saves
        // anything.
        foreach (var key in _store.ListModuleKeys())
        {
            var moduleId = Guid.Parse(key);
            if (equipmentModules.ContainsKey(moduleId)) continue;
            var points = _store.ListPointItems(moduleId);
            // path stays null when no point has a non-blank ModulePath, and then only an equipment
            // module whose Path is also null can match.
            var path = points.Select(point => _store.GetDef(point.Id)?.ModulePath)
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
            // Paths are compared without case; when several equipment modules share the path, the
            // first one enumerated wins.
            var target = equipmentModules.Values.FirstOrDefault(module =>
                string.Equals(module.Path, path, StringComparison.OrdinalIgnoreCase));
            if (target is not null)
            {
                // changed adds whatever ReassignModule reports, while a removal adds its point
                // count; removing a module with no points adds zero, so if that is the only
                // change, nothing is saved and Modules is not rebuilt.
                changed += _store.ReassignModule(moduleId, target.Id);
                _logger.Info($"点位对齐: 模组 {key} 的 {points.Count} 个点位迁至 {target.Path} ({target.Id:D})");
            }
            else
            {
                _store.RemoveModule(moduleId);
                changed += points.Count;
                _logger.Warn($"点位对齐: 模组 {key} 已不在设备中，移除其 {points.Count} 个点位");
            }
        }

        if (changed == 0)
        {
            _logger.Info("点位与设备模组一致，无需对齐。");
            return;
        }
        _store.Save();
        RebuildModules();
    }

    /// <summary>Throws when point data is not loaded yet or the user lacks Motion.Config.</summary>
    public void EnsureWriteAllowed()
    {
        // Without an injected security service, any write after Load is allowed; the permission
        // check runs only when one is present.
        if (!_loaded)
            throw new InvalidOperationException("点位数据尚未加载，暂不能修改。");
        if (_security is not null && !_security.HasPermission("Motion.Config"))
            throw new InvalidOperationException("缺少权限 Motion.Config，不能修改点位。");
    }

    /// <summary>Writes the editor's draft modules: every point, then the deletions, then reloads.</summary>
    public PointCommandResult CommitConfiguration(CommitPointConfigurationCommand command)
    {
        // A null command throws at once, and a denied write returns before the second try, so it
        // neither touches the store nor reaches the reloading finally.
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            EnsureWriteAllowed();
        }
        catch (InvalidOperationException ex)
        {
            return PointCommandResult.Fail("POINT_WRITE_DENIED", ex.Message);
        }

        try
        {
            // Equipment modules are read once per commit; a draft module absent from the equipment
            // is still committed, with an empty module path.
            var equipmentModules = EquipmentModules();
            foreach (var (moduleKey, module) in command.Modules)
            {
                // Draft keys that are not Guids are skipped, yet the whole command.Modules still
                // goes to PruneTo.
                if (!Guid.TryParse(moduleKey, out var moduleId)) continue;
                var modulePath = equipmentModules.TryGetValue(moduleId, out var definition) ? definition.Path : string.Empty;
                foreach (var point in module.PointList.Values)
                {
                    _store.CommitPoint(moduleId, point, modulePath);
                }
            }
            // An InvalidDataException from any CommitPoint or from PruneTo jumps past Save; any
            // other exception propagates after the finally block reloads.
            _store.PruneTo(command.Modules);
            _store.Save();
            _logger.Info($"点位配置已提交: {command.Source}, {command.Reason}");
            return PointCommandResult.Ok();
        }
        catch (InvalidDataException ex)
        {
            // The store reports a refused point as "<reason code>: <message>".
            var separator = ex.Message.IndexOf(": ", StringComparison.Ordinal);
            return separator > 0
                ? PointCommandResult.Fail(ex.Message[..separator], ex.Message[(separator + 2)..])
                : PointCommandResult.Fail("POINT_CONFIG_INVALID", ex.Message);
        }
        finally
        {
            // Reloading drops what a failed commit left half-applied and refreshes Modules.
            Load();
        }
    }

    /// <summary>Captures one revision a point; a refused point fails the whole batch.</summary>
    public PointCommandResult<IReadOnlyDictionary<Guid, Guid>> TeachBatch(TeachPointsCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            EnsureWriteAllowed();
        }
        catch (InvalidOperationException ex)
        {
            return PointCommandResult<IReadOnlyDictionary<Guid, Guid>>.Fail("POINT_WRITE_DENIED", ex.Message);
        }

        var revisionIds = new Dictionary<Guid, Guid>();
        // Points are captured in the command's enumeration order, and the first refusal ends the
        // batch with that point's reason code and message, so later points are never tried.
        foreach (var (pointId, values) in command.Values)
        {
            if (!_store.TryCaptureRevision(pointId, values, command.Actor, out var revisionId, out var reasonCode, out var message))
            {
                // Reloading drops the revisions captured for the earlier points of the batch.
                _store.Load();
                return PointCommandResult<IReadOnlyDictionary<Guid, Guid>>.Fail(reasonCode, message);
            }
            revisionIds[pointId] = revisionId;
        }
        // One Save covers the whole batch; unlike CommitConfiguration, a successful teach does not
        // rebuild Modules, and a failure reloads only the store.
        _store.Save();
        _logger.Info($"点位示教: {revisionIds.Count} 个点位, 来源 {command.Source}");
        return PointCommandResult<IReadOnlyDictionary<Guid, Guid>>.Ok(revisionIds);
    }

    /// <summary>
    /// Builds the new map aside and swaps it in at the end, so an exception midway leaves the
    /// previous Modules in place. Equipment ids and stored module keys are merged without
    /// duplicates, so a module known to both appears once, and a module only the store knows gets
    /// an empty description.
    /// </summary>
    private IReadOnlyList<string> RebuildModules()
    {
        var warnings = new List<string>();
        var equipmentModules = EquipmentModules();
        var modules = new Dictionary<string, ModuleInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var moduleId in equipmentModules.Keys.Concat(_store.ListModuleKeys().Select(Guid.Parse)).Distinct())
        {
            var key = moduleId.ToString("D");
            _hardware.TryGetSnapshot(moduleId, out var snapshot);
            warnings.AddRange(snapshot.Warnings);
            modules[key] = new ModuleInfo
            {
                Name = key,
                Description = equipmentModules.TryGetValue(moduleId, out var definition) ? definition.Name : string.Empty,
                AxisList = snapshot.Axes
                    .DistinctBy(axis => axis.AxisKey, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(axis => axis.AxisKey, StringComparer.OrdinalIgnoreCase),
                InputList = snapshot.Inputs.ToList(),
                OutputList = snapshot.Outputs.ToList(),
                PointList = _store.ListPointItems(moduleId)
                    .ToDictionary(point => point.Id.ToString("D"), StringComparer.OrdinalIgnoreCase)
            };
        }
        _modules = modules;
        return warnings;
    }

    /// <summary>
    /// Reads the captured active definition on every call. Missing equipment gives an empty map,
    /// modules with Guid.Empty ids are dropped, and for an id repeated across stations the first
    /// module met wins.
    /// </summary>
    private Dictionary<Guid, ModuleDefinition> EquipmentModules() =>
        (_definition.Capture().Equipment?.Stations ?? [])
            .SelectMany(station => station.Modules)
            .Where(module => module.Id != Guid.Empty)
            .DistinctBy(module => module.Id)
            .ToDictionary(module => module.Id);
}
