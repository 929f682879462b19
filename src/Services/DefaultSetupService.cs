/*
 * Keeps named device setups per equipment, and numbered snapshots of their point values, in one
 * JSON document, and serves lookups and commands on them. Every public and internal async method
 * takes the single-slot semaphore before touching the in-memory document, so the private helpers
 * below run under that lock. Commands follow one pattern: check permission, validate, change the
 * document, write it atomically, then notify listeners and write an audit entry. A failed write
 * reloads the file and rethrows. Loading a version pushes its point values to the point service,
 * mirrors its attributes into read-only variables, records it as the equipment's applied setup and
 * raises an applied event.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Events;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Plugin.Platform.Point.Models;
using CoreModels = SDM.Core.Models;

namespace Plugin.Platform.Point.Services;

[Singleton]
[Singleton<ISetupService>]
public sealed class DefaultSetupService : ISetupService
{
    /// <summary>
    /// Owner name used as the publisher of auto-created default versions, and as the owner of the
    /// Setup variable prefix and of each variable registered here.
    /// </summary>
    private const string Owner = "Plugin.Platform.Point";

    private readonly IJsonStore _jsonStore;
    private readonly DefaultPointService _points;
    private readonly ILogService _logger;
    private readonly IEventAggregator? _eventBus;
    private readonly ISecurityAuditService? _audit;
    private readonly ISecurityService? _security;
    private readonly IVariableEditor? _variables;
    private readonly string _path;
    /// <summary>
    /// Single-permit gate that serializes all reads and writes of _document. SemaphoreSlim is not
    /// reentrant, so code holding it must not call another gated method on this service.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Whole persisted state: setups, their versions and the applied setup per equipment. It is
    /// replaced as a whole when loaded or when a write fails.
    /// </summary>
    private SetupAuthorityDocument _document = new();
    /// <summary>
    /// Attribute keys must start with an ASCII letter and continue with letters, digits,
    /// underscore, dot or hyphen. For example, Line.A-1 passes, while 1st or a key containing a
    /// space fails.
    /// </summary>
    private static readonly Regex AttributeKeyPattern = new(
        "^[A-Za-z][A-Za-z0-9_.-]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public DefaultSetupService(
        IJsonStore jsonStore,
        IStoragePathService storagePathService,
        DefaultPointService points,
        ILogService logger,
        IEventAggregator? eventBus = null,
        ISecurityAuditService? audit = null,
        IVariableEditor? variables = null,
        ISecurityService? security = null)
    {
        _jsonStore = jsonStore;
        _points = points;
        _logger = logger;
        _eventBus = eventBus;
        _audit = audit;
        _variables = variables;
        _security = security;
        // All state lives in this one file under the storage service's Points data folder.
        _path = storagePathService.GetDataPath("Points", "Setups.json");
    }

    /// <summary>
    /// Reads the file without taking the gate. A missing file yields a fresh document, and null
    /// collections from the file become empty lists so later queries need no null checks.
    /// </summary>
    internal void Load()
    {
        _document = _jsonStore.ReadOrDefault<SetupAuthorityDocument>(_path) ?? new();
        _document.Setups ??= [];
        _document.Versions ??= [];
        _logger.Info($"加载设备预设: {_document.Setups.Count} 个谱系, {_document.Versions.Count} 个快照");
    }

    /// <summary>
    /// Creates the equipment's default setup, with a first version holding the current Work point
    /// values, unless that setup already exists with at least one version.
    /// </summary>
    internal async Task EnsureMachineDefaultSetupAsync(
        string equipmentId,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace equipment id makes the call return without doing anything.
        var id = NormalizeEquipmentId(equipmentId);
        if (id.Length == 0) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setupName = $"{id} 默认 Setup";
            // Matches by equipment and name only, ignoring IsActive, so an inactive default setup
            // is reused rather than duplicated.
            var setup = _document.Setups.FirstOrDefault(item =>
                Same(item.EquipmentId, id)
                && Same(item.Name, setupName));
            // A default setup that exists but has no versions falls through and gets its first
            // version below.
            if (setup is not null && _document.Versions.Any(item => item.SetupId == setup.SetupId))
            {
                return;
            }

            // The snapshot is taken only after the existing-version check, so an equipment that is
            // already provisioned does no point work.
            var points = _points.SnapshotCurrentWorkPoints();
            // When there are no Work points, no setup is created and nothing is saved.
            if (points.Count == 0)
            {
                _logger.Warn($"未创建 {setupName}：当前机型没有可快照的 Work 点位。");
                return;
            }

            // The setup is added only after the empty-point check, so a skipped provisioning
            // leaves no empty setup in the document.
            if (setup is null)
            {
                setup = new Setup
                {
                    SetupId = Guid.NewGuid(),
                    EquipmentId = id,
                    Name = setupName,
                    Description = $"{id} 新建配方使用的默认设备预设",
                    IsActive = true
                };
                _document.Setups.Add(setup);
            }

            // Attributes use an ordinal comparer, the same as versions built by CopyAttributes.
            var version = new SetupVersion
            {
                SetupId = setup.SetupId,
                VersionNo = NextVersionNo(setup.SetupId),
                Points = points,
                Attributes = new Dictionary<string, string>(StringComparer.Ordinal),
                PublishedBy = Owner,
                PublishedAt = DateTimeOffset.UtcNow
            };
            _document.Versions.Add(version);
            // Writing before auditing means a failed write throws here and leaves no success
            // entry.
            PersistAndNotify();
            Audit("Setup.Default.Provision", setup, Owner, AuditResult.Success,
                $"version={version.VersionNo}; points={points.Count}");
            _logger.Info($"已创建默认设备预设: {setupName}, Work 点位={points.Count}");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<Setup>> ListSetupsAsync(
        SetupQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var equipmentId = NormalizeEquipmentId(query.EquipmentId);
            var search = query.SearchText?.Trim() ?? string.Empty;
            return _document.Setups
                .Where(item => equipmentId.Length == 0 || Same(item.EquipmentId, equipmentId))
                .Where(item => query.IsActive is null || item.IsActive == query.IsActive)
                .Where(item => search.Length == 0
                    || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || item.Description.Contains(search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    public async Task<Setup?> GetSetupAsync(Guid setupId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return FindSetup(setupId); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Versions come back in ascending number order. An unknown setup id gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SetupVersion>> GetSetupVersionsAsync(
        Guid setupId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return _document.Versions
                .Where(item => item.SetupId == setupId)
                .OrderBy(item => item.VersionNo)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rejects when the referenced version is missing or its stored points fail the point service's
    /// check. Otherwise it lists the required ids that are Work points but absent from the
    /// snapshot.
    /// </summary>
    public async Task<SetupValidationReport> ValidateCoverageAsync(
        SetupRef setupRef,
        IReadOnlyCollection<Guid> requiredPointIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requiredPointIds);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var version = FindVersion(setupRef);
            if (version is null)
            {
                return SetupValidationReport.Reject(
                    "SETUP_VERSION_NOT_FOUND",
                    $"Setup 引用不可解析: {setupRef}",
                    null);
            }

            // Stored points are checked again by the point service here, with the same false flag
            // used at publish time.
            var validation = _points.ValidateSnapshotPoints(version.Points, false);
            if (!validation.IsAccepted)
                return SetupValidationReport.Reject(validation.ReasonCode, validation.Message, null);

            // Duplicates are dropped, and ids that are not Work points are never required.
            // Example: required {A (Work), B (not Work), C (Work)} against snapshot {A} reports
            // only C.
            var missing = requiredPointIds.Distinct()
                .Where(pointId => _points.GetPointCategory(pointId) == CoreModels.PointCategory.Work
                    && !version.Points.ContainsKey(pointId))
                .ToArray();
            return missing.Length == 0
                ? SetupValidationReport.Accepted
                : SetupValidationReport.Reject(
                    "SETUP_COVERAGE_INCOMPLETE",
                    "Setup 未覆盖要求的 Work 点位: " + string.Join(", ", missing.Select(item => item.ToString("D"))),
                    missing);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SetupCommandResult<Setup>> CreateSetupAsync(
        CreateSetupCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Permission is checked before input validation, so a denied call is audited as denied
            // even when its input is also invalid.
            if (!Authorize("Motion.Config", "Setup.Create", null, command.CreatedBy)) return Fail<Setup>("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            var equipmentId = NormalizeEquipmentId(command.EquipmentId);
            var name = command.Name?.Trim() ?? string.Empty;
            if (equipmentId.Length == 0 || name.Length == 0)
            {
                return Fail<Setup>("SETUP_NAME_INVALID", "EquipmentId 与 Setup 名称不能为空。");
            }

            // A duplicate is another active setup of the same equipment with the same name,
            // compared case-insensitively.
            if (NameExists(equipmentId, name))
                return Fail<Setup>("SETUP_NAME_DUPLICATE", "同一设备已存在 Setup: " + name);
            var setup = new Setup
            {
                SetupId = Guid.NewGuid(),
                EquipmentId = equipmentId,
                Name = name,
                Description = command.Description?.Trim() ?? string.Empty,
                IsActive = true
            };
            _document.Setups.Add(setup);
            PersistAndNotify();
            Audit("Setup.Create", setup, command.CreatedBy, AuditResult.Success, setup.Description);
            return Ok(setup);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SetupCommandResult<Setup>> RenameSetupAsync(
        RenameSetupCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setup = FindSetup(command.SetupId);
            // Authorization runs before the not-found check, so a denied rename of an unknown id
            // is audited with the generic Point.Setup target.
            if (!Authorize("Motion.Config", "Setup.Rename", setup, command.UpdatedBy)) return Fail<Setup>("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            var name = command.Name?.Trim() ?? string.Empty;
            if (setup is null) return Fail<Setup>("SETUP_NOT_FOUND", "Setup 不存在。");
            // The setup itself is excluded from the duplicate check, so renaming it to its own
            // name, or to a case change of that name, succeeds.
            if (name.Length == 0 || NameExists(setup.EquipmentId, name, setup.SetupId))
                return Fail<Setup>(name.Length == 0 ? "SETUP_NAME_INVALID" : "SETUP_NAME_DUPLICATE", "Setup 名称为空或重名。");

            // Setup records are replaced by a modified copy rather than changed in place.
            var updated = setup with { Name = name };
            ReplaceSetup(updated);
            PersistAndNotify();
            Audit("Setup.Rename", updated, command.UpdatedBy, AuditResult.Success, setup.Name + " -> " + name);
            return Ok(updated);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SetupCommandResult<Setup>> SetSetupStatusAsync(
        SetSetupStatusCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setup = FindSetup(command.SetupId);
            if (!Authorize("Motion.Config", "Setup.Status", setup, command.UpdatedBy)) return Fail<Setup>("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            if (setup is null) return Fail<Setup>("SETUP_NOT_FOUND", "Setup 不存在。");
            // Reactivating is refused while another active setup on the same equipment has the
            // same name, which keeps active names unique. Deactivating needs no name check.
            if (command.IsActive && NameExists(setup.EquipmentId, setup.Name, setup.SetupId))
            {
                return Fail<Setup>("SETUP_NAME_DUPLICATE", "存在同名活动 Setup: " + setup.Name);
            }

            var updated = setup with { IsActive = command.IsActive };
            ReplaceSetup(updated);
            PersistAndNotify();
            Audit("Setup.Status", updated, command.UpdatedBy, AuditResult.Success, $"{setup.IsActive} -> {command.IsActive}");
            return Ok(updated);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SetupCommandResult> DeleteSetupAsync(
        DeleteSetupCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setup = FindSetup(command.SetupId);
            if (!Authorize("Motion.Config", "Setup.Delete", setup, command.DeletedBy)) return SetupCommandResult.Fail("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            if (setup is null) return SetupCommandResult.Fail("SETUP_NOT_FOUND", "Setup 不存在。");
            // Removes the setup and every version that belongs to it, in the same write.
            _document.Setups.RemoveAll(item => item.SetupId == setup.SetupId);
            _document.Versions.RemoveAll(item => item.SetupId == setup.SetupId);
            PersistAndNotify();
            Audit("Setup.Delete", setup, command.DeletedBy, AuditResult.Success, setup.Name);
            return SetupCommandResult.Ok();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The public overload publishes a snapshot of the current Work point values.
    /// </summary>
    public Task<SetupCommandResult<SetupVersion>> PublishSetupVersionAsync(
        PublishSetupVersionCommand command,
        CancellationToken cancellationToken = default)
        => PublishSetupVersionCoreAsync(command, null, cancellationToken);

    /// <summary>
    /// The internal overload publishes the given point revisions instead. Each key is a point id
    /// and each value is a revision of that point.
    /// </summary>
    internal Task<SetupCommandResult<SetupVersion>> PublishSetupVersionAsync(
        PublishSetupVersionCommand command,
        IReadOnlyDictionary<Guid, Guid> revisionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revisionIds);
        return PublishSetupVersionCoreAsync(command, revisionIds, cancellationToken);
    }

    /// <summary>
    /// Checks run in this order: permission, setup existence, active state, non-empty point set,
    /// point validation, then attribute validity. Every rejection after the permission check is
    /// audited as denied, with its reason code.
    /// </summary>
    private async Task<SetupCommandResult<SetupVersion>> PublishSetupVersionCoreAsync(
        PublishSetupVersionCommand command,
        IReadOnlyDictionary<Guid, Guid>? revisionIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setup = FindSetup(command.SetupId);
            if (!Authorize("Motion.Config", "Setup.Publish", setup, command.PublishedBy)) return Fail<SetupVersion>("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            if (setup is null) return Audited<SetupVersion>("Setup.Publish", setup, command.PublishedBy, "SETUP_NOT_FOUND", "Setup 不存在。");
            if (!setup.IsActive) return Audited<SetupVersion>("Setup.Publish", setup, command.PublishedBy, "SETUP_INACTIVE", "只有活动 Setup 可以发布。");
            // SnapshotRevisions throws instead of returning a failure, so a bad revision map
            // leaves this method with no audit entry. The finally block still releases the gate.
            var points = revisionIds is null
                ? _points.SnapshotCurrentWorkPoints()
                : SnapshotRevisions(revisionIds);
            if (points.Count == 0)
                return Audited<SetupVersion>("Setup.Publish", setup, command.PublishedBy, "SETUP_EMPTY_POINT_SET", "当前没有可快照的 Work 点位值。");
            var pointValidation = _points.ValidateSnapshotPoints(points, false);
            if (!pointValidation.IsAccepted)
                return Audited<SetupVersion>("Setup.Publish", setup, command.PublishedBy, pointValidation.ReasonCode, pointValidation.Message);
            // The first invalid attribute aborts the whole publish. Values must be non-blank and
            // free of control characters, so a value containing a tab is refused.
            foreach (var (key, value) in command.Attributes)
            {
                if (!AttributeKeyPattern.IsMatch(key)
                    || string.IsNullOrWhiteSpace(value)
                    || value.Any(char.IsControl))
                    return Audited<SetupVersion>("Setup.Publish", setup, command.PublishedBy, "SETUP_ATTRIBUTE_INVALID", "Setup 属性键或值无效: " + key);
            }
            // VersionNo is computed while the gate is held, so concurrent publishes cannot take
            // the same number.
            var version = new SetupVersion
            {
                SetupId = setup.SetupId,
                VersionNo = NextVersionNo(setup.SetupId),
                Points = points,
                Attributes = CopyAttributes(command.Attributes),
                ChangeNote = command.ChangeNote?.Trim() ?? string.Empty,
                PublishedBy = Actor(command.PublishedBy),
                PublishedAt = DateTimeOffset.UtcNow
            };
            _document.Versions.Add(version);
            PersistAndNotify();
            Audit("Setup.Publish", setup, command.PublishedBy, AuditResult.Success, $"version={version.VersionNo}; points={points.Count}");
            return Ok(version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds point values from stored revisions, copying their value and axis-parameter sequences
    /// into new arrays. A revision that is missing, or that belongs to a point other than its key,
    /// throws InvalidDataException.
    /// </summary>
    private IReadOnlyDictionary<Guid, SetupPointValue> SnapshotRevisions(
        IReadOnlyDictionary<Guid, Guid> revisionIds)
    {
        var values = new Dictionary<Guid, SetupPointValue>();
        foreach (var (pointId, revisionId) in revisionIds)
        {
            var revision = _points.GetRevision(revisionId);
            if (revision is null || revision.PointRef.PointId != pointId)
                throw new InvalidDataException(
                    $"点位修订不可解析: point={pointId:D}, revision={revisionId:D}");
            values[pointId] = new SetupPointValue
            {
                Values = revision.Values.ToArray(),
                AxisParams = revision.AxisParams.ToArray(),
                MotionMode = revision.MotionMode
            };
        }
        return values;
    }

    /// <summary>
    /// Returns the setup last loaded for the equipment, or null for a blank id or for an equipment
    /// with no applied entry.
    /// </summary>
    public async Task<SetupRef?> GetAppliedSetupAsync(
        string equipmentId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var id = NormalizeEquipmentId(equipmentId);
            return id.Length > 0 && _document.Applied.TryGetValue(id, out var applied)
                ? applied
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies a stored version to the live points. It then updates variables on a best-effort
    /// basis, records the version as applied, writes the file and raises the applied event.
    /// Variable and event failures are logged as warnings and do not fail the call.
    /// </summary>
    public async Task<SetupCommandResult> LoadSetupVersionAsync(
        LoadSetupVersionCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var setup = FindSetup(command.SetupId);
            var version = FindVersion(new SetupRef(command.SetupId, command.VersionNo));
            if (!Authorize("Motion.Config", "Setup.Load", setup, command.AppliedBy)) return SetupCommandResult.Fail("SECURITY_PERMISSION_DENIED", "缺少权限 Motion.Config。");
            if (setup is null || version is null)
            {
                return AuditedPlain(
                    "Setup.Load",
                    setup,
                    command.AppliedBy,
                    "SETUP_VERSION_NOT_FOUND",
                    $"Setup 版本不存在: {command.SetupId:D}#{command.VersionNo}");
            }

            try
            {
                _points.ApplySnapshot(version.Points, Actor(command.AppliedBy));
            }
            catch (Exception ex)
            {
                _logger.Error("加载 Setup 快照失败: " + ex.Message, ex);
                return AuditedPlain("Setup.Load", setup, command.AppliedBy,
                    "SETUP_DIMENSION_MISMATCH", ex.Message);
            }

            WriteSetupVariables(setup, version);
            // Keyed by the equipment id as stored on the setup, not as typed by the caller.
            _document.Applied[setup.EquipmentId] = new SetupRef(setup.SetupId, version.VersionNo);
            // Uses Persist rather than PersistAndNotify. Loading raises the applied event below
            // instead of the workbench-changed event.
            Persist();
            TryPublishAppliedEvent(new SetupRef(setup.SetupId, version.VersionNo),
                setup.EquipmentId, command.AppliedBy);
            Audit("Setup.Load", setup, command.AppliedBy, AuditResult.Success,
                $"version={version.VersionNo}; points={version.Points.Count}");
            return SetupCommandResult.Ok();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Mirrors each version attribute as Setup/&lt;key&gt;, plus the current setup name and version
    /// number. A failure part-way leaves the earlier variables written and is logged, not thrown,
    /// because the point values are already live.
    /// </summary>
    private void WriteSetupVariables(Setup setup, SetupVersion version)
    {
        if (_variables is null) return;
        try
        {
            _variables.RegisterPrefix("Setup", Owner);
            foreach (var (key, value) in version.Attributes)
            {
                // ParseScalar sets the variable type at first registration. Example: attribute
                // Speed with text 12 becomes a Long variable Setup/Speed holding 12.
                EnsureVariable("Setup/" + key, ParseScalar(value), key);
                WriteVariable("Setup/" + key, ParseScalar(value));
            }
            // The name and version variables are written after the attributes, so an attribute
            // failure leaves them holding the previously loaded setup's values.
            EnsureVariable("Setup/CurrentSetupName", setup.Name, "Current Setup");
            EnsureVariable("Setup/CurrentVersionNo", version.VersionNo, "Current Setup Version");
            WriteVariable("Setup/CurrentSetupName", setup.Name);
            WriteVariable("Setup/CurrentVersionNo", version.VersionNo);
        }
        catch (Exception ex)
        {
            _logger.Warn("Setup 变量写入失败（点位值已生效）: " + ex.Message);
        }
    }

    /// <summary>
    /// Exceptions are swallowed and logged because the snapshot and its applied record are already
    /// committed when this runs.
    /// </summary>
    private void TryPublishAppliedEvent(
        SetupRef sourceSetup,
        string equipmentId,
        string appliedBy)
    {
        try
        {
            _eventBus?.GetEvent<PubSubEvent<PointSetAppliedEvent>>().Publish(
                new PointSetAppliedEvent(sourceSetup, equipmentId, appliedBy));
        }
        catch (Exception ex)
        {
            _logger.Warn("快照已加载，但 PointSetApplied 事件发布失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Registers a read-only system variable only when the path is unknown. An existing definition
    /// is left untouched, so its type stays as first registered even if later values parse to
    /// another type.
    /// </summary>
    private void EnsureVariable(string path, object value, string displayName)
    {
        if (_variables!.GetDef(path) is null)
        {
            _variables.Register(new VariableDef
            {
                Id = StableVariableId(path),
                Path = path,
                DisplayName = displayName,
                Type = ToVarType(value),
                DefaultValue = null,
                Source = VarSource.Internal,
                Access = VarAccess.ReadOnly,
                Kind = VariableKind.System,
                Owner = Owner
            });
        }
    }

    /// <summary>
    /// An unchanged value counts as success. Any other verdict throws, and WriteSetupVariables
    /// turns that into a warning.
    /// </summary>
    private void WriteVariable(string path, object value)
    {
        var result = _variables!.Set(path, value, new WriteOrigin("Setup"));
        if (result.Verdict is not (WriteVerdict.Ok or WriteVerdict.NoOpSame))
            throw new InvalidOperationException($"Setup 变量写入未生效: {path}, verdict={result.Verdict}");
    }

    /// <summary>
    /// On a failed write, the in-memory document is discarded and reloaded from the file, which
    /// undoes the unsaved change. The original exception is then rethrown to the command.
    /// </summary>
    private void Persist()
    {
        try
        {
            _jsonStore.WriteAtomic(_path, _document);
        }
        catch
        {
            _document = _jsonStore.ReadOrDefault<SetupAuthorityDocument>(_path) ?? new();
            // Filled in as Load does, for an older file whose collections are null.
            _document.Setups ??= [];
            _document.Versions ??= [];
            throw;
        }
    }

    /// <summary>
    /// The change event goes out only after a successful write, because Persist throws first on
    /// failure.
    /// </summary>
    private void PersistAndNotify()
    {
        Persist();
        _eventBus?.GetEvent<PubSubEvent<SetupWorkbenchChangedEvent>>().Publish(new SetupWorkbenchChangedEvent());
    }
    private Setup? FindSetup(Guid id) => _document.Setups.FirstOrDefault(item => item.SetupId == id);
    private SetupVersion? FindVersion(SetupRef reference) => _document.Versions.FirstOrDefault(item => item.SetupId == reference.SetupId && item.VersionNo == reference.VersionNo);
    private void ReplaceSetup(Setup value) { _document.Setups.RemoveAll(item => item.SetupId == value.SetupId); _document.Setups.Add(value); }
    /// <summary>
    /// The next number is one more than the highest existing number for the setup, so gaps are not
    /// reused. Versions 1, 2 and 5 give 6, and no versions give 1.
    /// </summary>
    private int NextVersionNo(Guid setupId) => _document.Versions.Where(item => item.SetupId == setupId).Select(item => item.VersionNo).DefaultIfEmpty(0).Max() + 1;
    /// <summary>
    /// Only active setups count. The except id skips the setup being changed.
    /// </summary>
    private bool NameExists(string equipmentId, string name, Guid? except = null) => _document.Setups.Any(item => item.SetupId != except && item.IsActive && Same(item.EquipmentId, equipmentId) && Same(item.Name, name));
    /// <summary>
    /// Target is Point.Setup/&lt;id in D format&gt;, or just Point.Setup when no setup was found,
    /// in which case Context is null.
    /// </summary>
    private void Audit(string action, Setup? setup, string username, AuditResult result, string detail)
    {
        _audit?.Log(new SecurityAuditEntry
        {
            Username = Actor(username),
            Action = action,
            Target = setup is null ? "Point.Setup" : $"Point.Setup/{setup.SetupId:D}",
            Result = result,
            Detail = detail,
            Context = setup is null ? null : new Dictionary<string, object>
            {
                ["SetupId"] = setup.SetupId,
                ["EquipmentId"] = setup.EquipmentId
            }
        });
    }
    /// <summary>
    /// With no security service, every action is allowed. A denial is audited under the signed-in
    /// user name when one exists, otherwise under the requested actor.
    /// </summary>
    private bool Authorize(string permissionCode, string action, Setup? setup, string actor)
    {
        if (_security is null || _security.HasPermission(permissionCode)) return true;
        Audit(action, setup, EffectiveActor(actor), AuditResult.Denied, "Permission denied: " + permissionCode);
        return false;
    }
    private string EffectiveActor(string requested) => string.IsNullOrWhiteSpace(_security?.CurrentUser?.Username) ? Actor(requested) : _security.CurrentUser!.Username.Trim();
    private static SetupCommandResult<T> Ok<T>(T value) => SetupCommandResult<T>.Ok(value);
    private static SetupCommandResult<T> Fail<T>(string code, string message) => SetupCommandResult<T>.Fail(code, message);
    /// <summary>
    /// Records a denied audit entry with the reason code prefixed to the message, then returns the
    /// typed failure. AuditedPlain does the same for untyped results.
    /// </summary>
    private SetupCommandResult<T> Audited<T>(string action, Setup? setup, string actor, string code, string message)
    {
        Audit(action, setup, actor, AuditResult.Denied, code + ": " + message);
        return Fail<T>(code, message);
    }
    private SetupCommandResult AuditedPlain(string action, Setup? setup, string actor, string code, string message)
    {
        Audit(action, setup, actor, AuditResult.Denied, code + ": " + message);
        return SetupCommandResult.Fail(code, message);
    }
    /// <summary>
    /// Blank actors are recorded as local, and other actors are trimmed.
    /// </summary>
    private static string Actor(string? value) => string.IsNullOrWhiteSpace(value) ? "local" : value.Trim();
    private static string NormalizeEquipmentId(string? value) => value?.Trim() ?? string.Empty;
    /// <summary>
    /// All equipment and name comparisons are ordinal and ignore case.
    /// </summary>
    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null attribute map becomes an empty ordinal dictionary. The new dictionary means the
    /// stored version does not share the command's map.
    /// </summary>
    private static Dictionary<string, string> CopyAttributes(IReadOnlyDictionary<string, string>? source) => source?.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
    /// <summary>
    /// Turns attribute text into the most specific type: bool first, then a 64-bit integer, then a
    /// finite double, otherwise the text itself. Examples: True gives true, 42 gives 42L, 1e3 gives
    /// 1000.0, and NaN stays text because non-finite doubles are rejected. Non-string values pass
    /// through unchanged.
    /// </summary>
    private static object ParseScalar(object value)
    {
        if (value is not string text) return value;
        if (bool.TryParse(text, out var flag)) return flag;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && double.IsFinite(real)) return real;
        return text;
    }
    /// <summary>
    /// long maps to Long, so integer attributes become Long variables, while the int version number
    /// becomes an Int variable.
    /// </summary>
    private static VarType ToVarType(object value) => value switch { bool => VarType.Bool, int => VarType.Int, long => VarType.Long, float or double or decimal => VarType.Double, _ => VarType.String };
    /// <summary>
    /// Derives a deterministic variable id from the path. The prefixed path is upper-cased and
    /// hashed with SHA-256, and the first 16 bytes form the Guid. As a result, Setup/speed and
    /// Setup/Speed get the same id on every run.
    /// </summary>
    private static Guid StableVariableId(string path) => new(SHA256.HashData(Encoding.UTF8.GetBytes(("Plugin.Platform.Point:" + path).ToUpperInvariant()))[..16]);
}
