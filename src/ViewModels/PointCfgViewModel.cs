/*
 * Edits motion points for each module against a private draft and commits the whole draft in one
 * step. Load copies every module from the point service into _workingModules, builds the module
 * list from the device tree (or the service keys when the tree has none), and selecting a module
 * rebuilds Points from that draft. Each edit method checks CanMutate, changes the draft
 * ModuleInfo, sets IsDirty and usually rebuilds Points. Nothing reaches the service until
 * SaveChanges calls CommitConfiguration. Selection is mirrored into PointSelectionStore, and
 * _syncingSelectionFromStore stops a change that came from the store from being written back to
 * it.
 */
using SDM.Core.Abstractions;
using SDM.Core.Events;
using Prism.Events;
using SDM.Core.Models;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Parts;
using Plugin.Platform.Point.Services;
using SDM.Motion.Abstractions;
using SDM.Motion.Events;
using SDM.Motion.Models;
using SDM.UI.Controls;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>
/// 点位配置 ViewModel
/// </summary>
public class PointCfgViewModel : ObservableObject
{
    private const int MaxAxisPerModule = 6;

    private readonly ILogService _logger;
    private readonly DefaultPointService _pointService;
    private readonly IDevicePartTree? _deviceTree;
    private readonly IEventAggregator? _eventBus;
    private readonly PointSelectionStore? _selectionStore;
    /// <summary>
    /// Holds the same aggregator as _eventBus and is used only for PublishToast; when no aggregator
    /// is passed in, every toast is skipped.
    /// </summary>
    private readonly IEventAggregator? _toastService;
    /// <summary>
    /// Keeps the token returned by Subscribe; it stays null when no event aggregator was supplied,
    /// and then no open-editor requests are received.
    /// </summary>
    private readonly IDisposable? _openPointEditorSubscription;
    private string? _selectedModuleId;
    private ModuleViewModel? _selectedModule;
    private PointItemViewModel? _selectedPoint;
    /// <summary>
    /// The draft copy of every module, keyed by module id without regard to case. All edits change
    /// these objects, and the service sees them only when SaveChanges passes the whole dictionary
    /// to CommitConfiguration.
    /// </summary>
    private readonly Dictionary<string, ModuleInfo> _workingModules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exposes the concrete service through its interface to code in the same assembly.
    /// </summary>
    internal IPointService PointService => _pointService;
    internal IEventAggregator? EventBus => _eventBus;

    public ObservableCollection<ModuleViewModel> Modules { get; } = new();
    public ObservableCollection<PointItemViewModel> Points { get; } = new();
    
    public ICommand SaveCommand { get; }

    /// <summary>
    /// A detached copy made by CopyPoint; it carries no Id, Name or Order, and PastePoint clones it
    /// again so that repeated pastes never share an instance.
    /// </summary>
    private PointItem? _clipboardPoint;
    private bool _isDirty;
    /// <summary>
    /// While true, the SelectedPoint setter does not write back to the selection store, so a value
    /// read from the store or a reset during Load is not published again.
    /// </summary>
    private bool _syncingSelectionFromStore;
    public string StatusText { get; private set; } = T("Point.StatusReady", "就绪");

    public PointCfgViewModel(
        ILogService logger,
        DefaultPointService pointService,
        IDevicePartTree? deviceTree = null,
        IEventAggregator? eventBus = null,
        PointSelectionStore? selectionStore = null)
    {
        _logger = logger;
        _pointService = pointService;
        _deviceTree = deviceTree;
        _eventBus = eventBus;
        _selectionStore = selectionStore;
        _toastService = eventBus;
        
        // The command can run only while IsDirty is true; the IsDirty setter calls
        // InvalidateRequerySuggested so that WPF checks this again.
        SaveCommand = new RelayCommand(Save, () => IsDirty);
        // An open-point-editor request from elsewhere goes through NavigateToPoint, which reloads
        // the draft before it selects anything.
        _openPointEditorSubscription = _eventBus?
            .GetEvent<PubSubEvent<OpenPointEditorRequestEvent>>()
            .Subscribe(OnOpenPointEditorRequested);
    }
    
    /// <summary>
    /// 选中的模组ID
    /// </summary>
    public string? SelectedModuleId
    {
        get => _selectedModuleId;
        set
        {
            // Setting the id looks the module up with case-sensitive equality. If nothing matches
            // while a module was selected, the SelectedModule setter below turns the id back to
            // null. If nothing matches and no module was selected, the unmatched id stays as it
            // is.
            if (_selectedModuleId != value)
            {
                _selectedModuleId = value;
                OnPropertyChanged(nameof(SelectedModuleId));

                // 同步 SelectedModule
                SelectedModule = Modules.FirstOrDefault(m => m.Id == value);
            }
        }
    }
    
    /// <summary>
    /// 选中的模组
    /// </summary>
    public ModuleViewModel? SelectedModule
    {
        get => _selectedModule;
        set
        {
            // Keeps _selectedModuleId equal to the module's Id and raises its notification only
            // when the id really changed. RefreshPoints then rebuilds Points for the new module,
            // which replaces every row instance.
            if (_selectedModule != value)
            {
                _selectedModule = value;
                if (_selectedModuleId != value?.Id)
                {
                    _selectedModuleId = value?.Id;
                    OnPropertyChanged(nameof(SelectedModuleId));
                }
                OnPropertyChanged(nameof(SelectedModule));
                RefreshPoints();
            }
        }
    }

