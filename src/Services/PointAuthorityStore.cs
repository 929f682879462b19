/*
 * Keeps point definitions and their taught value revisions for the active machine document, both
 * in memory and on disk. Load must run before anything that reads active definitions. It opens an
 * edit session, captures the active definitions once, refills the editable definitions from the
 * edit session, reloads revisions and current-revision pointers from a separate JSON file, and
 * rebuilds the key index. Edits change only the in-memory dictionaries until Save writes
 * definitions back through the edit session and rewrites the revisions file. Setup validation,
 * snapshots and key lookups read the captured active definitions, while listing, committing and
 * removing work on the editable set.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Machine.Configuration;
using SDM.Motion.Models;
using Plugin.Platform.Point.Models;

namespace Plugin.Platform.Point.Services;

/// <summary>活动模组文档点定义权威加载器。</summary>
internal sealed class PointAuthorityStore
{
    /// <summary>
    /// Editable definitions by point id, refilled from the edit session on each Load and changed by
    /// commit, rename, remove and reassign.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredPointDef> _defs = [];
    /// <summary>
    /// Every known revision by revision id, including revisions that are no longer current; nothing
    /// here removes entries except Load, which clears them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredPointRevision> _revisions = [];
    /// <summary>
    /// Point id to its current revision id; Guid.Empty is treated as "no current revision" by
    /// TryGetCurrentRevision.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _current = [];
    /// <summary>
    /// Full key ("ModulePath.Key") to point id, matched without regard to case, so "stage.home" and
    /// "Stage.Home" resolve to the same point.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _keys = new(StringComparer.OrdinalIgnoreCase);
    private readonly IJsonStore _jsonStore;
    private readonly ILogService _logger;
    private readonly IMachineDocument _document;
    private readonly IActiveMachineDefinition _definition;
    private readonly string _revisionsPath;
    /// <summary>
    /// Taken around writing the revisions file, building setup snapshots and applying snapshots, so
    /// each of these sees and writes one consistent set of revisions and pointers.
    /// </summary>
    private readonly object _revisionGate = new();
    /// <summary>
    /// Edit session opened by Load; Save needs it and replaces it with a copy carrying the new
    /// baseline returned by the document save.
    /// </summary>
    private MachineDefinitionEdit? _edit;
    /// <summary>
    /// Definitions captured from the active machine definition; assigned only while still null, so
    /// later Loads keep the first capture.
    /// </summary>
    private IReadOnlyDictionary<Guid, StoredPointDef>? _activeDefs;

    public PointAuthorityStore(
        IMachineDocument document,
        IActiveMachineDefinition definition,
        IJsonStore jsonStore,
        ILogService logger,
        IStoragePathService storagePathService)
    {
        _document = document;
        _definition = definition;
        _jsonStore = jsonStore;
        _logger = logger;
        // The revisions file lives under the data path, apart from the machine document that holds
        // the definitions.
        _revisionsPath = storagePathService.GetDataPath("Points", "PointRevisions.json");
    }

    public string DefinitionPath => _document.Path;
    /// <summary>
    /// Reads the captured active definitions, so it throws until Load has run and does not see
    /// uncommitted edits.
    /// </summary>
    public PointDef? GetDef(Guid pointId) =>
        ActiveDefs.TryGetValue(pointId, out var stored) ? ToDef(stored) : null;

    public PointDef? FindDefByKey(string pointKey)
    {
        // A null or blank key becomes empty and returns null without a lookup; surrounding spaces
        // are ignored, so " Stage.Home " finds "Stage.Home".
        var normalized = pointKey?.Trim() ?? string.Empty;
        return normalized.Length > 0 && _keys.TryGetValue(normalized, out var id) &&
               ActiveDefs.TryGetValue(id, out var stored)
            ? ToDef(stored)
            : null;
    }

    public bool TryGetCurrentRevisionByKey(string pointKey, out Guid revisionId)
    {
        // revisionId stays Guid.Empty whenever the key is blank, unknown or has no current
        // revision.
        revisionId = Guid.Empty;
        var normalized = pointKey?.Trim() ?? string.Empty;
        return normalized.Length > 0 && _keys.TryGetValue(normalized, out var id) &&
               TryGetCurrentRevision(id, out revisionId);
    }

    public PointValueRevision? GetRevision(Guid revisionId) =>
        _revisions.TryGetValue(revisionId, out var stored) ? ToRevision(stored) : null;

    public bool TryGetCurrentRevision(Guid pointId, out Guid revisionId) =>
        _current.TryGetValue(pointId, out revisionId) && revisionId != Guid.Empty;

    public PointCategory? GetCategory(Guid pointId) =>
        ActiveDefs.TryGetValue(pointId, out var stored) ? stored.Category : null;

    /// <summary>
    /// Creates an empty revisions file only when none exists, so LoadRevisions can later read a
    /// file instead of starting blank.
    /// </summary>
    public void EnsureRuntimeData()
    {
        if (!File.Exists(_revisionsPath))
        {
            _jsonStore.WriteAtomic(_revisionsPath, new PointRevisionsFileDocument());
        }
    }

    /// <summary>从当前活动模组文档原子载入点位定义及运行态修订。</summary>
    public void Load()
    {
        // The edit session is opened first because both the editable definitions below and Save
        // depend on it.
        _edit = _document.BeginEdit();
        // Must be set before RebuildKeyIndex, which reads ActiveDefs and would throw otherwise.
        _activeDefs ??= ReadDefinitions(
            _definition.Capture().GetSection<PointDefsFileDocument>("PointDefinitions"));
        _defs.Clear();
        foreach (var item in ReadDefinitions(_edit.Definition.GetSection<PointDefsFileDocument>("PointDefinitions")))
        {
            _defs[item.Key] = item.Value;
        }
        // Revisions and pointers are cleared before reloading so entries from an earlier Load
        // cannot outlive the file contents.
        _revisions.Clear();
        _current.Clear();
        LoadRevisions();
        RebuildKeyIndex();
    }

    /// <summary>
    /// Guards every path that reads active definitions; calling them before Load throws
    /// InvalidOperationException.
    /// </summary>
    private IReadOnlyDictionary<Guid, StoredPointDef> ActiveDefs =>
        _activeDefs ?? throw new InvalidOperationException("点位定义尚未从活动设备文档加载。");

    /// <summary>
    /// Turns the per-module document into one flat map, and throws InvalidDataException on the
    /// first rule broken, so a bad document loads nothing.
    /// </summary>
    private static Dictionary<Guid, StoredPointDef> ReadDefinitions(PointDefsFileDocument document)
    {
        // Only format version 3 is read; any other version is rejected rather than interpreted.
        if (document.Version != 3)
            throw new InvalidDataException($"点位定义版本 {document.Version} 需要离线迁移。");

        var defs = new Dictionary<Guid, StoredPointDef>();
        foreach (var (ownerKeyText, bucket) in document.Modules)
        {
            // Each module bucket key must be a non-empty GUID, because every point in it is
            // checked against that GUID.
            if (!Guid.TryParse(ownerKeyText, out var ownerKey) || ownerKey == Guid.Empty)
                throw new InvalidDataException("无效模组身份：" + ownerKeyText + "。");
            foreach (var point in bucket.Points.Values)
            {
                // Point ids must be unique across all modules, not only within one bucket; TryAdd
                // fails on the second occurrence.
                if (point.PointId == Guid.Empty || point.CoordinateSystemId == Guid.Empty || !defs.TryAdd(point.PointId, point))
                    throw new InvalidDataException("点位身份或坐标系缺失、重复。");
                // A point's EquipmentScope must parse to the same GUID as the bucket it sits in; a
                // point stored under module A but scoped to B is rejected.
                if (!Guid.TryParse(point.EquipmentScope, out var scopeKey) || scopeKey != ownerKey)
                    throw new InvalidDataException($"点位 {point.PointId} 的归属与模组身份不一致。");
            }
        }
        return defs;
    }

    /// <summary>
    /// Rebuilds the definitions section from the editable set, grouped by module GUID and ordered
    /// by scope, Order and DisplayName so repeated saves produce the same layout.
    /// </summary>
    public void Save()
    {
        var document = new PointDefsFileDocument();
        foreach (var item in _defs.Values.OrderBy(item => item.EquipmentScope)
                     .ThenBy(item => item.Order).ThenBy(item => item.DisplayName))
        {
            // Definitions whose scope is not a GUID are left out of the saved document.
            if (!Guid.TryParse(item.EquipmentScope, out var scopeKey)) continue;
            // Re-formatting normalizes the bucket key, so scopes "ABCD…" and "abcd…" land in the
            // same lowercase hyphenated bucket.
            var moduleKey = scopeKey.ToString("D");
            if (!document.Modules.TryGetValue(moduleKey, out var bucket))
            {
                bucket = new PointDefsModuleBucket();
                document.Modules[moduleKey] = bucket;
            }
            bucket.Points[item.PointId.ToString("D")] = item;
        }
        // Thrown only after the new document is built, but before anything is written, so a store
        // that was never loaded saves nothing.
        var edit = _edit ?? throw new InvalidOperationException("请先加载设备文档。");
        var before = JsonSerializer.SerializeToElement(
            edit.Definition.GetSection<PointDefsFileDocument>("PointDefinitions"));
        var after = JsonSerializer.SerializeToElement(document);
        // Both sides are compared as JSON trees, so the machine document is written only when the
        // point definitions actually changed.
        if (!JsonNode.DeepEquals(
                JsonNode.Parse(before.GetRawText()),
                JsonNode.Parse(after.GetRawText())))
        {
            edit.Definition.SetSection("PointDefinitions", document);
            // Keeping the new baseline in the edit session lets a later Save compare against what
            // was just written.
            _edit = edit with { Baseline = _document.Save(edit) };
        }
        // The revisions file is rewritten on every Save, whether or not the definitions changed.
        lock (_revisionGate)
        {
            WriteRevisionsDocument();
        }
    }

    public PointValidationResult ValidateSetupReferences(IReadOnlyDictionary<Guid, Guid> pointRevisions)
        => ValidatePointSetSnapshot(pointRevisions, false);

    /// <summary>
    /// Stops at the first bad entry, so the result reports only one reason even when several
    /// references are invalid.
    /// </summary>
    private PointValidationResult ValidatePointSetSnapshot(IReadOnlyDictionary<Guid, Guid> pointRevisions, bool allowEmpty)
    {
        ArgumentNullException.ThrowIfNull(pointRevisions);
        if (!allowEmpty && pointRevisions.Count == 0)
        {
            // Only reachable when allowEmpty is false, which is the case for
            // ValidateSetupReferences.
            return PointValidationResult.Reject(
                "SETUP_EMPTY_POINT_SET",
                "Setup 至少必须引用一个 Work 点位修订。");
        }

        foreach (var (pointId, revisionId) in pointRevisions)
        {
            if (!ActiveDefs.TryGetValue(pointId, out var stored))
            {
                return PointValidationResult.Reject("SETUP_REFERENCE_INVALID", $"点位定义不存在: {pointId:D}");
            }
            if (stored.Category != PointCategory.Work)
            {
                return PointValidationResult.Reject(
                    "SETUP_SYSTEM_POINT_FORBIDDEN",
                    $"Setup 禁止收录 System 点位: {stored.DisplayName}");
            }
            // A reference is rejected when the definition is not published, the revision is
            // unknown, belongs to a different point, or was taught against another definition
            // version. For example, revision DefVersion 2 against a definition now at 3 fails.
            if (stored.Status != PointDefStatus.Published ||
                !_revisions.TryGetValue(revisionId, out var storedRevision) ||
                storedRevision.PointId != pointId ||
                storedRevision.DefVersion != stored.DefVersion)
            {
                return PointValidationResult.Reject(
                    "SETUP_REFERENCE_INVALID",
                    $"点位修订不可解析或与当前定义版本不兼容: {stored.DisplayName}, revision={revisionId:D}");
            }
            // Structural checks pass, so the revision contents are validated against the
            // definition with empty values not allowed.
            var validation = PointValidation.ValidateRevision(
                ToDef(stored),
                ToRevision(storedRevision),
                allowEmptyValues: false);
            if (!validation.IsAccepted)
            {
                return PointValidationResult.Reject(
                    "SETUP_REFERENCE_INVALID",
                    $"点位修订校验失败: {stored.DisplayName}, {validation.ReasonCode}: {validation.Message}");
            }
        }

        return PointValidationResult.Accepted;
    }

    /// <summary>Save Setup 使用：把当前 Work 点位全部快照为内联点位值。</summary>
    public IReadOnlyDictionary<Guid, SetupPointValue> SnapshotCurrentWorkPoints()
    {
        var snapshot = new Dictionary<Guid, SetupPointValue>();
        lock (_revisionGate)
        {
            // Walks current pointers rather than definitions, so Work points without a current
            // revision are left out of the snapshot.
            foreach (var pair in _current)
            {
                if (!ActiveDefs.TryGetValue(pair.Key, out var definition) ||
                    definition.Category != PointCategory.Work ||
                    !_revisions.TryGetValue(pair.Value, out var revision))
                {
                    continue;
                }

                // Values and axis parameters are copied into new lists, so later changes to the
                // stored revision do not alter the snapshot.
                snapshot[pair.Key] = new SetupPointValue
                {
                    Values = revision.Values.ToList(),
                    AxisParams = revision.AxisParams.Select(ToAxisMotionParams).ToList(),
                    MotionMode = revision.MotionMode
                };
            }
        }

        return snapshot;
    }

    /// <summary>Load Setup 使用：校验点集维度与状态，按 allowEmpty 决定是否允许快照为空。</summary>
    public PointValidationResult ValidateSnapshotPoints(
        IReadOnlyDictionary<Guid, SetupPointValue> points,
        bool allowEmpty)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (!allowEmpty && points.Count == 0)
        {
            return PointValidationResult.Reject("SETUP_EMPTY_POINT_SET", "Setup 快照为空。");
        }

        foreach (var (pointId, point) in points)
        {
            if (!ActiveDefs.TryGetValue(pointId, out var definition))
            {
                return PointValidationResult.Reject("SETUP_NOT_FOUND", $"点位定义不存在: {pointId:D}");
            }
            if (definition.Category != PointCategory.Work)
            {
                return PointValidationResult.Reject(
                    "SETUP_ATTRIBUTE_INVALID",
                    $"Setup 禁止收录 System 点位: {definition.DisplayName}");
            }
            if (definition.Status != PointDefStatus.Published)
            {
                return PointValidationResult.Reject(
                    "SETUP_NOT_FOUND",
                    $"点位定义未发布: {definition.DisplayName}");
            }
            // Dimension is the number of axis paths; a definition with axes [X, Y, Z] accepts only
            // snapshots with exactly three values.
            if (point.Values.Count != definition.AxisPaths.Count)
            {
                return PointValidationResult.Reject(
                    "SETUP_DIMENSION_MISMATCH",
                    $"快照值维度与点定义不一致: {definition.DisplayName}, 定义={definition.AxisPaths.Count} 轴, 快照={point.Values.Count} 维");
            }
        }

        return PointValidationResult.Accepted;
    }

    /// <summary>
    /// Load Setup 使用：为快照中的每个点位生成新修订，并把当前指针切换到这些修订。
    /// </summary>
    public void ApplySnapshot(
        IReadOnlyDictionary<Guid, SetupPointValue> points,
        string appliedBy)
    {
        // Validation runs before the lock and rejects an empty snapshot, so a failed check throws
        // before any revision is created.
        ArgumentNullException.ThrowIfNull(points);
        var validation = ValidateSnapshotPoints(points, allowEmpty: false);
        if (!validation.IsAccepted)
        {
            throw new InvalidDataException($"{validation.ReasonCode}: {validation.Message}");
        }

        // A blank caller name is recorded as "local"; otherwise it is trimmed.
        var user = string.IsNullOrWhiteSpace(appliedBy) ? "local" : appliedBy.Trim();
        lock (_revisionGate)
        {
            // All new revisions are built first and stored only afterwards, so a failure while
            // building leaves the dictionaries untouched.
            var pending = new List<StoredPointRevision>();
            foreach (var (pointId, value) in points)
            {
                // Indexing cannot miss here because validation already confirmed every point id
                // exists in ActiveDefs.
                var stored = ActiveDefs[pointId];
                _current.TryGetValue(pointId, out var previousRevisionId);

                // Axis parameters are matched by position and renamed to the definition's axis
                // paths. If their count differs, every axis gets defaults instead: a three-axis
                // point with two snapshot parameters gets velocity 100, acceleration 50 and
                // deceleration 50 on all three.
                pending.Add(new StoredPointRevision
                {
                    RevisionId = Guid.NewGuid(),
                    PointId = pointId,
                    DefVersion = stored.DefVersion,
                    EquipmentId = stored.EquipmentScope,
                    Values = value.Values.ToList(),
                    AxisParams = value.AxisParams.Count == stored.AxisPaths.Count
                        ? stored.AxisPaths.Select((axisPath, index) => ToStoredAxisMotion(axisPath, value.AxisParams[index])).ToList()
                        : stored.AxisPaths.Select(axisPath => ToStoredAxisMotion(axisPath, null)).ToList(),
                    MotionMode = value.MotionMode,
                    Source = PointValueSource.Teach,
                    BaseRevisionId = previousRevisionId == Guid.Empty ? null : previousRevisionId,
                    TaughtAt = DateTimeOffset.UtcNow,
                    TaughtBy = user,
                    Reason = "setup-load"
                });
            }

            // Each point's pointer moves to its new revision, and the previous current revision is
            // kept as BaseRevisionId.
            foreach (var revision in pending)
            {
                _revisions[revision.RevisionId] = revision;
                _current[revision.PointId] = revision.RevisionId;
            }

            // Written while still holding the lock, so the file matches the pointers just
            // switched.
            WriteRevisionsDocument();
        }
    }

    /// <summary>
    /// Reads the editable set, so it reflects uncommitted changes, unlike GetDef.
    /// </summary>
    public PointItem? GetPointItem(Guid pointId) =>
        _defs.TryGetValue(pointId, out var item) ? ToPointItem(item) : null;

    public IReadOnlyList<PointItem> ListPointItems(Guid moduleId)
    {
        // Scope comparison ignores case, so definitions loaded with uppercase GUID text still
        // match.
        var scope = moduleId.ToString("D");
        return _defs.Values
            .Where(item => string.Equals(item.EquipmentScope, scope, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Order)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(ToPointItem)
            .ToArray();
    }

    /// <summary>
    /// Scopes that are not GUIDs are dropped; the rest are normalized to lowercase hyphenated form
    /// before removing duplicates.
    /// </summary>
    public IReadOnlyList<string> ListModuleKeys() => _defs.Values
        .Select(item => item.EquipmentScope)
        .Where(scope => Guid.TryParse(scope, out _))
        .Select(scope => Guid.Parse(scope).ToString("D"))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Writes a definition into the editable set and, when values or motion changed, a new current
    /// revision. Invalid input throws before the definition is stored.
    /// </summary>
    public void CommitPoint(
        Guid moduleId,
        PointItem point,
        string modulePath = "",
        PointValueSource? sourceOverride = null)
    {
        ArgumentNullException.ThrowIfNull(point);
        // A new point gets its id here, and the caller's PointItem is changed in place so it
        // carries that id afterwards.
        if (point.Id == Guid.Empty)
        {
            point.Id = Guid.NewGuid();
        }

        var scope = moduleId.ToString("D");
        // Axes with a blank key are ignored. The rest are ordered by execution order, then
        // coordinate index, and that order becomes the definition's axis order and the value
        // order.
        var axes = point.AxisExecutions
            .Where(item => !string.IsNullOrWhiteSpace(item.AxisKey))
            .OrderBy(item => item.ExecutionOrder)
            .ThenBy(item => item.CoordinateIndex)
            .ToList();
        var paths = axes.Select(item => item.AxisKey).ToArray();
        // Work points get SafePath purpose and every other category gets General, so changing the
        // category can also change the purpose.
        var purpose = point.Category == PointCategory.Work ? PointPurpose.SafePath : PointPurpose.General;
        var existing = _defs.TryGetValue(point.Id, out var existingDef) ? existingDef : null;
        // New points start at version 1. An existing point is bumped only when its axis paths,
        // purpose or category change: paths [X, Y] at version 2 committed as [Y, X] become version
        // 3, while a rename keeps version 2.
        var version = existing?.DefVersion ?? 1;
        if (existing is not null &&
            (!AxisPathsEqual(existing.AxisPaths, paths) ||
             existing.Purpose != purpose ||
             existing.Category != point.Category))
        {
            version = existing.DefVersion + 1;
        }

        var stored = new StoredPointDef
        {
            PointId = point.Id,
            DefVersion = version,
            Key = string.IsNullOrWhiteSpace(point.Key) ? existing?.Key ?? string.Empty : point.Key.Trim(),
            ModulePath = string.IsNullOrWhiteSpace(modulePath) ? existing?.ModulePath ?? string.Empty : modulePath.Trim(),
            DisplayName = point.Name?.Trim() ?? string.Empty,
            EquipmentScope = scope,
            CoordinateSystemId = moduleId,
            CoordinateSystemVersion = 1,
            AxisPaths = paths.ToList(),
            Purpose = purpose,
            Status = PointDefStatus.Published,
            Order = point.Order,
            Description = point.Description ?? string.Empty,
            Category = point.Category
        };
        var def = ToDef(stored);
        // The definition is validated before any dictionary is touched, so a rejected definition
        // leaves the store unchanged.
        var validation = PointValidation.ValidateDef(def);
        if (!validation.IsAccepted)
        {
            throw new InvalidDataException($"{validation.ReasonCode}: {validation.Message}");
        }

        _current.TryGetValue(point.Id, out var previousRevisionId);
        var values = axes.Select(item => item.Target).ToArray();
        var axisParams = axes.Select(item => new StoredAxisMotion
        {
            AxisPath = item.AxisKey,
            VelocityMmPerSec = item.Speed,
            AccelerationMmPerSec2 = item.Acceleration,
            DecelerationMmPerSec2 = item.Deceleration,
            Enabled = item.Enabled,
            ExecutionOrder = item.ExecutionOrder,
            ExecutionGroup = item.ExecutionGroup
        }).ToList();
        // The revision counts as unchanged only when a current revision exists under the same
        // definition version, with the same mode (blank means "Linkage"), identical values and
        // identical per-axis motion.
        var unchanged = previousRevisionId != Guid.Empty &&
                        _revisions.TryGetValue(previousRevisionId, out var current) &&
                        current.DefVersion == version &&
                        current.MotionMode == (string.IsNullOrWhiteSpace(point.Mode) ? "Linkage" : point.Mode) &&
                        ValuesEqual(current.Values, values) &&
                        AxisParamsEqual(current.AxisParams, axisParams);
        // The definition is stored even when the revision is unchanged, so edits such as name,
        // order or description are kept without creating a revision.
        _defs[point.Id] = stored;
        if (unchanged)
        {
            return;
        }

        // Without an override, the first revision of a point is a Create and later ones are Teach;
        // the reason text follows the chosen source.
        var source = sourceOverride
                     ?? (previousRevisionId == Guid.Empty ? PointValueSource.Create : PointValueSource.Teach);
        var revision = new StoredPointRevision
        {
            RevisionId = Guid.NewGuid(),
            PointId = point.Id,
            DefVersion = version,
            EquipmentId = scope,
            Values = values.ToList(),
            AxisParams = axisParams,
            MotionMode = string.IsNullOrWhiteSpace(point.Mode) ? "Linkage" : point.Mode,
            Source = source,
            BaseRevisionId = previousRevisionId == Guid.Empty ? null : previousRevisionId,
            TaughtAt = DateTimeOffset.UtcNow,
            TaughtBy = "local",
            Reason = source == PointValueSource.Migrate ? "migrate" : source == PointValueSource.Create ? "create" : "teach"
        };
        // Empty values are allowed only for Teach revisions, so Create and Migrate revisions must
        // carry values.
        var revisionValidation = PointValidation.ValidateRevision(def, ToRevision(revision), source == PointValueSource.Teach);
        if (!revisionValidation.IsAccepted)
        {
            throw new InvalidDataException($"{revisionValidation.ReasonCode}: {revisionValidation.Message}");
        }

        _revisions[revision.RevisionId] = revision;
        _current[point.Id] = revision.RevisionId;
        // The key index is rebuilt from ActiveDefs, not from the editable set just changed.
        RebuildKeyIndex();
    }

    /// <summary>
    /// Creates or finds a Teach revision for the given values without moving the current pointer;
    /// the caller receives the id and decides what to do with it.
    /// </summary>
    public bool TryCaptureRevision(Guid pointId, IReadOnlyList<double> values, string taughtBy,
        out Guid revisionId, out string reasonCode, out string message)
    {
        ArgumentNullException.ThrowIfNull(values);
        revisionId = Guid.Empty;
        reasonCode = string.Empty;
        message = string.Empty;
        if (!ActiveDefs.TryGetValue(pointId, out var stored))
        {
            reasonCode = "POINT_DEF_NOT_FOUND";
            message = $"点位定义不存在: {pointId:D}";
            return false;
        }
        if (stored.Category != PointCategory.Work)
        {
            reasonCode = "SETUP_ATTRIBUTE_INVALID";
            message = $"Setup 禁止收录 System 点位: {stored.DisplayName}";
            return false;
        }

        // The value count must equal the definition's axis count; three values for a two-axis
        // point fail with a dimension mismatch.
        if (values.Count != stored.AxisPaths.Count)
        {
            reasonCode = "POINT_VALUE_DIMENSION_MISMATCH";
            message = "轴数量与定义不一致: " + stored.DisplayName;
            return false;
        }

        // Any stored revision of this point with the same definition version and exactly equal
        // values is reused, even if it is not current, so teaching the same position twice adds no
        // revision.
        var existing = _revisions.Values.FirstOrDefault(item =>
            item.PointId == pointId && item.DefVersion == stored.DefVersion && ValuesEqual(item.Values, values));
        if (existing is not null)
        {
            revisionId = existing.RevisionId;
            return true;
        }

        _current.TryGetValue(pointId, out var previousRevisionId);
        // With no current revision, the lookup uses Guid.Empty, finds nothing, and previous stays
        // null.
        _revisions.TryGetValue(previousRevisionId, out var previous);
        var paths = stored.AxisPaths;
        // Motion parameters are copied by position from the current revision; axes it does not
        // cover get velocity 100, acceleration 50, deceleration 50, enabled, order 0, group 0.
        var axisParams = paths.Select((axisPath, index) =>
        {
            var source = previous?.AxisParams.ElementAtOrDefault(index);
            return new StoredAxisMotion
            {
                AxisPath = axisPath,
                VelocityMmPerSec = source?.VelocityMmPerSec ?? 100,
                AccelerationMmPerSec2 = source?.AccelerationMmPerSec2 ?? 50,
                DecelerationMmPerSec2 = source?.DecelerationMmPerSec2 ?? 50,
                Enabled = source?.Enabled ?? true,
                ExecutionOrder = source?.ExecutionOrder ?? 0,
                ExecutionGroup = source?.ExecutionGroup ?? 0
            };
        }).ToList();
        var revision = new StoredPointRevision
        {
            RevisionId = Guid.NewGuid(),
            PointId = pointId,
            DefVersion = stored.DefVersion,
            EquipmentId = stored.EquipmentScope,
            Values = values.ToList(),
            AxisParams = axisParams,
            MotionMode = previous?.MotionMode ?? "Linkage",
            Source = PointValueSource.Teach,
            BaseRevisionId = previousRevisionId == Guid.Empty ? null : previousRevisionId,
            TaughtAt = DateTimeOffset.UtcNow,
            TaughtBy = string.IsNullOrWhiteSpace(taughtBy) ? "local" : taughtBy.Trim(),
            Reason = "teach"
        };
        var validation = PointValidation.ValidateRevision(ToDef(stored), ToRevision(revision), allowEmptyValues: true);
        if (!validation.IsAccepted)
        {
            reasonCode = validation.ReasonCode;
            message = validation.Message;
            return false;
        }
        // Stored in memory only; it reaches disk at the next revisions write.
        _revisions[revision.RevisionId] = revision;
        revisionId = revision.RevisionId;
        return true;
    }

    /// <summary>
    /// Unknown ids are ignored. The name changes in place on the stored definition and does not
    /// bump its version.
    /// </summary>
    public void RenamePoint(Guid pointId, string displayName)
    {
        if (!_defs.TryGetValue(pointId, out var stored))
        {
            return;
        }
        stored.DisplayName = displayName.Trim();
    }

    /// <summary>
    /// The definition leaves the editable set, but its revisions stay in _revisions.
    /// </summary>
    public void RemovePoint(Guid pointId)
    {
        _defs.TryRemove(pointId, out _);
        // The current pointer is dropped only for points absent from the captured active
        // definitions, so points still present there keep their current revision.
        if (!ActiveDefs.ContainsKey(pointId))
        {
            _current.TryRemove(pointId, out _);
        }

        RebuildKeyIndex();
    }

    /// <summary>
    /// Removes editable definitions that are missing from the runtime modules' point lists, but
    /// only within modules listed in the argument.
    /// </summary>
    public void PruneTo(IReadOnlyDictionary<string, ModuleInfo> modules)
    {
        var runtimePointIds = new HashSet<Guid>();
        foreach (var module in modules.Values)
        {
            foreach (var point in module.PointList.Values)
            {
                if (point.Id != Guid.Empty)
                {
                    runtimePointIds.Add(point.Id);
                }
            }
        }

        // 只有在模组运行态点位集已加载时才对其所属定义做收敛删除；
        // 不能删除其他模组的定义。
        foreach (var pointId in _defs.Keys.ToArray())
        {
            if (runtimePointIds.Contains(pointId))
            {
                continue;
            }

            if (!_defs.TryGetValue(pointId, out var stored))
            {
                continue;
            }

            if (modules.ContainsKey(stored.EquipmentScope))
            {
                RemovePoint(pointId);
            }
        }
    }

    /// <summary>
    /// Point ids are collected into an array first so removal does not run against a live query
    /// over _defs.
    /// </summary>
    public void RemoveModule(Guid moduleId)
    {
        var scope = moduleId.ToString("D");
        foreach (var pointId in _defs.Values.Where(item =>
                     string.Equals(item.EquipmentScope, scope, StringComparison.OrdinalIgnoreCase))
                     .Select(item => item.PointId)
                     .ToArray())
        {
            RemovePoint(pointId);
        }
    }

    public int ReassignModule(Guid sourceModuleId, Guid targetModuleId)
    {
        // Empty ids or identical source and target move nothing and return 0.
        if (sourceModuleId == Guid.Empty || targetModuleId == Guid.Empty ||
            sourceModuleId == targetModuleId)
        {
            return 0;
        }

        var sourceScope = sourceModuleId.ToString("D");
        var targetScope = targetModuleId.ToString("D");
        var pointIds = _defs.Values
            .Where(item => string.Equals(item.EquipmentScope, sourceScope, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.PointId)
            .ToHashSet();
        if (pointIds.Count == 0)
        {
            return 0;
        }

        foreach (var pointId in pointIds)
        {
            if (!_defs.TryGetValue(pointId, out var stored))
            {
                continue;
            }
            // Definitions are changed in place, so the coordinate system follows the module;
            // DefVersion is not bumped.
            stored.EquipmentScope = targetScope;
            stored.CoordinateSystemId = targetModuleId;
        }

        // Only revisions whose EquipmentId still names the source scope are retargeted; revisions
        // recorded under any other id keep it.
        foreach (var revision in _revisions.Values.Where(item => pointIds.Contains(item.PointId)))
        {
            if (string.Equals(revision.EquipmentId, sourceScope, StringComparison.OrdinalIgnoreCase))
            {
                revision.EquipmentId = targetScope;
            }
        }
        // The count is the number of point ids found in the source scope; nothing is persisted
        // until Save.
        return pointIds.Count;
    }

    /// <summary>
    /// Builds an editing view of a definition from its current revision. Without one, the item has
    /// mode "Linkage" and no axis entries.
    /// </summary>
    public PointItem ToPointItem(StoredPointDef stored)
    {
        _current.TryGetValue(stored.PointId, out var revisionId);
        _revisions.TryGetValue(revisionId, out var revision);
        var item = new PointItem
        {
            Id = stored.PointId,
            Key = stored.Key,
            Name = stored.DisplayName,
            Order = stored.Order,
            Category = stored.Category,
            Description = stored.Description,
            Mode = revision?.MotionMode ?? "Linkage"
        };
        if (revision is null)
        {
            return item;
        }

        // Point-level speed, acceleration and deceleration come from the first axis, or default to
        // 100, 50 and 50 when that revision has no axis parameters.
        if (revision.Values.Count > 0)
        {
            item.Speed = revision.AxisParams.FirstOrDefault()?.VelocityMmPerSec ?? 100;
            item.Acceleration = revision.AxisParams.FirstOrDefault()?.AccelerationMmPerSec2 ?? 50;
            item.Deceleration = revision.AxisParams.FirstOrDefault()?.DecelerationMmPerSec2 ?? 50;
        }

        // One entry per definition axis, in definition order. Missing values read as 0 and missing
        // motion falls back to the point-level values, so axes [X, Y, Z] with values [1, 2] give Z
        // a target of 0.
        for (var i = 0; i < stored.AxisPaths.Count; i++)
        {
            var axisKey = stored.AxisPaths[i];
            var motion = revision.AxisParams.ElementAtOrDefault(i);
            var value = i < revision.Values.Count ? revision.Values[i] : 0;
            item.AxisExecutions.Add(new PointAxisExecutionItem
            {
                AxisKey = axisKey,
                CoordinateIndex = i,
                Enabled = motion?.Enabled ?? true,
                Target = value,
                Speed = motion?.VelocityMmPerSec ?? item.Speed,
                Acceleration = motion?.AccelerationMmPerSec2 ?? item.Acceleration,
                Deceleration = motion?.DecelerationMmPerSec2 ?? item.Deceleration,
                ExecutionOrder = motion?.ExecutionOrder ?? 0,
                ExecutionGroup = motion?.ExecutionGroup ?? 0
            });
        }

        return item;
    }

    private void LoadRevisions()
    {
        // A missing file loads nothing; a file that exists but reads as null throws instead of
        // silently starting empty.
        var document = File.Exists(_revisionsPath)
            ? _jsonStore.ReadOrDefault<PointRevisionsFileDocument>(_revisionsPath) ?? throw new InvalidDataException("点位修订文件损坏。")
            : null;

        if (document?.Revisions is not null)
        {
            // Revisions with an empty id are skipped; a later entry with the same id replaces an
            // earlier one.
            foreach (var revision in document.Revisions.Where(item => item.RevisionId != Guid.Empty))
            {
                _revisions[revision.RevisionId] = revision;
            }
        }

        if (document?.Current is not null)
        {
            foreach (var (pointText, revisionId) in document.Current)
            {
                // Pointer entries whose key is not a GUID or whose value is Guid.Empty are
                // skipped.
                if (Guid.TryParse(pointText, out var pointId) && revisionId != Guid.Empty)
                {
                    _current[pointId] = revisionId;
                }
            }
        }
    }

    /// <summary>
    /// Both parts must be non-blank: ModulePath "Stage.Left" with Key "Home" gives
    /// "Stage.Left.Home", while a blank Key gives an empty string that is never indexed.
    /// </summary>
    private static string FullKey(StoredPointDef stored) =>
        !string.IsNullOrWhiteSpace(stored.ModulePath) && !string.IsNullOrWhiteSpace(stored.Key)
            ? stored.ModulePath + "." + stored.Key
            : string.Empty;

    /// <summary>
    /// Rebuilds from scratch so removed or re-keyed points leave no entry. If two definitions share
    /// a full key, the last one enumerated wins.
    /// </summary>
    private void RebuildKeyIndex()
    {
        _keys.Clear();
        foreach (var stored in ActiveDefs.Values)
        {
            var full = FullKey(stored);
            if (full.Length > 0)
            {
                _keys[full] = stored.PointId;
            }
        }
    }

    /// <summary>
    /// Writes every revision, ordered by TaughtAt, together with all pointers keyed by lowercase
    /// hyphenated point id. Callers hold _revisionGate.
    /// </summary>
    private void WriteRevisionsDocument()
    {
        var document = new PointRevisionsFileDocument
        {
            Current = _current.ToDictionary(pair => pair.Key.ToString("D"), pair => pair.Value),
            Revisions = _revisions.Values.OrderBy(item => item.TaughtAt).ToList()
        };
        _jsonStore.WriteAtomic(_revisionsPath, document);
    }

    /// <summary>
    /// An empty coordinate system id falls back to the scope GUID, and a version of 0 or less
    /// becomes 1. Every axis path is listed as customer-editable.
    /// </summary>
    private static PointDef ToDef(StoredPointDef stored)
    {
        return new PointDef
        {
            PointId = stored.PointId,
            DefVersion = stored.DefVersion,
            DisplayName = stored.DisplayName,
            Key = FullKey(stored),
            ModulePath = stored.ModulePath,
            EquipmentScope = stored.EquipmentScope,
            CoordinateSystemRef = new CoordinateSystemRef(
                stored.CoordinateSystemId == Guid.Empty && Guid.TryParse(stored.EquipmentScope, out var moduleId)
                    ? moduleId
                    : stored.CoordinateSystemId,
                stored.CoordinateSystemVersion <= 0 ? 1 : stored.CoordinateSystemVersion),
            AxisPaths = stored.AxisPaths.ToArray(),
            Purpose = stored.Purpose,
            CustomerEditableAxisPaths = stored.AxisPaths.ToArray(),
            Status = stored.Status
        };
    }

    private static AxisMotionParams ToAxisMotionParams(StoredAxisMotion stored) => new(
        stored.AxisPath,
        stored.VelocityMmPerSec,
        stored.AccelerationMmPerSec2,
        stored.DecelerationMmPerSec2,
        stored.Enabled)
    {
        ExecutionOrder = stored.ExecutionOrder,
        ExecutionGroup = stored.ExecutionGroup
    };

    /// <summary>
    /// A null source gives the same defaults used elsewhere: velocity 100, acceleration 50,
    /// deceleration 50, enabled, order 0 and group 0.
    /// </summary>
    private static StoredAxisMotion ToStoredAxisMotion(string axisPath, AxisMotionParams? source) => new()
    {
        AxisPath = axisPath,
        VelocityMmPerSec = source?.VelocityMmPerSec ?? 100,
        AccelerationMmPerSec2 = source?.AccelerationMmPerSec2 ?? 50,
        DecelerationMmPerSec2 = source?.DecelerationMmPerSec2 ?? 50,
        Enabled = source?.Enabled ?? true,
        ExecutionOrder = source?.ExecutionOrder ?? 0,
        ExecutionGroup = source?.ExecutionGroup ?? 0
    };

    /// <summary>
    /// Values and axis parameters are copied into new arrays, so validation cannot change the
    /// stored revision.
    /// </summary>
    private static PointValueRevision ToRevision(StoredPointRevision stored) => new()
    {
        RevisionId = stored.RevisionId,
        PointRef = new PointRef(stored.PointId, stored.DefVersion),
        EquipmentId = stored.EquipmentId,
        Values = stored.Values.ToArray(),
        AxisParams = stored.AxisParams.Select(item => new AxisMotionParams(
            item.AxisPath, item.VelocityMmPerSec, item.AccelerationMmPerSec2,
            item.DecelerationMmPerSec2, item.Enabled)
        {
            ExecutionOrder = item.ExecutionOrder,
            ExecutionGroup = item.ExecutionGroup
        }).ToArray(),
        MotionMode = stored.MotionMode,
        Source = stored.Source,
        BaseRevisionId = stored.BaseRevisionId,
        TaughtAt = stored.TaughtAt,
        TaughtBy = stored.TaughtBy,
        Reason = stored.Reason
    };

    /// <summary>
    /// Comparison is ordinal and order-sensitive, so [X, Y] versus [Y, X], or "x" versus "X",
    /// counts as a change and bumps the definition version.
    /// </summary>
    private static bool AxisPathsEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Exact double comparison with no tolerance; a NaN never equals itself, so values containing
    /// NaN never match an existing revision.
    /// </summary>
    private static bool ValuesEqual(IReadOnlyList<double> left, IReadOnlyList<double> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        for (var i = 0; i < left.Count; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// All seven motion fields must match by position; any difference makes CommitPoint create a
    /// new revision.
    /// </summary>
    private static bool AxisParamsEqual(IReadOnlyList<StoredAxisMotion> left, IReadOnlyList<StoredAxisMotion> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        for (var i = 0; i < left.Count; i++)
        {
            var l = left[i];
            var r = right[i];
            if (!string.Equals(l.AxisPath, r.AxisPath, StringComparison.Ordinal)
                || l.VelocityMmPerSec != r.VelocityMmPerSec
                || l.AccelerationMmPerSec2 != r.AccelerationMmPerSec2
                || l.DecelerationMmPerSec2 != r.DecelerationMmPerSec2
                || l.Enabled != r.Enabled
                || l.ExecutionOrder != r.ExecutionOrder
                || l.ExecutionGroup != r.ExecutionGroup)
            {
                return false;
            }
        }
        return true;
    }
}
