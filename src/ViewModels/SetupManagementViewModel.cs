/*
 * Lists the setups of the current equipment, loads the last stored version of the chosen setup
 * into editable point, axis and attribute rows, and saves edits by teaching point revisions and
 * then publishing a new setup version. It also drives the selected axis or point through servo,
 * home, jog, move and stop commands. RefreshAsync rebuilds the setup list and picks a row,
 * SelectSetupAsync loads that row's details, and every successful setup command passes through
 * CompleteAsync, which clears the details and refreshes again. Row edits mark the view dirty
 * unless a load is running. Motion commands share one cancellation slot, which TryBeginMotion
 * claims and CompleteMotion releases, so only one command holds the axes at a time.
 */
using Plugin.Platform.Point.Services;
using SDM.UI.Foundation.Mvvm;
using Prism.Events;
using Prism.Navigation.Regions;
using SDM.Motion.Abstractions;
using SDM.Motion.Events;
using SDM.Motion.Models;
using SDM.Core.Events;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;
using SDM.Core.Resources;
using SDM.Equipment.Operation;
using System.Windows;
using System.Windows.Threading;
using SDM.Core.Models;
using SDM.Equipment.Abstractions;
using System.Collections.ObjectModel;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>
/// 工作点位视图模型：工艺工程师通过预设版本批量维护工作点位。
/// </summary>
public class SetupManagementViewModel : ObservableObject, IRegionMemberLifetime
{
    private readonly DefaultSetupService _setups;
    private readonly DefaultPointService _points;
    /// <summary>
    /// When this is null, every permission check in this class passes and the actor name falls back
    /// to "local".
    /// </summary>
    private readonly ISecurityService? _security;
    private readonly IDevicePartTree? _deviceTree;
    private readonly IHardwareHandleTable? _hardware;
    private readonly IMotionAxisCoordinator? _axisCoordinator;
    private readonly IResources? _resources;
    /// <summary>
    /// Consulted only before home, jog and move commands; servo toggling and alarm clearing skip
    /// it.
    /// </summary>
    private readonly IOperationGate _operationPolicy;
    private readonly IDisposable? _loginSubscription;
    /// <summary>
    /// The handler fills _appliedSetupIds, which only grows here; rows already in the list keep
    /// their tag text until the next RefreshAsync rebuilds them.
    /// </summary>
    private readonly IDisposable? _appliedSubscription;
    /// <summary>
    /// Prism keeps this instance in the region when it is navigated away from, so the loaded setup
    /// and any unsaved edits are still there on return.
    /// </summary>
    public bool KeepAlive => true;
    private Setup? _selectedSetup;
    /// <summary>
    /// Set by MarkDirty from row edits. Cleared at the start of every load and after a successful
    /// publish.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// While true, MarkDirty ignores row events, so building rows and attaching handlers never
    /// counts as an edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True only while Setups is cleared and refilled, so the selection changes this causes are not
    /// taken as a user switching setups.
    /// </summary>
    private bool _rebuildingList;
    private bool _canConfigure;
    /// <summary>
    /// Each load takes the next number. A load that finishes after a newer one has started sees a
    /// different number and drops its rows.
    /// </summary>
    private int _selectionLoadVersion;
    private SetupListRow? _selectedSetupRow;
    private AttributeRow? _selectedAttributeRow;
    private readonly HashSet<Guid> _appliedSetupIds = new();
    /// <summary>
    /// Flat list of every axis row of the loaded setup. SaveAsync builds its snapshot from it, and
    /// TryKeepCurrentSelection reads an empty list as "nothing loaded yet".
    /// </summary>
    private readonly ObservableCollection<AxisValueRow> _axisRows = new();
    /// <summary>
    /// Set only after a successful publish and consumed by the next load, which reselects the point
    /// with this ID if it still exists.
    /// </summary>
    private Guid? _pointIdToRestoreAfterRefresh;
    private PointValueRow? _selectedPoint;
    private AxisValueRow? _selectedAxis;
    private double _absolutePosition;
    private bool _isMotionActive;
    /// <summary>
    /// Non-null while a motion command owns the axes. StopMotionAsync cancels through it.
    /// </summary>
    private CancellationTokenSource? _motionCts;
    /// <summary>
    /// Chooses the jog-specific stop path and keeps CanJogAxis true while a jog runs.
    /// </summary>
    private bool _activeMotionIsJog;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so a status refresh that starts while another
    /// is running returns at once.
    /// </summary>
    private int _axisRefreshInProgress;
    /// <summary>
    /// Pairs a row with its refreshed axis, or with null when the hardware lookup threw, so the row
    /// can then be marked unavailable.
    /// </summary>
    private sealed record AxisRuntimeSnapshot(
        AxisValueRow Row,
        IMotionAxis? Axis);
    /// <summary>预设列表。</summary>
    public ObservableCollection<SetupListRow> Setups { get; } = [];
    /// <summary>当前预设的点位值。</summary>
    public ObservableCollection<PointValueRow> PointRows { get; } = [];

    /// <summary>点位表格按模组分组后的视图行。</summary>
    public ObservableCollection<StationPointGroupRow> StationGroups { get; } = [];
    /// <summary>当前预设版本属性。</summary>
    public ObservableCollection<AttributeRow> AttributeRows { get; } = [];

    /// <summary>
    /// Defaults of 10 for speeds and 1 for the relative step. ValidatePositive rejects values that
    /// are zero, negative or not finite.
    /// </summary>
    private double _jogSpeed = 10;
    private double _relativeDistance = 1;
    private double _relativeMoveSpeed = 10;
    private double _absoluteMoveSpeed = 10;
    /// <summary>
    /// Axes claimed by the running command. StopMotionAsync stops these first and falls back to the
    /// selected point's axes when this list is empty.
    /// </summary>
    private IReadOnlyList<IMotionAxis> _activeAxes = Array.Empty<IMotionAxis>();
    private string _searchText = string.Empty;
    private string _statusText = "就绪";
    private string _setupTitle = "未选择预设";
    private string _setupDescription = string.Empty;