    /// <summary>
    /// 选中的点位
    /// </summary>
    public PointItemViewModel? SelectedPoint
    {
        get => _selectedPoint;
        set
        {
            // Compares references, so assigning an equal row from a rebuilt Points list still
            // counts as a change and is published.
            if (ReferenceEquals(_selectedPoint, value))
            {
                return;
            }

            _selectedPoint = value;
            OnPropertyChanged(nameof(SelectedPoint));

            // Only a selection made in this view model is pushed to the store, together with the
            // current module id.
            if (!_syncingSelectionFromStore)
            {
                _selectionStore?.Select(SelectedModuleId, value?.PointId, value?.Name);
            }
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (_isDirty == value)
                return;
            _isDirty = value;
            OnPropertyChanged(nameof(IsDirty));
            // A global WPF call that makes SaveCommand and any other bound command check
            // CanExecute again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Passes the key and the Chinese fallback text to Loc.T; TF below then fills the placeholders
    /// using the current culture.
    /// </summary>
    private static string T(string key, string fallback) => Loc.T(key, fallback);

    private static string TF(string key, string fallback, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key, fallback), args);

    private void SetStatus(string text)
    {
        StatusText = text;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Asks the service whether writes are allowed. An InvalidOperationException becomes the status
    /// text and a false result, and every mutating method returns early on it. Exceptions of other
    /// types are not caught.
    /// </summary>
    private bool CanMutate()
    {
        try
        {
            _pointService.EnsureWriteAllowed();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            SetStatus(ex.Message);
            return false;
        }
    }

    private void MarkDirty()
    {
        IsDirty = true;
    }

    /// <summary>
    /// The selected row's unsaved edits are written into the draft first; if that fails, nothing is
    /// committed.
    /// </summary>
    private void Save()
    {
        if (SelectedPoint is not null && !SavePointRowEdits(SelectedPoint))
        {
            return;
        }

        SaveChanges();
    }

    /// <summary>
    /// 保存一次点位结构草稿到正式点位序列化文件，成功后清除脏标记。
    /// </summary>
    public bool SaveChanges()
    {
        // When nothing is dirty the method reports success without calling the service.
        if (!IsDirty)
        {
            return true;
        }

        if (!CanMutate())
        {
            return false;
        }

        try
        {
            // Every draft module is committed, including modules that were not edited and empty
            // ones that EnsurePointModule created during Load.
            var result = _pointService.CommitConfiguration(new CommitPointConfigurationCommand(
                _workingModules,
                "PointEditor",
                "点位结构编辑页"));

            if (!result.IsSuccess)
            {
                var error = $"{result.ErrorCode}: {result.Message}";
                _logger.Error($"[PointConfig] 保存失败: {error}", null);
                SetStatus(error);
                _toastService?.PublishToast(TF("Point.SaveFailedFormat", "保存失败: {0}", error), ToastLevel.Error, 3000);
                return false;
            }

            // Rows now count their current names as saved, so SavePointRowEdits will compare later
            // edits against them. This runs before IsDirty is cleared, so any change notification
            // it raises cannot leave the page dirty.
            foreach (var point in Points)
            {
                point.OriginalName = point.Name;
            }

            IsDirty = false;
            SetStatus(T("Point.StatusConfigSaved", "配置已保存"));
            _toastService?.PublishToast(T("Point.SaveSucceeded", "保存成功"), ToastLevel.Success, 3000);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"[PointConfig] 保存失败: {ex.Message}", ex);
            SetStatus(ex.Message);
            _toastService?.PublishToast(TF("Point.SaveFailedFormat", "保存失败: {0}", ex.Message), ToastLevel.Error, 3000);
            return false;
        }
    }

    public void DiscardChanges()
    {
        Load();
    }

    /// <summary>
    /// 重新应用界面区域化文本。
    /// </summary>
    public void RefreshLocalizedText()
    {
        // Only the ready text, in either of its two known languages, is replaced; any other status
        // message stays in the language it was written in.
        if (StatusText == "就绪" || StatusText == "Ready")
        {
            SetStatus(T("Point.StatusReady", "就绪"));
        }

        foreach (var module in Modules)
        {
            foreach (var axis in module.Axes)
            {
                axis.RefreshLocalizedText();
            }
        }
    }

    #region 数据加载

    /// <summary>
    /// 加载所有模组和点位
    /// </summary>
    public void Load()
    {
        // The selected id is kept because Modules is cleared below and selection has to be
        // restored afterwards.
        var selectedModuleId = _selectedModuleId;
        // The returned list of unresolved hardware warnings only changes the final status text and
        // the warning log; loading goes on whatever it contains.
        var hardwareWarnings = _pointService.RefreshHardwareFromEquipmentCatalog();

        // Rebuilding the draft from the service drops every unsaved edit, which is why
        // DiscardChanges simply calls Load.
        _workingModules.Clear();
        foreach (var moduleId in _pointService.Modules.Keys)
        {
            var module = _pointService.GetModule(moduleId);
            if (module is not null)
            {
                _workingModules[moduleId] = CloneModuleForDraft(module);
            }
        }

        Modules.Clear();
        Points.Clear();
        // Clearing the point inside the sync flag keeps the store from receiving a null selection
        // on every reload.
        _syncingSelectionFromStore = true;
        try
        {
            SelectedPoint = null;
        }
        finally
        {
            _syncingSelectionFromStore = false;
        }
        // The field is reset without its setter, so the SelectedModule assignment below sees a
        // change and runs RefreshPoints even when the same module is selected again.
        _selectedModule = null;

        foreach (var module in GetModuleCatalogItems())
        {
            // Catalog ids that do not parse as GUIDs have already become Guid.Empty, so they are
            // formatted and looked up under that value.
            var moduleId = module.ModuleId.ToString("D");
            // A catalog module that has no draft gets a new empty ModuleInfo here; it has no axes,
            // so the check below skips it, but it stays in _workingModules.
            var data = EnsurePointModule(moduleId, module);

            // Only modules that have at least one axis are shown.
            if (data.AxisList.Count == 0)
                continue;

            var vm = new ModuleViewModel
            {
                Id = moduleId,
                Key = module.ModuleKey,
                Name = module.Name,
                Description = data.Description,
                AxisCount = data.AxisList.Count,
                PointCount = data.PointList.Count
            };

            // Axes are added in AxisList enumeration order. RefreshPoints and
            // AddSelectedAxisToSelectedPoint both take a coordinate index as a position in this
            // same order.
            foreach (var axisPair in data.AxisList)
            {
                var axis = axisPair.Value;
                vm.Axes.Add(new AxisCfgViewModel
                {
                    AxisKey = axis.AxisKey,
                    CardNo = axis.CardNo,
                    AxisNo = axis.AxisNo,
                    AxisName = axis.AxisName,
                    Unit = axis.Unit,
                    PulseEquivalent = axis.PulseEquivalent
                });
            }

            foreach (var input in data.InputList)
            {
                // IO rows are created with Index -1 and copied straight from the draft lists.
                vm.Inputs.Add(new IoItemViewModel
                {
                    Index = -1,
                    Code = input.Code,
                    CardId = input.CardId,
                    Point = input.Point,
                    Name = input.Name,
                    Note = input.Note
                });
            }

            foreach (var output in data.OutputList)
            {
                vm.Outputs.Add(new IoItemViewModel
                {
                    Index = -1,
                    Code = output.Code,
                    CardId = output.CardId,
                    Point = output.Point,
                    Name = output.Name,
                    Note = output.Note
                });
            }

            Modules.Add(vm);
        }

        // 恢复选中
        var modToSelect = !string.IsNullOrWhiteSpace(selectedModuleId)
            ? Modules.FirstOrDefault(module => string.Equals(module.Id, selectedModuleId, StringComparison.OrdinalIgnoreCase))
            : null;
        SelectedModule = modToSelect ?? Modules.FirstOrDefault();

        // After a reload the draft equals the service data, so the page is not dirty.
        IsDirty = false;
        // For example, three modules and two warnings give a status built from the counts 3 and 2,
        // and each warning is logged on its own.
        if (hardwareWarnings.Count == 0)
        {
            SetStatus(TF("Point.StatusModulesLoadedFormat", "已加载 {0} 个模组", Modules.Count));
        }
        else
        {
            SetStatus(TF("Point.StatusModulesLoadedWithHardwareWarningsFormat", "已加载 {0} 个模组；{1} 个硬件端点未解析，请检查设备绑定", Modules.Count, hardwareWarnings.Count));
            foreach (var warning in hardwareWarnings)
            {
                _logger.Warn($"[PointConfig] {warning}");
            }
        }
        _logger.Info($"[PointConfig] 加载完成: {Modules.Count} 个模组");
    }

    /// <summary>
    /// Reloads first, so unsaved draft edits are lost. The GUID is formatted the same way module
    /// ids are built in Load, so the case-sensitive lookup in SelectedModuleId matches. The point
    /// is matched by name without regard to case.
    /// </summary>
    public void NavigateToPoint(Guid moduleId, string? pointName = null)
    {
        Load();

        var moduleKey = moduleId.ToString("D");
        SelectedModuleId = moduleKey;
        if (!string.IsNullOrWhiteSpace(pointName))
        {
            SelectedPoint = Points.FirstOrDefault(point => string.Equals(point.Name, pointName, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            SelectedPoint = null;
        }

        // The store is written here as well because the setter publishes nothing when the
        // selection did not change (for example, it stays null). This call also passes the
        // requested name when no row matched, with a null point id.
        _selectionStore?.Select(moduleKey, SelectedPoint?.PointId, pointName);

        SetStatus(string.IsNullOrWhiteSpace(pointName)
            ? TF("Point.StatusNavigatedModuleFormat", "已定位模组: {0}", moduleKey)
            : TF("Point.StatusNavigatedPointFormat", "已定位点位: {0}.{1}", moduleKey, pointName));
    }

    /// <summary>
    /// Publishes a selection without changing SelectedPoint; an unknown name publishes the current
    /// module with a null id and a null name.
    /// </summary>
    public void PublishSelectedPoint(string pointName)
    {
        var point = Points.FirstOrDefault(item => string.Equals(item.Name, pointName, StringComparison.OrdinalIgnoreCase));
        _selectionStore?.Select(SelectedModuleId, point?.PointId, point?.Name);
    }

    /// <summary>
    /// Copies the store's selection into this view model inside the sync flag, so nothing is echoed
    /// back. A module change runs RefreshPoints through the setters, so the later PointId search
    /// runs over the store module's rows.
    /// </summary>
    public void RebindSelectedPointFromStore()
    {
        if (_selectionStore is null)
        {
            return;
        }

        _syncingSelectionFromStore = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(_selectionStore.ModuleId)
                && !string.Equals(SelectedModuleId, _selectionStore.ModuleId, StringComparison.OrdinalIgnoreCase))
            {
                SelectedModuleId = _selectionStore.ModuleId;
            }

            // A missing or empty point id clears the selection; the module chosen above is kept.
            if (_selectionStore.PointId is null || _selectionStore.PointId == Guid.Empty)
            {
                SelectedPoint = null;
                return;
            }

            var pointId = _selectionStore.PointId.Value;
            // Rows are matched by PointId; if no row matches, the selection becomes null.
            SelectedPoint = Points.FirstOrDefault(point => point.PointId == pointId);
        }
        finally
        {
            _syncingSelectionFromStore = false;
        }
    }

    private void OnOpenPointEditorRequested(OpenPointEditorRequestEvent evt)
    {
        NavigateToPoint(evt.ModuleId, evt.PointName);
    }

    /// <summary>
    /// 查找点位序列化文件绑定的模组缓存。
    /// </summary>
    private ModuleInfo? TryGetPointModule(string storageModuleId)
    {
        // The id is parsed and then formatted again, so any spelling of a GUID finds the draft. A
        // key that is not a GUID always returns null, and such modules cannot be edited through
        // this method.
        if (!Guid.TryParse(storageModuleId, out var moduleId))
        {
            return null;
        }

        _workingModules.TryGetValue(moduleId.ToString("D"), out var module);
        return module;
    }

    /// <summary>
    /// 读取设备资源目录中的模组列表。
    /// </summary>
    private IReadOnlyList<PointModuleOption> GetModuleCatalogItems()
    {
        // Device tree modules take priority when there is at least one; their Path becomes
        // ModuleKey.
        var deviceModules = _deviceTree?.Current.Stations.SelectMany(station => station.Modules).ToArray();
        if (deviceModules is { Length: > 0 })
        {
            return deviceModules
                .Select(module => new PointModuleOption(Guid.TryParse(module.Id, out var id) ? id : Guid.Empty, module.Path, module.Name))
                .ToArray();
        }

        // With no device tree modules, the service's own keys are used as id, key and name alike,
        // sorted without regard to case.
        return _pointService.Modules.Keys
            .OrderBy(moduleId => moduleId, StringComparer.OrdinalIgnoreCase)
            .Select(moduleId => new PointModuleOption(Guid.TryParse(moduleId, out var id) ? id : Guid.Empty, moduleId, moduleId))
            .ToArray();
    }

    private ModuleInfo EnsurePointModule(string moduleId, PointModuleOption catalogModule)
    {
        // An existing draft module has its Name set to the id; a new draft takes the catalog name
        // as its Description.
        var module = TryGetPointModule(moduleId);
        if (module is not null)
        {
            module.Name = moduleId;
            return module;
        }

        module = new ModuleInfo
        {
            Name = moduleId,
            Description = catalogModule.Name
        };
        _workingModules[moduleId] = module;
        return module;
    }

    /// <summary>
    /// 刷新点位列表
    /// </summary>
    private void RefreshPoints()
    {
        // Rows are rebuilt from the draft on every call, so unsaved edits in the old rows are
        // dropped. SelectedPoint is left as it is.
        Points.Clear();
        if (SelectedModule == null) return;

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return;

        var axes = moduleData.AxisList.Values.ToList();
        // Sequence numbers start at 1 and follow the order EnumeratePointsByName yields.
        var sequence = 1;
        foreach (var pointPair in moduleData.EnumeratePointsByName())
        {
            var pointVm = new PointItemViewModel
            {
                Sequence = sequence++,
                ModuleId = SelectedModule.Id,
                PointId = pointPair.Value.Id,
                OriginalName = pointPair.Key,
                Name = pointPair.Key,
                Category = pointPair.Value.Category,
                Description = pointPair.Value.Description,
                Mode = pointPair.Value.Mode,
                Speed = pointPair.Value.Speed,
                Acceleration = pointPair.Value.Acceleration,
                Deceleration = pointPair.Value.Deceleration,
                CoordinateCount = axes.Count
            };

            var executions = pointPair.Value.AxisExecutions;
            // Rows are sorted by order, then group, then coordinate index. The grid position that
            // comes out of this sort, plus one, later becomes the stored order for Sequential rows.
            foreach (var execution in executions.OrderBy(item => item.ExecutionOrder)
                                                   .ThenBy(item => item.ExecutionGroup)
                                                   .ThenBy(item => item.CoordinateIndex))
            {
                // The stored CoordinateIndex is ignored and found again from AxisKey. An execution
                // whose key is blank or not among the module's axes is left out of the rows, and a
                // later save rebuilds the stored list from the rows without it.
                var coordinateIndex = ResolveCoordinateIndex(execution, axes);
                if (coordinateIndex < 0 || coordinateIndex >= axes.Count)
                {
                    continue;
                }

                var axis = axes[coordinateIndex];
                pointVm.AxisExecutions.Add(new PointAxisExecutionViewModel
                {
                    CoordinateIndex = coordinateIndex,
                    AxisKey = string.IsNullOrWhiteSpace(execution.AxisKey) ? axis.AxisKey : execution.AxisKey,
                    AxisName = string.IsNullOrWhiteSpace(axis.AxisName) ? $"卡{axis.CardNo}:轴{axis.AxisNo}" : axis.AxisName,
                    ExecuteEnabled = execution.Enabled,
                    Target = execution.Target,
                    Speed = execution.Speed,
                    Acceleration = execution.Acceleration,
                    Deceleration = execution.Deceleration,
                    ExecutionOrder = execution.ExecutionOrder,
                    ExecutionGroup = execution.ExecutionGroup,
                    ExecutionMode = execution.ExecutionOrder == 0 && execution.ExecutionGroup == 0
                        ? PointCoordinateExecutionMode.Parallel
                        : PointCoordinateExecutionMode.Sequence
                });
            }

            // Tracking starts only after the row and its executions are built, so filling the grid
            // does not mark the page dirty.
            TrackDraftChanges(pointVm);
            Points.Add(pointVm);
        }
    }

    /// <summary>
    /// 跟踪点位的所有可编辑字段变更，变更时显示保存按钮。
    /// </summary>
    private void TrackDraftChanges(PointItemViewModel point)
    {
        // Any property change on a row marks the page dirty; the handlers are never detached, and
        // the rows are simply replaced on the next refresh.
        point.PropertyChanged += (_, _) => MarkDirty();
        foreach (var execution in point.AxisExecutions)
        {
            TrackDraftChanges(execution);
        }
        // Added executions are tracked as well; an add or a remove of any kind marks the page
        // dirty.
        point.AxisExecutions.CollectionChanged += (_, args) =>
        {
            if (args.NewItems is not null)
            {
                foreach (PointAxisExecutionViewModel execution in args.NewItems)
                {
                    TrackDraftChanges(execution);
                }
            }
            MarkDirty();
        };
    }

    private void TrackDraftChanges(PointAxisExecutionViewModel execution)
        => execution.PropertyChanged += (_, _) => MarkDirty();

    #endregion

    #region 模组管理

    /// <summary>
    /// Modules are not created here: the method reloads, reports where modules are managed and
    /// returns the current module id, or an empty string.
    /// </summary>
    public string AddModule()
    {
        Load();
        SetStatus(T("Point.StatusModuleManagedByEquipment", "模组请在「设备与资源」中创建或删除"));
        return SelectedModuleId ?? string.Empty;
    }

    /// <summary>
    /// Renaming is not done here either; the method reloads, sets a status message and always
    /// returns false.
    /// </summary>
    public bool RenameModule(string moduleId, string newName)
    {
        Load();
        SetStatus(T("Point.StatusModuleKeyManagedByEquipment", "moduleKey 请在「设备与资源」中修改"));
        return false;
    }

    #endregion

    #region 点位管理

    /// <summary>
    /// 添加点位（自动填充名称）
    /// </summary>
    public string AddPoint()
    {
        // The generated name is the first free name of the form 点位N, so with 点位1 and 点位2 present
        // it is 点位3.
        var pointName = GenerateDefaultPointName();
        AddPoint(pointName, PointCategory.Normal);
        return pointName;
    }

    public void AddPoint(string pointName, PointCategory category = PointCategory.Normal, string description = "")
    {
        if (!CanMutate())
            return;

        // A blank name or a missing module does nothing and sets no status.
        if (SelectedModule == null || string.IsNullOrWhiteSpace(pointName))
            return;

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return;

        // 检查重复
        if (moduleData.ContainsPointName(pointName))
        {
            SetStatus(TF("Point.StatusPointExistsFormat", "点位 '{0}' 已存在", pointName));
            return;
        }

        // The new point goes after all existing ones and gets speed 100 and acceleration and
        // deceleration of 0.001.
        var newPoint = new PointItem
        {
            Order = GetNextPointOrder(moduleData),
            Category = category,
            Description = description,
            Speed = 100,
            Acceleration = 0.001,
            Deceleration = 0.001
        };

        moduleData.AddPoint(pointName, newPoint);
        MarkDirty();
        RefreshPoints();
        // ModuleViewModel is not rebuilt, so its point count has to be updated by hand after each
        // add or remove.
        SelectedModule.PointCount = moduleData.PointList.Count;
        SetStatus(TF("Point.StatusPointAddedFormat", "已添加点位: {0}", pointName));
        _logger.Info($"[PointConfig] 添加点位: {SelectedModule.Id}.{pointName} ({category})");
    }

    /// <summary>
    /// 重命名或更新点位属性。
    /// </summary>
    public bool UpdatePoint(string pointName, string newPointName, double speed)
    {
        if (!CanMutate())
            return false;

        if (SelectedModule is null || string.IsNullOrWhiteSpace(pointName) || string.IsNullOrWhiteSpace(newPointName))
            return false;

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData is null || !moduleData.TryGetPointByName(pointName, out var point))
            return false;

        var normalizedNewPointName = newPointName.Trim();
        // The comparison is case-sensitive, so a case-only change still counts as a rename. The
        // old name is compared as passed in; only the new name is trimmed.
        var changed = !string.Equals(pointName, normalizedNewPointName, StringComparison.Ordinal);
        if (changed)
        {
            // A case-only rename just rewrites Name; any other rename goes through RenamePoint.
            // When that fails, a conflict is reported only if the new name already exists, and
            // otherwise false is returned silently.
            if (string.Equals(pointName, normalizedNewPointName, StringComparison.OrdinalIgnoreCase))
            {
                point.Name = normalizedNewPointName;
            }
            else if (!moduleData.RenamePoint(point.Id, normalizedNewPointName))
            {
                if (moduleData.ContainsPointName(normalizedNewPointName))
                {
                    SetStatus(TF("Point.StatusPointExistsFormat", "点位 '{0}' 已存在", normalizedNewPointName));
                }

                return false;
            }

            // The point is looked up again under its new name before the speed is applied to it.
            moduleData = TryGetPointModule(SelectedModule.Id);
            if (moduleData is null || !moduleData.TryGetPointByName(normalizedNewPointName, out point))
                return false;
        }

        // Speed is compared exactly, so any difference in the double counts as a change.
        changed |= point.Speed != speed;

        if (!changed)
            return true;
            
        point.Speed = speed;
        MarkDirty();
        RefreshPoints();
        SelectedModule.PointCount = moduleData.PointList.Count;
        SetStatus(TF("Point.StatusPointUpdatedFormat", "已更新点位: {0}", normalizedNewPointName));
        _logger.Info($"[PointConfig] 更新点位: {SelectedModule.Id}.{pointName} -> {normalizedNewPointName}");
        return true;
    }

    /// <summary>
    /// 复制点位到剪贴板
    /// </summary>
    public bool CopyPoint(string pointName)
    {
        // Copying changes no draft data, so it does not check CanMutate or mark the page dirty.
        if (SelectedModule == null || string.IsNullOrWhiteSpace(pointName))
            return false;

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null || !moduleData.TryGetPointByName(pointName, out var point)) 
            return false;

        _clipboardPoint = ClonePoint(point);
        SetStatus(TF("Point.StatusPointCopiedFormat", "已复制点位: {0}", pointName));
        return true;
    }
    
    /// <summary>
    /// 粘贴点位
    /// </summary>
    public string? PastePoint()
    {
        if (!CanMutate())
            return null;

        if (SelectedModule == null || _clipboardPoint == null) return null;
        
        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return null;

        // Pasted points always get a fresh generated name and go to the end of the module order.
        var newName = GenerateDefaultPointName();
        var pastedPoint = ClonePoint(_clipboardPoint);
        pastedPoint.Order = GetNextPointOrder(moduleData);
        
        moduleData.AddPoint(newName, pastedPoint);
        MarkDirty();
        RefreshPoints();
        SelectedModule.PointCount = moduleData.PointList.Count;
        SetStatus(TF("Point.StatusPointPastedFormat", "已粘贴点位: {0}", newName));
        _logger.Info($"[PointConfig] 粘贴点位: {SelectedModule.Id}.{newName}");
        return newName;
    }

    /// <summary>
    /// Moves a point one position up or down inside the selected module order.
    /// </summary>
    public bool MovePoint(string pointName, int offset)
    {
        if (!CanMutate())
            return false;

        if (SelectedModule is null || string.IsNullOrWhiteSpace(pointName) || offset == 0)
            return false;

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData is null)
            return false;

        // The source is matched first on the key each pair is enumerated under, and then on the
        // item's own Name, both without regard to case.
        var orderedPoints = moduleData.EnumeratePointsByName().ToList();
        var sourceIndex = orderedPoints.FindIndex(pair => string.Equals(pair.Key, pointName, StringComparison.OrdinalIgnoreCase));
        if (sourceIndex < 0)
        {
            sourceIndex = orderedPoints.FindIndex(pair => string.Equals(pair.Value.Name, pointName, StringComparison.OrdinalIgnoreCase));
        }

        if (sourceIndex < 0)
            return false;

        // Only the two end points swap places: offset 2 from index 1 swaps with index 3 and leaves
        // index 2 alone. A target outside the list, such as offset -1 from index 0, returns false.
        var targetIndex = sourceIndex + offset;
        if (targetIndex < 0 || targetIndex >= orderedPoints.Count)
            return false;

        var sourcePoint = orderedPoints[sourceIndex].Value;
        var targetPoint = orderedPoints[targetIndex].Value;
        // The two points exchange their Order values, so the displayed sequence swaps while every
        // other point keeps its Order.
        var sourceOrder = sourcePoint.Order;
        var targetOrder = targetPoint.Order;
        sourcePoint.Order = targetOrder;
        targetPoint.Order = sourceOrder;

        MarkDirty();
        RefreshPoints();
        SetStatus(offset < 0
            ? TF("Point.StatusPointMovedUpFormat", "已上移点位: {0}", pointName)
            : TF("Point.StatusPointMovedDownFormat", "已下移点位: {0}", pointName));
        return true;
    }
    
    /// <summary>
    /// 删除点位
    /// </summary>
    public void RemovePoint(Guid pointId)
    {
        if (!CanMutate())
            return;

        // The point is removed under its id formatted as a GUID; if it is found by id but is not
        // stored under that key, nothing is removed.
        if (SelectedModule == null || pointId == Guid.Empty) return;
        
        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return;
        
        if (moduleData.TryGetPoint(pointId, out var point))
        {
            if (!moduleData.PointList.Remove(pointId.ToString("D")))
                return;
            MarkDirty();
            RefreshPoints();
            SelectedModule.PointCount = moduleData.PointList.Count;
            SetStatus(TF("Point.StatusPointDeletedFormat", "已删除点位: {0}", point.Name));
            _logger.Info($"[PointConfig] 删除点位: {SelectedModule.Id}.{point.Name} ({pointId:D})");
        }
    }
    
    /// <summary>
    /// 设置点位分类
    /// </summary>
    public void SetPointCategory(string pointName, PointCategory category)
    {
        if (!CanMutate())
            return;

        // Unlike the other edits, the draft and the matching row are updated in place without
        // rebuilding Points. The row is matched by case-sensitive name, and setting its Category
        // also marks the page dirty through tracking.
        if (SelectedModule == null || string.IsNullOrWhiteSpace(pointName)) return;
        
        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return;
        
        if (moduleData.TryGetPointByName(pointName, out var point))
        {
            point.Category = category;
            MarkDirty();

            // 更新 UI
            var pointVm = Points.FirstOrDefault(p => p.Name == pointName);
            if (pointVm != null)
                pointVm.Category = category;

            SetStatus(TF("Point.StatusPointCategorySetFormat", "已设置 {0} 分类为 {1}", pointName, category));
        }
    }

    public bool SavePointRowEdits(PointItemViewModel pointViewModel)
    {
        if (!CanMutate())
            return false;

        // Both the edited name and the name the row was loaded with must be present.
        if (SelectedModule is null || string.IsNullOrWhiteSpace(pointViewModel.Name) || string.IsNullOrWhiteSpace(pointViewModel.OriginalName))
        {
            return false;
        }

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData is null)
        {
            return false;
        }

        var pointName = pointViewModel.OriginalName;
        // The change flag is set by the trimmed name, while the rename branch below runs on any
        // raw difference. For example, "点位1" edited to " 点位1 " only has its whitespace trimmed and
        // is not a rename.
        var changed = !string.Equals(pointViewModel.OriginalName, pointViewModel.Name.Trim(), StringComparison.Ordinal);
        if (!string.Equals(pointViewModel.OriginalName, pointViewModel.Name, StringComparison.Ordinal))
        {
            var normalizedName = pointViewModel.Name.Trim();
            // A case-only change finds the point by id and rewrites its Name. Any other change
            // goes through RenamePoint, and when that fails the row's name goes back to its loaded
            // value.
            if (string.Equals(pointViewModel.OriginalName, normalizedName, StringComparison.OrdinalIgnoreCase)
                && moduleData.TryGetPoint(pointViewModel.PointId, out var caseUpdatedPoint))
            {
                caseUpdatedPoint.Name = normalizedName;
            }
            else if (!moduleData.RenamePoint(pointViewModel.PointId, normalizedName))
            {
                pointViewModel.Name = pointViewModel.OriginalName;
                if (moduleData.ContainsPointName(normalizedName))
                {
                    SetStatus(TF("Point.StatusPointExistsFormat", "点位 '{0}' 已存在", normalizedName));
                }

                return false;
            }

            pointViewModel.Name = normalizedName;
            pointName = pointViewModel.Name;
            moduleData = TryGetPointModule(SelectedModule.Id);
            if (moduleData is null)
            {
                return false;
            }
        }

        // From here the point is found by its name after any rename.
        if (!moduleData.TryGetPointByName(pointName, out var point))
        {
            return false;
        }

        // Fields are compared exactly, and the axis executions are compared in the normalized form
        // that ApplyPointPropertyEdits writes.
        changed |= !string.Equals(point.Description, pointViewModel.Description, StringComparison.Ordinal)
                || point.Category != pointViewModel.Category
                || point.Speed != pointViewModel.Speed
                || point.Acceleration != pointViewModel.Acceleration
                || point.Deceleration != pointViewModel.Deceleration
                || !PointAxisExecutionsEqual(pointViewModel, point);

        if (!changed)
        {
            return true;
        }

        point.Description = pointViewModel.Description;
        point.Category = pointViewModel.Category;
        point.Speed = pointViewModel.Speed;
        point.Acceleration = pointViewModel.Acceleration;
        point.Deceleration = pointViewModel.Deceleration;
        // Executions are rebuilt from the rows. The point's Mode is not copied from the row.
        ApplyPointPropertyEdits(pointViewModel, point);
        MarkDirty();
        // The current name becomes the saved name, and the store is told, because the name may
        // have changed.
        pointViewModel.OriginalName = pointViewModel.Name;
        _selectionStore?.Select(SelectedModule.Id, pointViewModel.PointId, pointViewModel.Name);
        SetStatus(TF("Point.StatusPointUpdatedFormat", "已更新点位: {0}", pointViewModel.Name));
        return true;
    }

    public void RefreshSelectedModulePoints()
    {
        // Rebuilds the rows from the draft, so edits not yet saved into it are lost.
        RefreshPoints();
    }

    /// <summary>
    /// Adds an axis execution configuration to the selected point.
    /// </summary>
    public bool AddSelectedAxisToSelectedPoint(AxisCfgViewModel axis)
    {
        if (!CanMutate())
            return false;

        if (SelectedModule is null || SelectedPoint is null || axis is null)
        {
            return false;
        }

        // An axis can appear only once per point; keys are compared with case-sensitive equality.
        if (SelectedPoint.AxisExecutions.Any(item => item.AxisKey == axis.AxisKey))
        {
            SetStatus(TF("Point.StatusAxisExistsFormat", "轴 '{0}' 已存在", axis.DisplayName));
            return false;
        }

        // The coordinate index is the axis's position in the module's axis list, the same position
        // RefreshPoints uses.
        var coordinateIndex = SelectedModule.Axes.IndexOf(axis);
        if (coordinateIndex < 0)
        {
            return false;
        }

        // The add raises CollectionChanged, which marks the page dirty and tracks the new row; the
        // new execution defaults to Parallel with order and group 0.
        SelectedPoint.AxisExecutions.Add(new PointAxisExecutionViewModel
        {
            CoordinateIndex = coordinateIndex,
            AxisKey = axis.AxisKey,
            AxisName = axis.DisplayName,
            ExecuteEnabled = true,
            Target = 0,
            Speed = 10,
            Acceleration = 0.001,
            Deceleration = 0.001,
            ExecutionOrder = 0,
            ExecutionGroup = 0,
            ExecutionMode = PointCoordinateExecutionMode.Parallel
        });
        // The row list is then written into the draft at once, so the draft and the grid stay the
        // same.
        return SaveSelectedPointProperties();
    }

    /// <summary>
    /// Removes a coordinate node from the selected point.
    /// </summary>
    public bool RemoveCoordinateFromSelectedPoint(PointAxisExecutionViewModel execution)
    {
        if (!CanMutate())
            return false;

        if (SelectedPoint is null || execution is null)
        {
            return false;
        }

        // An execution that is not in the selected point's list returns false without saving.
        if (!SelectedPoint.AxisExecutions.Remove(execution))
        {
            return false;
        }

        return SaveSelectedPointProperties();
    }

    /// <summary>
    /// Persists the current local editing values of the selected point.
    /// </summary>
    public bool SaveSelectedPointProperties()
    {
        if (!CanMutate())
            return false;

        if (SelectedModule is null || SelectedPoint is null)
        {
            return false;
        }

        var moduleData = TryGetPointModule(SelectedModule.Id);
        // The point is found by its loaded name, so an unsaved rename is not applied, and only
        // axis executions are written here; Speed, Description and the other row fields are left
        // to SavePointRowEdits.
        if (moduleData is null || !moduleData.TryGetPointByName(SelectedPoint.OriginalName, out var point))
        {
            return false;
        }

        // When the rows already match the stored form, the method reports success without marking
        // the page dirty.
        if (PointAxisExecutionsEqual(SelectedPoint, point))
        {
            return true;
        }

        ApplyPointPropertyEdits(SelectedPoint, point);
        MarkDirty();
        SetStatus(TF("Point.StatusPointPropertiesUpdatedFormat", "已更新点位属性: {0}", SelectedPoint.Name));
        return true;
    }

    /// <summary>
    /// 将 ViewModel 中的轴执行配置写回序列化层。
    /// </summary>
    private static void ApplyPointPropertyEdits(PointItemViewModel source, PointItem target)
    {
        // ExecutionOrder is rebuilt from list position, not kept from the edit: Parallel rows get
        // 0 and Sequential rows their index plus one, since order 0 reads back as Parallel, and
        // ExecutionGroup is always reset to 0. For example, rows [Sequential, Parallel, Sequential]
        // are written with orders 1, 0, 3.
        // PointAxisExecutionsEqual expects exactly this shape, so the two methods must change
        // together.
        target.AxisExecutions = source.AxisExecutions
            .Select((item, index) => new PointAxisExecutionItem
            {
                CoordinateIndex = item.CoordinateIndex,
                AxisKey = item.AxisKey,
                Enabled = item.ExecuteEnabled,
                Target = item.Target,
                Speed = item.Speed,
                Acceleration = item.Acceleration,
                Deceleration = item.Deceleration,
                ExecutionOrder = item.ExecutionMode == PointCoordinateExecutionMode.Parallel ? 0 : index + 1,
                ExecutionGroup = 0
            })
            .ToList();
    }

    /// <summary>
    /// 判断界面轴执行配置是否与点位数据一致。
    /// </summary>
    private static bool PointAxisExecutionsEqual(PointItemViewModel source, PointItem target)
    {
        // Lists are compared position by position, so reordering the rows counts as a change.
        if (source.AxisExecutions.Count != target.AxisExecutions.Count)
        {
            return false;
        }

        for (var i = 0; i < source.AxisExecutions.Count; i++)
        {
            var left = source.AxisExecutions[i];
            var right = target.AxisExecutions[i];
            // Stored data with orders from elsewhere reads as changed. For example, a Sequential
            // second row stored with order 5 is expected to have order 2, so the first save
            // rewrites it.
            var expectedOrder = left.ExecutionMode == PointCoordinateExecutionMode.Parallel ? 0 : i + 1;
            if (left.CoordinateIndex != right.CoordinateIndex
                || !string.Equals(left.AxisKey, right.AxisKey, StringComparison.Ordinal)
                || left.ExecuteEnabled != right.Enabled
                || left.Target != right.Target
                || left.Speed != right.Speed
                || left.Acceleration != right.Acceleration
                || left.Deceleration != right.Deceleration
                || right.ExecutionOrder != expectedOrder
                || right.ExecutionGroup != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 根据解析到的轴名称同步选中模组的坐标轴显示名称。
    /// </summary>
    public void SyncSelectedModuleAxisNames(Func<int, int, string?> resolveAxisName)
    {
        if (!CanMutate())
            return;

        if (SelectedModule is null)
        {
            return;
        }

        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData is null)
        {
            return;
        }

        var changed = false;
        // The resolver gets card and axis numbers; a blank or null name leaves that axis
        // unchanged.
        foreach (var axis in SelectedModule.Axes)
        {
            var resolvedName = resolveAxisName(axis.CardNo, axis.AxisNo)?.Trim();
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                continue;
            }

            if (!string.Equals(axis.AxisName, resolvedName, StringComparison.Ordinal))
            {
                axis.AxisName = resolvedName;
                changed = true;
            }

            // The draft axis is found by AxisKey in a case-insensitive dictionary, so both the
            // shown name and the stored name are updated. Point rows keep the axis names they were
            // built with until Points is rebuilt.
            if (moduleData.AxisList.TryGetValue(axis.AxisKey, out var cardAxis)
                && !string.Equals(cardAxis.AxisName, resolvedName, StringComparison.Ordinal))
            {
                cardAxis.AxisName = resolvedName;
                changed = true;
            }
        }

        if (changed)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// 生成默认点位名称
    /// </summary>
    private string GenerateDefaultPointName()
    {
        // With no module or draft, the first name is returned without checking for duplicates.
        if (SelectedModule == null) return "点位1";
        
        var moduleData = TryGetPointModule(SelectedModule.Id);
        if (moduleData == null) return "点位1";
        
        var counter = 1;
        string name;
        // Counts up from 1 until ContainsPointName rejects the name: with 点位1 and 点位3 present, the
        // result is 点位2.
        do
        {
            name = $"点位{counter}";
            counter++;
        } while (moduleData.ContainsPointName(name));
        
        return name;
    }

    /// <summary>
    /// A deep copy, so draft edits never touch the service's own objects before commit. New
    /// dictionaries compare keys without regard to case, whatever comparer the source used.
    /// </summary>
    private static ModuleInfo CloneModuleForDraft(ModuleInfo source)
    {
        return new ModuleInfo
        {
            Name = source.Name,
            Description = source.Description,
            AxisList = source.AxisList.ToDictionary(
                pair => pair.Key,
                pair => new AxisCfg
                {
                    AxisKey = pair.Value.AxisKey,
                    CardNo = pair.Value.CardNo,
                    AxisNo = pair.Value.AxisNo,
                    AxisName = pair.Value.AxisName,
                    Unit = pair.Value.Unit,
                    PulseEquivalent = pair.Value.PulseEquivalent,
                    SoftLimitPositive = pair.Value.SoftLimitPositive,
                    SoftLimitNegative = pair.Value.SoftLimitNegative
                },
                StringComparer.OrdinalIgnoreCase),
            PointList = source.PointList.ToDictionary(
                pair => pair.Key,
                pair => ClonePointForDraft(pair.Value),
                StringComparer.OrdinalIgnoreCase),
            InputList = source.InputList.Select(CloneIoForDraft).ToList(),
            OutputList = source.OutputList.Select(CloneIoForDraft).ToList()
        };
    }

    /// <summary>
    /// Keeps Id, Name and Order, so the draft point is still the same point as the stored one.
    /// </summary>
    private static PointItem ClonePointForDraft(PointItem source)
    {
        return new PointItem
        {
            Id = source.Id,
            Name = source.Name,
            Order = source.Order,
            Category = source.Category,
            Description = source.Description,
            Mode = source.Mode,
            Speed = source.Speed,
            Acceleration = source.Acceleration,
            Deceleration = source.Deceleration,
            AxisExecutions = source.AxisExecutions.Select(CloneAxisExecution).ToList()
        };
    }

    private static IoItem CloneIoForDraft(IoItem source)
    {
        return new IoItem
        {
            Code = source.Code,
            CardId = source.CardId,
            Point = source.Point,
            Name = source.Name,
            Note = source.Note
        };
    }

    /// <summary>
    /// 克隆点位数据（用于剪贴板）
    /// </summary>
    private static PointItem ClonePoint(PointItem source)
    {
        return new PointItem
        {
            Category = source.Category,
            Description = source.Description,
            Mode = source.Mode,
            Speed = source.Speed,
            Acceleration = source.Acceleration,
            Deceleration = source.Deceleration,
            AxisExecutions = source.AxisExecutions.Select(CloneAxisExecution).ToList()
        };
    }

    private static int GetNextPointOrder(ModuleInfo module)
    {
        // Returns one more than the largest order: orders 0, 3, 7 give 8, and an empty module
        // gives 0.
        return module.PointList.Count == 0 ? 0 : module.PointList.Values.Max(point => point.Order) + 1;
    }

    private static PointAxisExecutionItem CloneAxisExecution(PointAxisExecutionItem source)
    {
        return new PointAxisExecutionItem
        {
            AxisKey = source.AxisKey,
            CoordinateIndex = source.CoordinateIndex,
            Enabled = source.Enabled,
            Target = source.Target,
            Speed = source.Speed,
            Acceleration = source.Acceleration,
            Deceleration = source.Deceleration,
            ExecutionOrder = source.ExecutionOrder,
            ExecutionGroup = source.ExecutionGroup
        };
    }

    private static int ResolveCoordinateIndex(PointAxisExecutionItem execution, IReadOnlyList<AxisCfg> axes)
    {
        if (string.IsNullOrWhiteSpace(execution.AxisKey))
        {
            return -1;
        }

        // Matches keys with case-sensitive equality and returns -1 when no axis has the key.
        return axes.ToList().FindIndex(axis => axis.AxisKey == execution.AxisKey);
    }

    /// <summary>
    /// ModuleKey holds the device module path, or the raw service key when the device tree gives no
    /// modules.
    /// </summary>
    private sealed record PointModuleOption(Guid ModuleId, string ModuleKey, string Name);

    #endregion
}