    /// <summary>
    /// Only the setup service, the point service and the operation gate are required. With no event
    /// aggregator, neither subscription is made and the applied tags stay empty.
    /// </summary>
    public SetupManagementViewModel(
        DefaultSetupService setups,
        DefaultPointService points,
        IOperationGate operationPolicy,
        ISecurityService? security = null,
        IDevicePartTree? deviceTree = null,
        IHardwareHandleTable? hardware = null,
        IMotionAxisCoordinator? axisCoordinator = null,
        IResources? resources = null,
        IEventAggregator? eventAggregator = null)
    {
        _setups = setups;
        _points = points;
        _security = security;
        _deviceTree = deviceTree;
        _hardware = hardware;
        _axisCoordinator = axisCoordinator;
        _resources = resources;
        _operationPolicy = operationPolicy;
        // Runs before the subscriptions so CanConfigure already holds a value when the view first
        // binds.
        RefreshConfigurePermission();

        // Prism calls the handler on the publisher's thread by default; RefreshConfigurePermission
        // moves the update to the UI dispatcher when needed.
        _loginSubscription = eventAggregator?
            .GetEvent<PubSubEvent<LoginStateChangedEvent>>()
            .Subscribe(_ => RefreshConfigurePermission());
        _appliedSubscription = eventAggregator?
            .GetEvent<PubSubEvent<PointSetAppliedEvent>>()
            .Subscribe(message =>
            {
                SetupRef source = message.SourceSetup;
                // An empty source reference is skipped, so only named setups can be tagged as in
                // use.
                if (!source.IsEmpty) _appliedSetupIds.Add(source.SetupId);
            });
    }
    /// <summary>当前选中的预设列表行。</summary>
    public SetupListRow? SelectedSetupRow
    {
        get => _selectedSetupRow;
        // Setting this only raises change notification; loading the details goes through
        // SelectSetupAsync.
        set => SetProperty(ref _selectedSetupRow, value);
    }
    /// <summary>当前选中的属性行。</summary>
    public AttributeRow? SelectedAttributeRow
    {
        get => _selectedAttributeRow;
        set => SetProperty(ref _selectedAttributeRow, value);
    }
    /// <summary>预设名称、描述或模组名搜索。</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Each changed value starts a refresh that is not awaited. Its errors never throw,
            // because RefreshAsync catches them and reports them through StatusText.
            if (SetProperty(ref _searchText, value))
                _ = RefreshAsync();
        }
    }

    public string SetupTitle
    {
        get => _setupTitle;
        private set => SetProperty(ref _setupTitle, value);
    }

    public string SetupDescription
    {
        get => _setupDescription;
        private set => SetProperty(ref _setupDescription, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool CanConfigure
    {
        get => _canConfigure;
        private set
        {
            // IsAttributeGridReadOnly is derived from this value, so its binding is notified too.
            // Rows that are already built keep the flag they were given by BuildPointRows.
            if (SetProperty(ref _canConfigure, value))
                OnPropertyChanged(nameof(IsAttributeGridReadOnly));
        }
    }

    /// <summary>相关参数表格的只读绑定。</summary>
    public bool IsAttributeGridReadOnly => !CanConfigure;
    /// <summary>当前编辑是否有未保存更改。</summary>
    public bool IsDirty => _dirty;
    /// <summary>当前选中的预设。</summary>
    public Setup? SelectedSetup => _selectedSetup;
    /// <summary>
    /// 保留仍匹配当前选择的已生成详情，避免把刷新触发的选择重放误判为切换预设。
    /// </summary>
    public bool TryKeepCurrentSelection(Setup? next)
    {
        // Keeps the built rows when a list refresh replays the same setup, so edits and the
        // selected point survive; an empty axis list means nothing is built yet and a full load is
        // required. The null selection raised while the list is rebuilt is ignored; RefreshAsync
        // clears the details itself when no row is left.
        if (next is null && _rebuildingList)
            return true;
        // A different ID, or a matching ID with no loaded axis rows, needs a full load.
        // CompleteAsync clears _axisRows before refreshing, so after any successful command the
        // replayed selection is reloaded instead of kept.
        if (next is null || _selectedSetup?.SetupId != next.SetupId || _axisRows.Count == 0)
            return false;
        // The fresh instance from the list replaces the stored one, so a rename made elsewhere
        // shows in the title without rebuilding the rows.
        _selectedSetup = next;
        SetupTitle = next.Name;
        SetupDescription = next.Description;
        return true;
    }

    /// <summary>切换预设会丢弃未保存编辑；确认应由顶层界面完成。</summary>
    public bool NeedsSwitchConfirm(Setup? next) =>
        _dirty && !_loading && !_rebuildingList
        && _selectedSetup is not null && next is not null
        && next.SetupId != _selectedSetup.SetupId;
    /// <summary>按 ID 查找预设列表行。</summary>
    public SetupListRow? FindRow(Guid setupId) =>
        Setups.FirstOrDefault(item => item.Setup.SetupId == setupId);
    /// <summary>选择预设并加载其点位与属性。</summary>
    public async Task SelectSetupAsync(Setup? setup)
    {
        // The target is stored before loading, because LoadSelectionAsync compares its captured
        // setup against this field to detect a newer selection. Passing null clears all details.
        _selectedSetup = setup;
        await LoadSelectionAsync();
    }
    /// <summary>刷新预设列表。</summary>
    public async Task<string?> RefreshAsync(Guid? selectSetupId = null)
    {
        // Permission is read again on every refresh, so a role change also takes effect without a
        // login event.
        RefreshConfigurePermission();
        try
        {
            // Without view permission the method returns before touching the list, so the previous
            // rows stay on screen.
            if (_security is not null && !_security.HasPermission("Motion.View"))
                return Fail("缺少权限 Motion.View");
            string equipmentId = CurrentEquipmentId();
            if (string.IsNullOrWhiteSpace(equipmentId))
            {
                // With no equipment ID, the list is emptied under the rebuild flag and the details
                // are cleared through the normal selection path.
                _rebuildingList = true;
                try
                {
                    Setups.Clear();
                    SelectedSetupRow = null;
                }
                finally
                {
                    _rebuildingList = false;
                }
                await SelectSetupAsync(null);
                return Fail("当前设备未就绪，无法加载预设。");
            }
            // An explicit ID wins. Otherwise the current selection is kept if it is still listed.
            Guid? selectedId = selectSetupId ?? _selectedSetup?.SetupId;
            SetupQuery query = new(equipmentId, SearchText.Trim(), null);
            // The new items are fetched before the list is cleared, so the visible list is only
            // emptied once its replacement is ready.
            var items = await _setups.ListSetupsAsync(query);
            _rebuildingList = true;
            try
            {
                Setups.Clear();
                foreach (Setup item in items)
                    Setups.Add(new SetupListRow(item, IsApplied(item) ? "使用中" : string.Empty));
                // Selection order is the requested or current ID, then the first row tagged "使用中",
                // then the first row. For example, after a delete the old ID is gone, so the
                // applied row or the first row is chosen.
                SetupListRow? nextRow = selectedId.HasValue
                    ? Setups.FirstOrDefault(item => item.Setup.SetupId == selectedId.Value)
                    : null;
                SetupListRow? applied = Setups.FirstOrDefault(item => !string.IsNullOrEmpty(item.AppliedText));
                SelectedSetupRow = nextRow ?? applied ?? (Setups.Count > 0 ? Setups[0] : null);
            }
            finally
            {
                _rebuildingList = false;
            }
            // Only the empty case is loaded here, to clear the details. A non-null row is loaded
            // by whatever reacts to SelectedSetupRow.
            if (SelectedSetupRow is null)
                await SelectSetupAsync(null);
            // This overwrites the "操作完成" text that CompleteAsync sets just before calling this
            // method.
            StatusText = $"共 {Setups.Count} 个预设";
            return null;
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Clears all details, then reads the setup's versions and treats the last one returned as
    /// current. Its point values and attributes become rows, grouped by station, and the first
    /// point (or the remembered one) is selected.
    /// </summary>
    private async Task LoadSelectionAsync()
    {
        // The number is captured before any await, so it can be compared once the service calls
        // return.
        int loadVersion = ++_selectionLoadVersion;
        Setup? selectedSetup = _selectedSetup;
        _loading = true;
        try
        {
            // Clearing happens before the first await, so the grid empties at once and stale rows
            // cannot be edited while the new ones load.
            PointRows.Clear();
            StationGroups.Clear();
            _axisRows.Clear();
            AttributeRows.Clear();
            SelectedPoint = null;
            _dirty = false;
            if (selectedSetup is null)
            {
                SetupTitle = "未选择预设";
                SetupDescription = string.Empty;
                return;
            }
            SetupTitle = selectedSetup.Name;
            SetupDescription = selectedSetup.Description;
            var versions = await _setups.GetSetupVersionsAsync(selectedSetup.SetupId);
            // With no versions, the snapshot is empty and every point falls back to its current
            // point revision in ResolveValues.
            SetupVersion? latest = versions.LastOrDefault();
            var snapshot = latest?.Points ?? new Dictionary<Guid, SetupPointValue>();
            var attributes = latest?.Attributes ?? new Dictionary<string, string>(StringComparer.Ordinal);
            // ToArray runs the lazy builder now, before the await below, so the rows reflect the
            // point service as it was when the load began.
            PointValueRow[] pointRows = BuildPointRows(snapshot).ToArray();
            IReadOnlyList<string> attributeKeys = await CollectAttributeKeysAsync(attributes.Keys);
            // For example, if the user picks setup A and then B before A finishes, A's load holds
            // number 1 while the field is 2, so A's rows are never added.
            if (loadVersion != _selectionLoadVersion || selectedSetup.SetupId != _selectedSetup?.SetupId)
                return;

            foreach (PointValueRow pointRow in pointRows)
            {
                foreach (AxisValueRow axisRow in pointRow.Axes)
                {
                    // Handlers are attached only after the stale check, so rows from a dropped
                    // load never raise dirty events.
                    axisRow.PropertyChanged += OnAxisDraftPropertyChanged;
                    _axisRows.Add(axisRow);
                }
                PointRows.Add(pointRow);
            }
            RebuildStationGroups();
            // The first point is taken in the grouped display order rather than in PointRows
            // order, so the selection matches the top row of the grid.
            PointValueRow[] points = StationGroups.SelectMany(group => group.Points).ToArray();
            Guid? pointId = _pointIdToRestoreAfterRefresh;
            SelectedPoint = pointId is null
                ? points.FirstOrDefault()
                : points.FirstOrDefault(point => point.Axes.Any(axis => axis.PointId == pointId.Value))
                  ?? points.FirstOrDefault();
            _pointIdToRestoreAfterRefresh = null;
            // Every collected key gets a row. Keys absent from this version show an empty value.
            foreach (var key in attributeKeys)
            {
                AttributeRow row = new(key, attributes.GetValueOrDefault(key, string.Empty));
                row.PropertyChanged += OnAttributeDraftPropertyChanged;
                AttributeRows.Add(row);
            }
        }
        finally
        {
            // Only the newest load clears the flag; an older one that finishes late leaves it set
            // for the load still running.
            if (loadVersion == _selectionLoadVersion)
                _loading = false;
        }
    }

    /// <summary>
    /// Yields one row per work point that has a definition with at least one axis. Modules are
    /// ordered by description ignoring case, and points by Order and then name. Each axis takes its
    /// value from the snapshot or the current revision, and 0 when no value exists at its index.
    /// </summary>
    private IEnumerable<PointValueRow> BuildPointRows(
        IReadOnlyDictionary<Guid, SetupPointValue> snapshot)
    {
        foreach (KeyValuePair<string, ModuleInfo> moduleEntry in _points.Modules.OrderBy(
            item => item.Value.Description,
            StringComparer.OrdinalIgnoreCase))
        {
            string moduleId = moduleEntry.Key;
            ModuleInfo module = moduleEntry.Value;
            StationIdentity station = ResolveStation(moduleId, module);
            foreach (PointItem point in module.PointList.Values
                .Where(item => item.Category == PointCategory.Work && item.Id != Guid.Empty)
                .OrderBy(item => item.Order)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                PointDef? def = _points.GetDef(point.Id);
                if (def is null || def.AxisPaths.Count == 0)
                    continue;
                IReadOnlyList<double>? values = ResolveValues(point.Id, snapshot);
                ObservableCollection<AxisValueRow> axes = new();
                for (int index = 0; index < def.AxisPaths.Count; index++)
                {
                    string axisPath = def.AxisPaths[index];
                    axes.Add(new AxisValueRow(
                        point.Name,
                        FormatAxisName(module, axisPath),
                        point.Id,
                        axisPath,
                        index,
                        values is null || index >= values.Count ? 0 : values[index],
                        _canConfigure));
                }
                yield return new PointValueRow(
                    moduleId,
                    station.Key,
                    station.Name,
                    station.Order,
                    point.Name,
                    axes,
                    _canConfigure);
            }
        }
    }

    /// <summary>
    /// Groups on station key, name and order together, and sorts by order and then by name ignoring
    /// case. Fallback groups carry int.MaxValue, so they sort after every station from the device
    /// tree.
    /// </summary>
    private void RebuildStationGroups()
    {
        StationGroups.Clear();
        foreach (var group in PointRows
            .GroupBy(item => new { item.StationKey, item.StationName, item.StationOrder })
            .OrderBy(item => item.Key.StationOrder)
            .ThenBy(item => item.Key.StationName, StringComparer.OrdinalIgnoreCase))
        {
            StationGroups.Add(new StationPointGroupRow(
                group.Key.StationKey,
                group.Key.StationName,
                new ObservableCollection<PointValueRow>(group)));
        }
    }

    /// <summary>
    /// Returns the first station in the device tree that lists the module, matched by ID ignoring
    /// case, with its list index as the sort order. Any exception from the tree is swallowed, and
    /// the module itself is used instead.
    /// </summary>
    private StationIdentity ResolveStation(string moduleId, ModuleInfo module)
    {
        try
        {
            IReadOnlyList<IStation>? stations = _deviceTree?.Current.Stations;
            if (stations is not null)
            {
                for (int index = 0; index < stations.Count; index++)
                {
                    IStation station = stations[index];
                    if (station.Modules.Any(item => string.Equals(
                        item.Id,
                        moduleId,
                        StringComparison.OrdinalIgnoreCase)))
                        return new StationIdentity(station.Key, station.Name, index);
                }
            }
        }
        catch
        {
            // 设备树不可用时回退到模块展示值。
        }
        string displayName = string.IsNullOrWhiteSpace(module.Description)
            ? module.Name
            : module.Description;
        // A display value that parses as a GUID is replaced by a label that carries the module ID.
        if (Guid.TryParse(displayName, out _))
            displayName = $"未归属模组 ({moduleId})";
        // 模块没有独立稳定键，模块 Id 仍是唯一回退分组键。
        return new StationIdentity(moduleId, displayName, int.MaxValue);
    }

    /// <summary>
    /// The setup version's values win. Without them, the point's current revision is used, and null
    /// makes every axis default to 0.
    /// </summary>
    private IReadOnlyList<double>? ResolveValues(
        Guid pointId,
        IReadOnlyDictionary<Guid, SetupPointValue> snapshot)
    {
        if (snapshot.TryGetValue(pointId, out SetupPointValue value))
            return value.Values;
        return _points.TryGetCurrentRevision(pointId, out Guid revisionId)
            ? _points.GetRevision(revisionId)?.Values
            : null;
    }

    /// <summary>
    /// Falls back from the configured axis name (path matched exactly) to the hardware axis name
    /// (path matched ignoring case), and then to the raw path.
    /// </summary>
    private string FormatAxisName(ModuleInfo module, string axisPath)
    {
        AxisCfg? axis = module.AxisList.Values.FirstOrDefault(item => item.AxisKey == axisPath);
        if (!string.IsNullOrWhiteSpace(axis?.AxisName))
            return axis.AxisName;
        IMotionAxis? hardwareAxis = _hardware?.Axes.FirstOrDefault(item =>
            string.Equals(item.Key, axisPath, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(hardwareAxis?.Name))
            return hardwareAxis.Name;
        return axisPath;
    }

    private async Task<IReadOnlyList<string>> CollectAttributeKeysAsync(IEnumerable<string> current)
    {
        // The ordinal sorted set removes duplicate keys and gives a stable ordinal order for the
        // attribute rows.
        SortedSet<string> keys = new(StringComparer.Ordinal);
        foreach (string key in current)
        {
            if (!string.IsNullOrWhiteSpace(key))
                keys.Add(key);
        }
        // Keys are gathered from every version of every listed setup, so each setup shows the same
        // attribute rows; a key missing here shows as an empty value. The list is copied first,
        // since a refresh (a search, say) may rebuild it while the versions are awaited.
        foreach (SetupListRow item in Setups.ToArray())
        {
            // One service call per listed setup, so the cost of this step grows with the length of
            // the list.
            var versions = await _setups.GetSetupVersionsAsync(item.Setup.SetupId);
            foreach (SetupVersion version in versions)
            {
                foreach (string key in version.Attributes.Keys)
                    keys.Add(key);
            }
        }
        return keys.ToArray();
    }
    /// <summary>创建预设。</summary>
    public async Task<string?> CreateSetupAsync(string name, string description)
    {
        string equipmentId = CurrentEquipmentId();
        // With no equipment ID this returns null without a new message; CurrentEquipmentId may
        // already have put an error into StatusText.
        if (string.IsNullOrWhiteSpace(equipmentId)) return null;
        var result = await _setups.CreateSetupAsync(new CreateSetupCommand(
            equipmentId,
            name,
            description,
            Actor));
        // On success the refresh selects the new setup by its returned ID.
        return await CompleteAsync(result, result.Value?.SetupId);
    }
    /// <summary>重命名当前预设。</summary>
    public async Task<string?> RenameSetupAsync(string name)
    {
        // With nothing selected this returns null and leaves StatusText unchanged.
        if (_selectedSetup is null) return null;
        var result = await _setups.RenameSetupAsync(new RenameSetupCommand(
            _selectedSetup.SetupId,
            name,
            Actor));
        return await CompleteAsync(result, _selectedSetup.SetupId);
    }
    /// <summary>删除当前预设。</summary>
    public async Task<string?> DeleteSetupAsync()
    {
        if (_selectedSetup is null) return null;
        var result = await _setups.DeleteSetupAsync(new DeleteSetupCommand(
            _selectedSetup.SetupId,
            Actor));
        // With no ID, the refresh looks for the current setup's ID, which is now gone, so it
        // selects the applied row or else the first row.
        return await CompleteAsync(result, null);
    }
    /// <summary>保存编辑并分配下一个版本号；当前版本 ID 保持不变。</summary>
    public async Task<string?> SaveAsync()
    {
        // Every exit sets StatusText through Fail or CompleteAsync. Exceptions from any step are
        // reported the same way.
        string? result;
        try
        {
            if (_selectedSetup is null) return null;
            // For example, axis rows of one point with index 1 = 5.0 and index 0 = 2.0 give that
            // point the values [2.0, 5.0].
            var snapshot = _axisRows
                .GroupBy(item => item.PointId)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<double>)group
                        .OrderBy(item => item.AxisIndex)
                        .Select(item => item.Value)
                        .ToArray());
            if (snapshot.Count == 0)
                return Fail("没有可保存的工作点位。");
            // The attributes are gathered before anything is saved, so two keys that match after
            // trimming fail the save before any point revision is taught.
            Dictionary<string, string> attributes = AttributeRows
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .ToDictionary(item => item.Key.Trim(), item => item.Value.Trim(), StringComparer.Ordinal);
            // 1) 先把坐标保存为点位参数的新修订。
            var teach = _points.TeachBatch(new TeachPointsCommand(snapshot, "SetupManagement", Actor));
            if (!teach.IsSuccess)
                return Fail($"{teach.ErrorCode}: {teach.Message}");
            // Without returned revisions there is nothing for the publish step to reference, so
            // the save stops here.
            if (teach.Value is null)
                return Fail("点位修订保存成功，但没有返回可发布的修订。");
            // 2) 再发布预设版本；PublishSetupVersionCommand 仅引用命名点位修订。
            var publish = await _setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(
                _selectedSetup.SetupId,
                attributes,
                string.Empty,
                Actor),
                teach.Value);
            // The selected point is remembered only on success, so the reload after the refresh
            // can select it again. The edits count as saved only once the version is published; a
            // failed publish keeps them dirty, so switching setups still asks first.
            if (publish.IsSuccess)
            {
                _pointIdToRestoreAfterRefresh = SelectedPoint?.Axes.FirstOrDefault()?.PointId;
                _dirty = false;
            }
            // On success this clears the details and refreshes the list with the same ID. On
            // failure it only reports the error, so the edits stay on screen.
            result = await CompleteAsync(publish, _selectedSetup.SetupId);
        }
        catch (Exception ex)
        {
            result = Fail(ex.Message);
        }
        return result;
    }
    /// <summary>添加变量行；变量名在当前表内唯一。</summary>
    public string? AddAttribute(string key)
    {
        // Trimmed before the duplicate check, which compares exactly. A blank key becomes an empty
        // string and is still added, though SaveAsync skips it.
        key = key.Trim();
        if (AttributeRows.Any(item => string.Equals(item.Key, key, StringComparison.Ordinal)))
            return Fail($"变量已存在: {key}");
        AttributeRow row = new(key, string.Empty);
        row.PropertyChanged += OnAttributeDraftPropertyChanged;
        AttributeRows.Add(row);
        SelectedAttributeRow = row;
        MarkDirty();
        return null;
    }
    /// <summary>删除当前选中的变量行。</summary>
    public void RemoveAttribute()
    {
        // Does nothing when no attribute row is selected.
        if (SelectedAttributeRow is not { } row) return;
        AttributeRows.Remove(row);
        MarkDirty();
    }
    /// <summary>读取轴当前位置并写入点位行。</summary>
    public string? WriteAxisCurrent(AxisValueRow row)
    {
        // Returns null on success or the error text. Setting Value is the change
        // OnAxisDraftPropertyChanged watches, so a captured position counts as an unsaved edit.
        if (_hardware is null) return Fail("运动服务未初始化，无法写入。");
        try
        {
            IMotionAxis axis = _hardware.GetAxis(row.AxisPath);
            // Refresh comes before the read, so PositionMm reflects the axis now rather than the
            // last poll.
            axis.Refresh();
            row.Value = axis.PositionMm;
            StatusText = $"已写入 {row.PointName}.{row.AxisName} = {row.Value:F3} mm";
            return null;
        }
        catch (Exception ex)
        {
            return Fail($"写入失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Adapts an untyped result to the generic path, with a null payload.
    /// </summary>
    private async Task<string?> CompleteAsync(SetupCommandResult result, Guid? setupId)
    {
        return await CompleteAsync(
            new SetupCommandResult<object?>(result.IsSuccess, result.ErrorCode, result.Message, null),
            setupId);
    }

    private async Task<string?> CompleteAsync<T>(
        SetupCommandResult<T> result,
        Guid? setupId)
    {
        // A failure leaves the loaded rows untouched.
        if (!result.IsSuccess)
            return Fail($"{result.ErrorCode}: {result.Message}");
        StatusText = "操作完成";
        // Point and axis rows are cleared before the refresh. The cleared _axisRows makes
        // TryKeepCurrentSelection return false, so the same setup is reloaded from its new
        // version.
        PointRows.Clear();
        StationGroups.Clear();
        _axisRows.Clear();
        SelectedPoint = null;
        await RefreshAsync(setupId);
        return null;
    }

    private void OnAxisDraftPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it is treated as an edit as well.
        if (e.PropertyName is null or nameof(AxisValueRow.Value))
            MarkDirty();
    }

    private void OnAttributeDraftPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(AttributeRow.Key) or nameof(AttributeRow.Value))
            MarkDirty();
    }

    private void MarkDirty()
    {
        // Edits made while loading are ignored, so a load always ends clean.
        if (!_loading) _dirty = true;
    }

    private void RefreshConfigurePermission()
    {
        // No security service means full access. Otherwise the Motion.Config permission or the
        // Admin or Vendor role is enough.
        bool next = _security is null
            || _security.HasPermission("Motion.Config")
            || _security.HasRole("Admin")
            || _security.HasRole("Vendor");
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the update is queued with BeginInvoke, so it applies after this call
        // returns. With no WPF application it is set directly.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() =>
            {
                CanConfigure = next;
                RaiseMotionControlState();
            });
        }
        else
        {
            CanConfigure = next;
            RaiseMotionControlState();
        }
    }

    /// <summary>
    /// Returns the same text it shows, so callers can report and return in one step.
    /// </summary>
    private string? Fail(string error)
    {
        StatusText = error;
        return error;
    }

    /// <summary>
    /// For example, "  op1 " gives "op1", while a missing or all-blank name gives "local".
    /// </summary>
    private string Actor => _security?.CurrentUser?.Username?.Trim() is { Length: > 0 } username
        ? username
        : "local";

    private string CurrentEquipmentId()
    {
        try
        {
            // A missing device tree or ID gives an empty string, which callers treat as "equipment
            // not ready".
            return _deviceTree?.Current.Id?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusText = $"当前设备实例不可用: {ex.Message}";
            return string.Empty;
        }
    }

    private bool IsApplied(Setup setup) => _appliedSetupIds.Contains(setup.SetupId);

    public PointValueRow? SelectedPoint
    {
        get => _selectedPoint;
        set
        {
            if (ReferenceEquals(_selectedPoint, value)) return;
            // The old row's highlight is cleared before the swap, so at most one point row is
            // flagged as selected.
            if (_selectedPoint is not null)
                _selectedPoint.IsSelected = false;
            if (!SetProperty(ref _selectedPoint, value)) return;
            if (value is not null)
                value.IsSelected = true;
            // Selecting a point also selects its first axis, which in turn copies that axis value
            // into AbsolutePosition.
            SelectedAxis = value?.Axes.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedPointAxisSummary));
            RaiseMotionControlState();
        }
    }

    public AxisValueRow? SelectedAxis
    {
        get => _selectedAxis;
        set
        {
            if (!SetProperty(ref _selectedAxis, value)) return;
            // An absolute move then targets the row's stored value unless the user edits it.
            if (value is not null) AbsolutePosition = value.Value;
            RaiseMotionControlState();
        }
    }

    public string SelectedPointAxisSummary => SelectedPoint is null
        ? "未选择点位"
        : $"{SelectedPoint.Axes.Count} 个轴移动到点位设定值";

    public double JogSpeed
    {
        get => _jogSpeed;
        set
        {
            // CanJogAxis depends on JogSpeed, so the motion buttons are refreshed.
            if (SetProperty(ref _jogSpeed, value))
                RaiseMotionControlState();
        }
    }

    public double RelativeDistance
    {
        get => _relativeDistance;
        set => SetProperty(ref _relativeDistance, value);
    }

    public double RelativeMoveSpeed
    {
        get => _relativeMoveSpeed;
        set
        {
            if (SetProperty(ref _relativeMoveSpeed, value))
                RaiseMotionControlState();
        }
    }

    public double AbsolutePosition
    {
        get => _absolutePosition;
        set => SetProperty(ref _absolutePosition, value);
    }

    public double AbsoluteMoveSpeed
    {
        get => _absoluteMoveSpeed;
        set
        {
            if (SetProperty(ref _absoluteMoveSpeed, value))
                RaiseMotionControlState();
        }
    }

    public bool IsMotionActive
    {
        get => _isMotionActive;
        private set
        {
            if (SetProperty(ref _isMotionActive, value))
                RaiseMotionControlState();
        }
    }

    /// <summary>
    /// These Can* properties have no backing fields. RaiseMotionControlState must be called
    /// whenever permission, selection, axis state or the motion slot changes.
    /// </summary>
    public bool CanToggleServo =>
        HasMotionPermission("Motion.Enable")
        && SelectedAxis?.IsAvailable == true
        && !IsMotionActive;

    public bool CanHomeAxis =>
        HasMotionPermission("Motion.Home")
        && SelectedAxis is { IsAvailable: true, IsEnabled: true }
        && !IsMotionActive;

    public bool CanClearAxisError =>
        HasMotionPermission("Motion.ClearError")
        && SelectedAxis?.IsAvailable == true
        && !IsMotionActive;

    /// <summary>
    /// Stays true while a jog runs, though TryBeginMotion still refuses a second start while the
    /// slot is held.
    /// </summary>
    public bool CanJogAxis =>
        HasMotionPermission("Motion.Jog")
        && SelectedAxis is { IsAvailable: true, IsEnabled: true }
        && JogSpeed > 0
        && (!IsMotionActive || _activeMotionIsJog);

    public bool CanMoveAxis =>
        HasMotionPermission("Motion.Move")
        && SelectedAxis is { IsAvailable: true, IsEnabled: true }
        && !IsMotionActive;

    public bool CanMovePoint =>
        HasMotionPermission("Motion.Move")
        && SelectedPoint?.Axes.Count > 0
        && !IsMotionActive;

    /// <summary>
    /// Needs no permission and no running motion, so stop stays available whenever an axis or point
    /// is selected.
    /// </summary>
    public bool CanStopMotion => SelectedPoint?.Axes.Count > 0 || SelectedAxis is not null;

    /// <summary>
    /// Skips when no point is selected, no hardware is present, or another refresh holds the flag.
    /// The swap happens last in the check, so the flag is only taken when the refresh will really
    /// run.
    /// </summary>
    public async Task RefreshSelectedPointAxisStatusAsync()
    {
        PointValueRow? selectedPoint = SelectedPoint;
        if (selectedPoint is null
            || _hardware is null
            || Interlocked.Exchange(ref _axisRefreshInProgress, 1) != 0)
            return;

        try
        {
            IHardwareHandleTable hardware = _hardware;
            AxisValueRow[] rows = selectedPoint.Axes.ToArray();
            // Hardware lookups and refreshes run on the thread pool. The row updates below run
            // back on the caller's context.
            AxisRuntimeSnapshot[] snapshots = await Task.Run(() =>
                rows.Select(row => CaptureAxisState(hardware, row)).ToArray());
            // If the selection changed during the capture, the results belong to rows no longer
            // shown and are dropped.
            if (!ReferenceEquals(selectedPoint, SelectedPoint))
                return;

            foreach ((AxisValueRow row, IMotionAxis? axis) in snapshots)
            {
                if (axis is null)
                    row.MarkUnavailable();
                else
                    row.ApplyRuntimeState(axis);
            }
            RaiseMotionControlState();
        }
        finally
        {
            // Released in finally, so a throwing row update cannot block later refreshes.
            Interlocked.Exchange(ref _axisRefreshInProgress, 0);
        }
    }

    /// <summary>
    /// Takes neither the motion slot nor the operation gate. The axis is refreshed first so the
    /// enable or disable choice uses its current state, and again afterwards so the message reports
    /// the state that resulted.
    /// </summary>
    public async Task<string?> ToggleSelectedAxisServoAsync()
    {
        if (!EnsureMotionPermission("Motion.Enable")
            || !TryGetSelectedAxis(out IMotionAxis? axis, out AxisValueRow? row))
            return StatusText;

        try
        {
            axis!.Refresh();
            bool success = axis.IsEnabled
                ? await axis.DisableAsync(default)
                : await axis.EnableAsync(default);
            axis.Refresh();
            row!.ApplyRuntimeState(axis);
            RaiseMotionControlState();
            return success
                ? CompleteStatus($"轴 {row.AxisName} 已{(axis.IsEnabled ? "激磁" : "放松")}")
                : Fail($"轴 {row.AxisName} 伺服操作失败");
        }
        catch (Exception ex)
        {
            return Fail($"轴 {row!.AxisName} 伺服操作异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Claims the motion slot so Stop can cancel homing. Home mode, direction, speeds and offset
    /// all come from the axis parameters.
    /// </summary>
    public async Task<string?> HomeSelectedAxisAsync()
    {
        if (!EnsureMotionPermission("Motion.Home")
            || !PassesOperationPolicy(OperationCommand.Home)
            || !TryGetSelectedAxis(out IMotionAxis? axis, out AxisValueRow? row))
            return StatusText;
        if (!TryBeginMotion([axis!], isJog: false, out CancellationTokenSource? cts))
            return Fail("已有运动命令正在执行。");

        try
        {
            AxisParam parameter = axis!.Parameters;
            StatusText = $"轴 {row!.AxisName} 回零中";
            bool success = await axis.HomeAsync(new MotionAxisHomeOptions
            {
                Mode = parameter.HomeMode,
                Direction = parameter.HomeDirection,
                VelocityMmPerSec = parameter.HomeVelocityMmPerSec,
                AccelerationMmPerSec2 = parameter.HomeAccelerationMmPerSec2,
                DecelerationMmPerSec2 = parameter.DecelerationMmPerSec2,
                OffsetMm = parameter.HomeOffsetMm
            }, cts!.Token);
            return success
                ? CompleteStatus($"轴 {row.AxisName} 回零完成")
                : Fail($"轴 {row.AxisName} 回零失败");
        }
        catch (OperationCanceledException)
        {
            return CompleteStatus($"轴 {row!.AxisName} 回零已停止");
        }
        catch (Exception ex)
        {
            return Fail($"轴 {row!.AxisName} 回零异常: {ex.Message}");
        }
        finally
        {
            // The slot is released before the status refresh, so the refreshed buttons already see
            // motion as inactive.
            CompleteMotion(cts);
            await RefreshSelectedPointAxisStatusAsync();
        }
    }

    /// <summary>
    /// Takes neither the motion slot nor the gate, so alarms can be cleared even while another
    /// command holds the axes.
    /// </summary>
    public async Task<string?> ClearSelectedAxisErrorAsync()
    {
        if (!EnsureMotionPermission("Motion.ClearError")
            || !TryGetSelectedAxis(out IMotionAxis? axis, out AxisValueRow? row))
            return StatusText;
        try
        {
            bool success = await axis!.ClearErrorAsync(default);
            await RefreshSelectedPointAxisStatusAsync();
            return success
                ? CompleteStatus($"轴 {row!.AxisName} 报警已清除")
                : Fail($"轴 {row!.AxisName} 清除报警失败");
        }
        catch (Exception ex)
        {
            return Fail($"轴 {row!.AxisName} 清除报警异常: {ex.Message}");
        }
    }

    /// <summary>
    /// After a successful start the slot stays claimed and the method returns; the jog runs until
    /// StopMotionAsync stops the axis and releases it.
    /// </summary>
    public async Task<string?> StartSelectedAxisJogAsync(bool positive)
    {
        if (!EnsureMotionPermission("Motion.Jog")
            || !PassesOperationPolicy(OperationCommand.Move)
            || !ValidatePositive(JogSpeed, "JOG 速度")
            || !TryGetSelectedAxis(out IMotionAxis? axis, out AxisValueRow? row))
            return StatusText;
        if (!axis!.IsEnabled)
            return Fail($"轴 {row!.AxisName} 未激磁");
        if (!TryBeginMotion([axis], isJog: true, out CancellationTokenSource? cts))
            return Fail("已有运动命令正在执行。");

        string direction = positive ? "正向" : "负向";
        // For example, a speed of 10 with positive false asks the helper for the
        // negative-direction velocity.
        double velocity = AxisJogController.SignedVelocityMmPerSec(JogSpeed, positive);
        AxisJogDirectStartResult result = await AxisJogController.StartDirectAsync(
            axis,
            velocity,
            cts!.Token);
        if (result.Success)
        {
            StatusText = $"轴 {row!.AxisName} {direction}点动中";
            return null;
        }

        // A failed start releases the slot at once, because no stop will follow.
        CompleteMotion(cts);
        return Fail(result.Error is null
            ? $"轴 {row!.AxisName} {direction}点动启动失败"
            : $"轴 {row!.AxisName} {direction}点动异常: {result.Error.Message}");
    }

    public Task<string?> MoveSelectedAxisRelativeAsync()
    {
        // The distance is checked here and the speed in MoveSelectedAxisAsync. The lambda reads
        // both properties when it runs, after all checks.
        return double.IsFinite(RelativeDistance)
            ? MoveSelectedAxisAsync(
                "相对移动",
                RelativeMoveSpeed,
                (axis, ct) => axis.MoveRelAsync(RelativeDistance, RelativeMoveSpeed, ct: ct))
            : Task.FromResult<string?>(Fail("相对位移必须是有效数值。"));
    }

    public Task<string?> MoveSelectedAxisAbsoluteAsync()
    {
        return double.IsFinite(AbsolutePosition)
            ? MoveSelectedAxisAsync(
                "绝对移动",
                AbsoluteMoveSpeed,
                (axis, ct) => axis.MoveAbsAsync(AbsolutePosition, AbsoluteMoveSpeed, ct: ct))
            : Task.FromResult<string?>(Fail("绝对位置必须是有效数值。"));
    }

    public async Task<string?> MoveSelectedPointAsync()
    {
        if (!EnsureMotionPermission("Motion.Move")
            || !PassesOperationPolicy(OperationCommand.Move))
            return StatusText;
        // Returns the same message when no point is selected as when services are missing.
        if (_axisCoordinator is null || _hardware is null || SelectedPoint is null)
            return Fail("运动服务未初始化，无法移动点位。");
        try
        {
            // Axes are ordered by index, so the positions below line up one to one with the axes.
            AxisValueRow[] rows = SelectedPoint.Axes.OrderBy(item => item.AxisIndex).ToArray();
            IMotionAxis[] axes = rows.Select(item => _hardware.GetAxis(item.AxisPath)).ToArray();
            // Every axis must be enabled before the slot is claimed; lookup exceptions fall
            // through to the outer catch.
            if (axes.Any(axis => !axis.IsEnabled))
                return Fail("点位存在未激磁轴，无法移动。");
            if (!TryBeginMotion(axes, isJog: false, out CancellationTokenSource? cts))
                return Fail("已有运动命令正在执行。");
            try
            {
                string pointName = SelectedPoint.PointName;
                double[] positions = rows.Select(item => item.Value).ToArray();
                // The speed is the lowest positive axis maximum, capped at 10. For example, maxima
                // of 50 and 8 give min(10, 8) = 8, and if no maximum is positive the speed is 10.
                double speed = axes
                    .Select(axis => axis.Parameters.MaxVelocityMmPerSec)
                    .Where(value => value > 0)
                    .Select(value => Math.Min(value, 10))
                    .DefaultIfEmpty(10)
                    .Min();
                StatusText = $"点位 {pointName} 移动中";
                bool success = await _axisCoordinator.MoveToPointAsync(axes, positions, speed, cts!.Token);
                return success
                    ? CompleteStatus($"点位 {pointName} 移动完成")
                    : Fail($"点位 {pointName} 移动失败");
            }
            catch (OperationCanceledException)
            {
                return CompleteStatus("点位移动已停止");
            }
            finally
            {
                CompleteMotion(cts);
                await RefreshSelectedPointAxisStatusAsync();
            }
        }
        catch (Exception ex)
        {
            return Fail($"点位移动异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels first, so an awaiting command hits OperationCanceledException, then stops each axis
    /// once by key. Jogs use the jog stop path. With nothing running, the selected point's axes are
    /// stopped.
    /// </summary>
    public async Task<string?> StopMotionAsync()
    {
        CancellationTokenSource? cts = _motionCts;
        cts?.Cancel();
        IReadOnlyList<IMotionAxis> axes = _activeAxes.Count > 0
            ? _activeAxes
            : ResolveSelectedPointAxes();
        try
        {
            foreach (IMotionAxis axis in axes.DistinctBy(item => item.Key))
            {
                if (_activeMotionIsJog)
                    await AxisJogController.StopDirectAsync(axis, CancellationToken.None);
                else
                    await axis.StopAsync(CancellationToken.None);
            }
            return CompleteStatus("运动已停止");
        }
        catch (Exception ex)
        {
            return Fail($"停止运动失败: {ex.Message}");
        }
        finally
        {
            // Whichever of this call and the cancelled command's own finally runs first releases
            // the slot; the other finds the slot changed and returns. With no running command
            // (null), it resets the slot unconditionally.
            CompleteMotion(cts);
            await RefreshSelectedPointAxisStatusAsync();
        }
    }

    /// <summary>
    /// The shared path for single-axis moves. Checks run in this order: permission, gate, speed,
    /// axis lookup, enabled state and finally the slot, and the first failure sets StatusText.
    /// </summary>
    private async Task<string?> MoveSelectedAxisAsync(
        string actionName,
        double speed,
        Func<IMotionAxis, CancellationToken, Task<bool>> move)
    {
        if (!EnsureMotionPermission("Motion.Move")
            || !PassesOperationPolicy(OperationCommand.Move)
            || !ValidatePositive(speed, $"{actionName}速度")
            || !TryGetSelectedAxis(out IMotionAxis? axis, out AxisValueRow? row))
            return StatusText;
        if (!axis!.IsEnabled)
            return Fail($"轴 {row!.AxisName} 未激磁");
        if (!TryBeginMotion([axis], isJog: false, out CancellationTokenSource? cts))
            return Fail("已有运动命令正在执行。");

        try
        {
            StatusText = $"轴 {row!.AxisName} {actionName}中";
            bool success = await move(axis, cts!.Token);
            return success
                ? CompleteStatus($"轴 {row.AxisName} {actionName}完成")
                : Fail($"轴 {row.AxisName} {actionName}失败");
        }
        catch (OperationCanceledException)
        {
            return CompleteStatus($"轴 {row!.AxisName} {actionName}已停止");
        }
        catch (Exception ex)
        {
            return Fail($"轴 {row!.AxisName} {actionName}异常: {ex.Message}");
        }
        finally
        {
            CompleteMotion(cts);
            await RefreshSelectedPointAxisStatusAsync();
        }
    }

    /// <summary>
    /// Any exception, from the lookup or the refresh, yields a null axis, so one broken axis does
    /// not stop the others from being captured.
    /// </summary>
    private static AxisRuntimeSnapshot CaptureAxisState(
        IHardwareHandleTable hardware,
        AxisValueRow row)
    {
        try
        {
            IMotionAxis axis = hardware.GetAxis(row.AxisPath);
            axis.Refresh();
            return new AxisRuntimeSnapshot(row, axis);
        }
        catch
        {
            return new AxisRuntimeSnapshot(row, null);
        }
    }

    /// <summary>
    /// On success the row is updated with fresh runtime state. Every failure sets StatusText, so
    /// callers simply return it.
    /// </summary>
    private bool TryGetSelectedAxis(
        out IMotionAxis? axis,
        out AxisValueRow? row)
    {
        axis = null;
        row = SelectedAxis;
        if (_hardware is null || SelectedAxis is null)
        {
            Fail("运动服务或当前轴不可用。");
            return false;
        }

        try
        {
            row = SelectedAxis;
            axis = _hardware.GetAxis(row.AxisPath);
            axis.Refresh();
            row.ApplyRuntimeState(axis);
            return true;
        }
        catch (Exception ex)
        {
            // A failed lookup marks the row unavailable, which disables the commands that need
            // IsAvailable.
            row?.MarkUnavailable();
            Fail($"轴资源不可用: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Axes whose lookup throws are skipped, so a stop still reaches the axes that resolve.
    /// </summary>
    private IReadOnlyList<IMotionAxis> ResolveSelectedPointAxes()
    {
        if (_hardware is null || SelectedPoint is null)
            return Array.Empty<IMotionAxis>();
        List<IMotionAxis> axes = new();
        foreach (AxisValueRow row in SelectedPoint.Axes)
        {
            try
            {
                axes.Add(_hardware.GetAxis(row.AxisPath));
            }
            catch
            {
            }
        }
        return axes;
    }

    private bool TryBeginMotion(
        IReadOnlyList<IMotionAxis> axes,
        bool isJog,
        out CancellationTokenSource? cts)
    {
        cts = null;
        // An empty axis list is refused as well.
        if (_motionCts is not null || axes.Count == 0)
            return false;
        cts = new CancellationTokenSource();
        _motionCts = cts;
        _activeAxes = axes;
        _activeMotionIsJog = isJog;
        IsMotionActive = true;
        return true;
    }

    private void CompleteMotion(CancellationTokenSource? cts)
    {
        // A caller holding an older source does nothing, so a finishing command cannot release a
        // slot that a newer command owns.
        if (cts is not null && !ReferenceEquals(cts, _motionCts))
            return;
        _motionCts?.Dispose();
        _motionCts = null;
        _activeAxes = Array.Empty<IMotionAxis>();
        _activeMotionIsJog = false;
        IsMotionActive = false;
    }

    private bool PassesOperationPolicy(OperationCommand command)
    {
        OperationDecision decision = _operationPolicy.CanExecute(command);
        if (decision.Allowed)
            return true;
        // The gate's message becomes the status text.
        Fail(decision.Message);
        return false;
    }

    private bool HasMotionPermission(string permission) =>
        _security is null || _security.HasPermission(permission);

    private bool EnsureMotionPermission(string permission)
    {
        if (HasMotionPermission(permission))
            return true;
        Fail($"缺少权限 {permission}");
        return false;
    }

    private bool ValidatePositive(double value, string label)
    {
        // Zero, negative values, NaN and infinities are rejected.
        if (double.IsFinite(value) && value > 0)
            return true;
        Fail($"{label}必须大于 0。");
        return false;
    }

    /// <summary>
    /// A null return means success; the message stays only in StatusText.
    /// </summary>
    private string? CompleteStatus(string message)
    {
        StatusText = message;
        return null;
    }

    /// <summary>
    /// Raises every derived motion flag at once, because the view cannot tell which of them a given
    /// state change affects.
    /// </summary>
    private void RaiseMotionControlState()
    {
        OnPropertyChanged(nameof(CanToggleServo));
        OnPropertyChanged(nameof(CanHomeAxis));
        OnPropertyChanged(nameof(CanClearAxisError));
        OnPropertyChanged(nameof(CanJogAxis));
        OnPropertyChanged(nameof(CanMoveAxis));
        OnPropertyChanged(nameof(CanMovePoint));
        OnPropertyChanged(nameof(CanStopMotion));
    }

}
