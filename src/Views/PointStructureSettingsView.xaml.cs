/*
 * Edits the point structure of one equipment module: a combo box picks the module, a tree shows
 * its axes, inputs, outputs and points with their axis bindings, and a detail area edits the
 * selected point and its coordinate grid. Each command calls into PointCfgViewModel and then
 * brings the view back in step through a fixed set of helpers: the Select* methods fix the point,
 * grid row and source axis, RebuildTree replaces the whole tree, and UpdateHeaderState,
 * UpdateDetailState and UpdateStatus refresh the text. The view model's SelectedModule and
 * SelectedPoint are the shared state that every step reads. Selection changes from
 * PointSelectionStore and language changes from the event aggregator are posted to the dispatcher
 * before they touch the view. Subscriptions and the unsaved-changes registration are taken on
 * Loaded and released on Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Prism.Dialogs;
using Prism.Events;
using Plugin.Platform.Point.ViewModels;
using Plugin.Platform.Point.Services;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using Syncfusion.UI.Xaml.Grid;

namespace Plugin.Platform.Point.Views;

public partial class PointStructureSettingsView : ThemedUserControl
{
    /// <summary>
    /// Source of modules, points and status text; after every operation the view reads its state
    /// back from here instead of keeping its own copies.
    /// </summary>
    private readonly PointCfgViewModel    _vm;
    /// <summary>
    /// All four services are optional. Without a dialog service, messages are skipped and
    /// confirmations count as declined.
    /// </summary>
    private readonly IDialogService?       _dialogService;
    private readonly IInputDialogService?  _inputDialogService;
    private readonly IEventAggregator?     _eventAggregator;
    private readonly IUnsavedChangesTracker? _unsavedChangesTracker;
    /// <summary>
    /// Holds the language subscription so OnUnloaded can dispose it; null means it is not
    /// subscribed.
    /// </summary>
    private IDisposable?                   _languageSubscription;
    private readonly PointSelectionStore?  _selectionStore;
    /// <summary>
    /// Holds the tracker registration so OnUnloaded can dispose it; null means it is not
    /// registered, which lets OnLoaded use ??=.
    /// </summary>
    private IDisposable?                   _unsavedChangesRegistration;
    /// <summary>
    /// Bound once as the tree's ItemsSource. RebuildTree clears and refills it, so it holds at most
    /// one root: the selected module.
    /// </summary>
    private readonly ObservableCollection<TreeNodeViewModel> _treeRoots = new();
    /// <summary>
    /// Set while ModuleCombo_SelectionChanged runs, so a selection change raised during that work
    /// returns at once.
    /// </summary>
    private bool _isLoadingModule;

    /// <summary>
    /// The commands live on the view, not on the DataContext. XAML has to reach them through the
    /// control itself.
    /// </summary>
    public ICommand RefreshCommand { get; }
    public ICommand SetPointPropertiesCommand { get; }
    public ICommand AddPointCommand { get; }
    public ICommand CopyPointCommand { get; }
    public ICommand PastePointCommand { get; }
    public ICommand DeletePointCommand { get; }
    public ICommand MovePointUpCommand { get; }
    public ICommand MovePointDownCommand { get; }
    public ICommand AddAxisToPointCommand { get; }
    public ICommand RemoveAxisFromPointCommand { get; }
    public ICommand PointAxisEnabledCommand { get; }
    public ICommand ExecutionModeCommand { get; }

    public PointStructureSettingsView(
        PointCfgViewModel viewModel,
        IDialogService? dialogService = null,
        IInputDialogService? inputDialogService = null,
        IEventAggregator? eventAggregator = null,
        PointSelectionStore? selectionStore = null,
        IUnsavedChangesTracker? unsavedChangesTracker = null)
    {
        // The commands are assigned before InitializeComponent, so they are already set when
        // bindings built by the XAML first read them. These properties raise no change
        // notification.
        RefreshCommand             = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(RefreshAsync);
        SetPointPropertiesCommand  = new RelayCommand(SaveSelectedPointBasicProperties);
        AddPointCommand            = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(AddPointAsync);
        CopyPointCommand           = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(CopyPointAsync);
        PastePointCommand          = new RelayCommand(PastePoint);
        DeletePointCommand         = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(DeletePointAsync);
        // Up and down share one method and differ only in the offset: -1 or +1.
        MovePointUpCommand         = new RelayCommand(() => MoveSelectedPoint(-1));
        MovePointDownCommand       = new RelayCommand(() => MoveSelectedPoint(1));
        AddAxisToPointCommand      = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(AddAxisToPointAsync);
        RemoveAxisFromPointCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(RemoveAxisFromPointAsync);
        // The checkbox column's command saves later through the dispatcher, not right away.
        PointAxisEnabledCommand    = new RelayCommand(SaveSelectedPointPropertiesDeferred);
        ExecutionModeCommand       = new RelayCommand(ApplyExecutionMode);

        InitializeComponent();

        _vm = viewModel;
        _dialogService = dialogService;
        _inputDialogService = inputDialogService;
        _selectionStore = selectionStore;
        _eventAggregator = eventAggregator;
        _unsavedChangesTracker = unsavedChangesTracker;
        DataContext = _vm;
        // The top bar's 保存 runs the view model's SaveCommand; its result reaches the status line
        // through StatusText, and a save that clears IsDirty rebuilds the tree with the saved names.
        _vm.PropertyChanged += (_, e) =>
        {
            // The tree is rebuilt only when IsDirty turns false. An edit that sets IsDirty to true
            // leaves the tree alone.
            if (e.PropertyName == nameof(PointCfgViewModel.StatusText))
                UpdateStatus(_vm.StatusText);
            else if (e.PropertyName == nameof(PointCfgViewModel.IsDirty) && !_vm.IsDirty)
                RebuildTree();
        };
        treeView.ItemsSource = _treeRoots;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        if (_selectionStore is not null)
            _selectionStore.SelectionChanged += OnPointSelectionChanged;
    }

    // ── 初始化 ────────────────────────────────────────────────────────────────

    private static string T(string key, string fallback) =>
        Loc.T(key, fallback);

    /// <summary>
    /// Formats the localized template with the current culture. For example,
    /// TF("Point.ConfirmDeletePointFormat", "确定删除点位 '{0}'？", "P1") yields the fallback text with P1
    /// in place of {0} when the key has no translation.
    /// </summary>
    private static string TF(string key, string fallback, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key, fallback), args);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each load, the first one and one after an unload (a tab switch in the host, say), takes
        // up what OnUnloaded releases. The selection handler is removed first, so the subscription
        // made in the constructor is not doubled.
        if (_selectionStore is not null)
        {
            _selectionStore.SelectionChanged -= OnPointSelectionChanged;
            _selectionStore.SelectionChanged += OnPointSelectionChanged;
        }

        // ??= keeps repeated Loaded events without an Unloaded between them from registering
        // twice. The scope name is a lambda, so it is localized each time the tracker asks for it.
        _unsavedChangesRegistration ??= _unsavedChangesTracker?.Register(
            () => _vm.IsDirty,
            () => T("Point.UnsavedScopeName", "点位结构定义"));

        // The handler passes a null sender. OnLanguageChanged posts its work to the dispatcher, so
        // the event can be published from any thread.
        _languageSubscription ??= _eventAggregator?
            .GetEvent<PubSubEvent<Language>>()
            .Subscribe(language => OnLanguageChanged(null, language));
        // Each load reruns _vm.Load, so the data is reloaded every time the view returns, not only
        // the first time.
        LoadStructure();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_selectionStore is not null)
            _selectionStore.SelectionChanged -= OnPointSelectionChanged;

        // Dropping the registration and the language subscription on unload stops the tracker
        // from asking this view about unsaved changes, and language changes from rebuilding its
        // tree, once it is gone; the next load takes both up again.
        _unsavedChangesRegistration?.Dispose();
        _unsavedChangesRegistration = null;
        _languageSubscription?.Dispose();
        _languageSubscription = null;
    }

    private void OnLanguageChanged(object? sender, Language language)
    {
        // The view model's text is refreshed first, so the rebuilt tree and the header pick up the
        // new language.
        Dispatcher.BeginInvoke(() =>
        {
            _vm.RefreshLocalizedText();
            RebuildTree();
            UpdateHeaderState();
            UpdateDetailState();
        });
    }

    private void LoadStructure()
    {
        // Reloads the view model's data and then points the combo at its module list again.
        _vm.Load();
        cmbModule.ItemsSource = _vm.Modules;
        // Changing the combo's selection raises ModuleCombo_SelectionChanged, which rebuilds the
        // tree. With no modules no such event comes, so the else branch clears the tree and resets
        // the header and detail itself.
        if (_vm.SelectedModule is not null)
            cmbModule.SelectedItem = _vm.SelectedModule;
        else if (_vm.Modules.Count > 0)
            cmbModule.SelectedIndex = 0;
        else
        {
            RebuildTree();
            UpdateHeaderState();
            UpdateDetailState();
        }
        SelectFirstPointIfNeeded();
    }

    // ── 模组下拉 ──────────────────────────────────────────────────────────────

    private void ModuleCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns early on re-entry while this handler is already running.
        if (_isLoadingModule)
            return;
        // A null or non-module SelectedItem, as when the item list is replaced, is ignored.
        if (cmbModule.SelectedItem is not ModuleViewModel m)
            return;

        _isLoadingModule = true;
        try
        {
            // The module is set first, so the view model's point list belongs to it before a point
            // is picked and the tree is rebuilt.
            _vm.SelectedModule = m;
            SelectFirstPointIfNeeded();
            RebuildTree();
            UpdateHeaderState();
            UpdateDetailState();
        }
        finally
        {
            _isLoadingModule = false;
        }
    }

    // ── 顶部按钮 ──────────────────────────────────────────────────────────────

    private async Task RefreshAsync()
    {
        // With unsaved changes, refreshing needs an OK. Without a dialog service ConfirmAsync
        // returns false, so such a refresh always stops here.
        if (_vm.IsDirty &&
            !await ConfirmAsync(
                T("Point.ConfirmDiscardChanges", "当前有未保存修改，刷新将放弃这些修改。确定继续吗？"),
                T("Point.UnsavedChangesTitle", "未保存的修改")))
        {
            return;
        }

        // The module id is taken before DiscardChanges so the same module can be found again by id
        // in the reloaded list.
        var selectedModuleId = _vm.SelectedModule?.Id;
        _vm.DiscardChanges();
        cmbModule.ItemsSource = _vm.Modules;
        if (!string.IsNullOrWhiteSpace(selectedModuleId))
            SelectModule(selectedModuleId);
        SelectFirstPointIfNeeded();
        RebuildTree();
        UpdateHeaderState();
        UpdateDetailState();
        // A fixed message replaces whatever status DiscardChanges left.
        UpdateStatus(T("Point.StatusTreeRefreshed", "已刷新模组树"));
    }

    // ── 上部详情按钮 ──────────────────────────────────────────────────────────

    private void SaveSelectedPointBasicProperties()
    {
        // With no selected point there is nothing to save.
        if (_vm.SelectedPoint is not { } point)
            return;

        // SelectPoint below looks the point up by this name, ignoring case. If no point matches,
        // it does nothing and the current selection stays.
        var previousName = point.Name;
        // The point is reselected and the tree rebuilt only when the save reports success. The
        // header and status are refreshed either way.
        if (_vm.SavePointRowEdits(point))
        {
            SelectPoint(previousName);
            RebuildTree();
        }

        UpdateHeaderState();
        UpdateStatus(_vm.StatusText);
    }

    private async Task AddPointAsync()
    {
        if (_vm.SelectedModule is null)
        {
            await ShowMessageAsync(T("Point.SelectModuleFirst", "请先选择一个模组"), T("Point.InfoTitle", "提示"));
            return;
        }

        // Offered as the default. Without an input service, or when the dialog returns null, this
        // name is used as it is.
        var defaultName = GenerateDefaultPointName();
        var pointName = _inputDialogService?.ShowInput(T("Point.NewPointNamePrompt", "请输入点位名称"), T("Point.AddPointTitle", "新增点位"), defaultName)
            ?? defaultName;
        // The name is trimmed. An empty or whitespace-only result aborts without adding anything.
        pointName = pointName.Trim();
        if (string.IsNullOrWhiteSpace(pointName))
            return;

        // New points are always added as PointCategory.Defined with an empty string for the last
        // argument.
        _vm.AddPoint(pointName, PointCategory.Defined, string.Empty);
        // The point is selected before the rebuild, because BuildPointGroup expands the node whose
        // name matches the selected point.
        SelectPoint(pointName);
        RebuildTree();
        UpdateHeaderState();
        UpdateStatus(_vm.StatusText);
    }

    private async Task CopyPointAsync()
    {
        if (_vm.SelectedPoint is not { } point)
        {
            await ShowMessageAsync(T("Point.SelectPointFirst", "请先选择一个点位"), T("Point.InfoTitle", "提示"));
            return;
        }

        // Copying changes neither the tree nor the selection, so only the status is refreshed.
        _vm.CopyPoint(point.Name);
        UpdateStatus(_vm.StatusText);
    }

    private void PastePoint()
    {
        // Returns the pasted point's name. Null or blank means nothing was pasted, and the view is
        // left unchanged.
        var pasted = _vm.PastePoint();
        if (string.IsNullOrWhiteSpace(pasted))
            return;

        SelectPoint(pasted);
        RebuildTree();
        UpdateHeaderState();
        UpdateStatus(_vm.StatusText);
    }

    private async Task DeletePointAsync()
    {
        if (_vm.SelectedPoint is not { } point)
        {
            await ShowMessageAsync(T("Point.SelectPointFirst", "请先选择一个点位"), T("Point.InfoTitle", "提示"));
            return;
        }

        // Without a dialog service the confirmation counts as declined, so no point is deleted.
        if (!await ConfirmAsync(TF("Point.ConfirmDeletePointFormat", "确定删除点位 '{0}'？", point.Name),
            T("Point.ConfirmDeleteTitle", "确认删除")))
            return;

        // The point is removed by PointId. SelectFirstPointIfNeeded then picks the first remaining
        // point, or clears the selection when none is left.
        _vm.RemovePoint(point.PointId);
        SelectFirstPointIfNeeded();
        RebuildTree();
        UpdateHeaderState();
        UpdateStatus(_vm.StatusText);
    }

    private void MoveSelectedPoint(int offset)
    {
        if (_vm.SelectedPoint is not { } point)
            return;

        var pointName = point.Name;
        // The view is refreshed only when MovePoint reports a move. The same name is then
        // reselected at its new position.
        if (_vm.MovePoint(pointName, offset))
        {
            SelectPoint(pointName);
            RebuildTree();
            UpdateStatus(_vm.StatusText);
        }
    }

    // ── 下部坐标绑定 ──────────────────────────────────────────────────────────

    private async Task AddAxisToPointAsync()
    {
        // The axis to bind comes from the source combo, which SelectFirstAvailableAxisSource fills
        // with the next unbound axis.
        if (cmbAxisSource.SelectedItem is not AxisCfgViewModel axis)
        {
            await ShowMessageAsync(T("Point.SelectCoordinateToAdd", "请先选择要添加的坐标"), T("Point.InfoTitle", "提示"));
            return;
        }

        // When the add is refused, the view model's status text is shown as the message. The
        // refresh below still runs.
        if (!_vm.AddSelectedAxisToSelectedPoint(axis))
            await ShowMessageAsync(_vm.StatusText, T("Point.InfoTitle", "提示"));

        // Keeps the grid selection on a row of this point and moves the source combo to the next
        // axis that is still unbound.
        SelectFirstAxisExecutionIfNeeded();
        SelectFirstAvailableAxisSource();
        RebuildTree();
        UpdateExecutionModeButtons();
        UpdateStatus(_vm.StatusText);
    }

    private async Task RemoveAxisFromPointAsync()
    {
        if (dgPointAxisExecutions.SelectedItem is not PointAxisExecutionViewModel execution)
        {
            await ShowMessageAsync(T("Point.SelectPointCoordinateToDelete", "请先选择要删除的点位坐标"), T("Point.InfoTitle", "提示"));
            return;
        }

        // The binding removed is the grid's selected row. A tree PointAxis node sets that row when
        // it is selected.
        _vm.RemoveCoordinateFromSelectedPoint(execution);
        SelectFirstAxisExecutionIfNeeded();
        SelectFirstAvailableAxisSource();
        RebuildTree();
        UpdateExecutionModeButtons();
        UpdateStatus(_vm.StatusText);
    }

    private void PointAxisGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        // Any change of grid row picks the source axis again for the current point.
        SelectFirstAvailableAxisSource();
    }

    private void PointAxisGrid_CellEditEnding(object sender, CurrentCellEndEditEventArgs e)
    {
        // Posted to the dispatcher, so the save runs after the grid has finished handling the end
        // of the edit, with the edited value in place.
        Dispatcher.BeginInvoke(SaveSelectedPointProperties);
    }

    private void SaveSelectedPointPropertiesDeferred()
    {
        // Deferred in the same way, so the checkbox's new value is in place before the save reads
        // it.
        Dispatcher.BeginInvoke(SaveSelectedPointProperties);
    }

    private void ApplyExecutionMode()
    {
        if (_vm.SelectedPoint is null)
            return;

        // The radio buttons choose one mode, which is written to every axis execution of the
        // point. All bindings of a point share a mode after this.
        var mode = rbSequence.IsChecked == true
            ? PointCoordinateExecutionMode.Sequence
            : PointCoordinateExecutionMode.Parallel;
        foreach (var execution in _vm.SelectedPoint.AxisExecutions)
            execution.ExecutionMode = mode;
        SaveSelectedPointProperties();
    }

    private void SaveSelectedPointProperties()
    {
        // Saves, then rebuilds the tree so the per-axis mode hints and axis counts match the saved
        // data.
        _vm.SaveSelectedPointProperties();
        RebuildTree();
        UpdateExecutionModeButtons();
        UpdateStatus(_vm.StatusText);
    }

    // ── 左侧树事件 ────────────────────────────────────────────────────────────

    private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-clicking selects the tree item under the pointer first, so ContextMenuOpening
        // builds the menu for that node.
        var treeViewItem = FindVisualParent<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (treeViewItem is null)
            return;

        treeViewItem.Focus();
        treeViewItem.IsSelected = true;
    }

    private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var node = treeView.SelectedItem as TreeNodeViewModel;
        // The menu is created on first use and its items are rebuilt on every opening.
        var menu = treeView.ContextMenu ?? (treeView.ContextMenu = new ContextMenu());
        menu.Items.Clear();
        // On empty tree space, Add and Paste are offered only when a module is selected.
        if (node is null)
        {
            if (_vm.SelectedModule is not null)
            {
                AddMenuItem(menu, T("Point.BtnAdd", "新增"), async (_, _) => await AddPointAsync());
                AddMenuItem(menu, T("Point.BtnPaste", "粘贴"), (_, _) => PastePoint());
            }
        }
        else
        {
            BuildTreeContextMenu(menu, node);
        }

        // Marking the event handled stops an empty menu from opening. Axis, axis group and IO
        // nodes get no items.
        if (menu.Items.Count == 0)
            e.Handled = true;
    }

    private void BuildTreeContextMenu(ContextMenu menu, TreeNodeViewModel node)
    {
        switch (node.Kind)
        {
            case TreeNodeKind.Module:
            case TreeNodeKind.PointGroup:
                AddMenuItem(menu, T("Point.BtnAdd", "新增"), async (_, _) => await AddPointAsync());
                AddMenuItem(menu, T("Point.BtnPaste", "粘贴"), (_, _) => PastePoint());
                break;
            case TreeNodeKind.Point:
                AddMenuItem(menu, T("Point.BtnCopy", "复制"), async (_, _) => await CopyPointAsync());
                AddMenuItem(menu, T("Point.BtnPaste", "粘贴"), (_, _) => PastePoint());
                menu.Items.Add(new Separator());
                AddMenuItem(menu, T("Point.BtnMoveUp", "上移"), (_, _) => MoveSelectedPoint(-1));
                AddMenuItem(menu, T("Point.BtnMoveDown", "下移"), (_, _) => MoveSelectedPoint(1));
                menu.Items.Add(new Separator());
                AddMenuItem(menu, T("Point.BtnDelete", "删除"), async (_, _) => await DeletePointAsync());
                break;
            // Deleting a PointAxis node goes through the grid selection, which
            // TreeView_SelectedItemChanged has already set to this node's execution.
            case TreeNodeKind.PointAxis:
                AddMenuItem(menu, T("Point.BtnDelete", "删除"), async (_, _) => await RemoveAxisFromPointAsync());
                break;
        }
    }

    private static void AddMenuItem(ContextMenu menu, string header, RoutedEventHandler onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        menu.Items.Add(item);
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not TreeNodeViewModel node)
            return;

        // The module is selected before the point, so the point lookups below search the module
        // the node belongs to.
        if (!string.IsNullOrWhiteSpace(node.ModuleId))
            SelectModule(node.ModuleId);

        // PointId is tried first. The name is used only for Point nodes that have no id.
        if (node.PointId != Guid.Empty)
            SelectPoint(node.PointId);
        else if (node.Kind == TreeNodeKind.Point && !string.IsNullOrWhiteSpace(node.PointName))
            SelectPoint(node.PointName);

        if (node.Kind == TreeNodeKind.PointAxis && node.Execution is { } execution)
        {
            dgPointAxisExecutions.SelectedItem = execution;
            dgPointAxisExecutions.ScrollIntoView(execution);
        }
    }

    /// <summary>点位选中项已同步（来自点位树或坐标选择完成）。在窗口内做挂载补偿：若 ModuleId 与当前右边栏不一致则切换模组，再选中点位。</summary>
    private void OnPointSelectionChanged()
    {
        // 先在调用线程取三个不变量，避免后续 lambda 闭包复读 _selectionStore
        var store = _selectionStore;
        if (store is null)
            return;
        var moduleId = store.ModuleId;
        var pointId  = store.PointId;

        // Posting to the dispatcher lets the store finish raising its event before the view
        // switches module and point. The values captured above are used, not ones re-read later.
        Dispatcher.BeginInvoke(() =>
        {
            if (!string.IsNullOrWhiteSpace(moduleId))
                SelectModule(moduleId);

            // 右边栏模块若已是 selection.ModuleId，ModuleSelectionChanged 不会触发；
            // 无论是否切了模块，都必须让右边栏的 SelectedPoint 也跟上，保证两边数据无分叉。
            _vm.RebindSelectedPointFromStore();

            // 兜底：右边栏若在同步点位树时未能找到对应点位，仍按 PointId 强选一次。
            if (pointId is { } explicitPointId && explicitPointId != Guid.Empty)
                SelectPoint(explicitPointId);
        });
    }

    // ── 树右侧查找 ───────────────────────────────────────────────────────────

    private void SelectModule(string moduleId)
    {
        if (string.IsNullOrWhiteSpace(moduleId))
            return;
        // Ids are matched ignoring case. An unknown id is ignored.
        var module = _vm.Modules.FirstOrDefault(item => string.Equals(item.Id, moduleId, StringComparison.OrdinalIgnoreCase));
        if (module is null)
            return;
        // If both the combo and the view model already show this module, nothing is done.
        if (cmbModule.SelectedItem == module && _vm.SelectedModule == module)
            return;
        // Setting the combo raises ModuleCombo_SelectionChanged, which does the update. When the
        // combo already shows the module but the view model does not, no event fires, so the else
        // branch applies the change itself.
        if (cmbModule.SelectedItem != module)
            cmbModule.SelectedItem = module;
        else
        {
            _vm.SelectedModule = module;
            RebuildTree();
            UpdateHeaderState();
            UpdateDetailState();
        }
    }

    private void SelectPoint(string pointName)
    {
        if (string.IsNullOrWhiteSpace(pointName))
            return;
        // Picks the first point whose name matches, ignoring case.
        var point = _vm.Points.FirstOrDefault(item => string.Equals(item.Name, pointName, StringComparison.OrdinalIgnoreCase));
        if (point is null)
            return;

        _vm.SelectedPoint = point;
        SelectFirstAxisExecutionIfNeeded();
        SelectFirstAvailableAxisSource();
        UpdateExecutionModeButtons();
        UpdateDetailState();
    }

    /// <summary>推优：按 PointId 强定位右边栏选中项。名称修改后这是唯一安全的定位方式。</summary>
    private void SelectPoint(Guid pointId)
    {
        // The id lookup still finds the point after a rename, unlike the name lookup.
        var point = _vm.Points.FirstOrDefault(item => item.PointId == pointId);
        if (point is null) return;

        _vm.SelectedPoint = point;
        SelectFirstAxisExecutionIfNeeded();
        SelectFirstAvailableAxisSource();
        UpdateExecutionModeButtons();
        UpdateDetailState();
    }

    private void SelectFirstPointIfNeeded()
    {
        // A selected point that is still in the list is kept, and its grid row, source axis, mode
        // buttons and details are refreshed.
        if (_vm.SelectedPoint is not null && _vm.Points.Contains(_vm.SelectedPoint))
        {
            _vm.SelectedPoint = _vm.SelectedPoint;
            SelectFirstAxisExecutionIfNeeded();
            SelectFirstAvailableAxisSource();
            UpdateExecutionModeButtons();
            UpdateDetailState();
            return;
        }

        if (_vm.Points.FirstOrDefault() is { } point)
        {
            _vm.SelectedPoint = point;
            SelectFirstAxisExecutionIfNeeded();
            SelectFirstAvailableAxisSource();
            UpdateExecutionModeButtons();
            UpdateDetailState();
        }
        else
        {
            // With no points, both the point selection and the grid row are cleared.
            _vm.SelectedPoint = null;
            dgPointAxisExecutions.SelectedItem = null;
            UpdateDetailState();
        }
    }

    private void SelectFirstAxisExecutionIfNeeded()
    {
        var point = _vm.SelectedPoint;
        // The grid row is kept if it belongs to the selected point. Otherwise the point's first
        // execution is selected, or null when it has none or no point is selected.
        if (point is not null
            && dgPointAxisExecutions.SelectedItem is PointAxisExecutionViewModel selected
            && point.AxisExecutions.Contains(selected))
            return;
        dgPointAxisExecutions.SelectedItem = point?.AxisExecutions.FirstOrDefault();
    }

    private void SelectFirstAvailableAxisSource()
    {
        if (_vm.SelectedModule is null || _vm.SelectedPoint is null)
        {
            cmbAxisSource.SelectedItem = null;
            return;
        }

        // Picks the module's first axis whose AxisKey, ignoring case, is not yet bound to the
        // point. For axes X, Y and Z with X already bound, Y is picked; when all are bound the
        // result is null.
        cmbAxisSource.SelectedItem = _vm.SelectedModule.Axes
            .FirstOrDefault(axis => !_vm.SelectedPoint.AxisExecutions.Any(item =>
                string.Equals(item.AxisKey, axis.AxisKey, StringComparison.OrdinalIgnoreCase)));
    }

    private void UpdateExecutionModeButtons()
    {
        // Sequence is shown if any execution uses it. A point with no executions, or no selected
        // point, shows Parallel.
        var sequence = _vm.SelectedPoint?.AxisExecutions.Any(item =>
            item.ExecutionMode == PointCoordinateExecutionMode.Sequence) == true;
        rbSequence.IsChecked = sequence;
        rbParallel.IsChecked = !sequence;
    }

    // ── UI 刷新 ───────────────────────────────────────────────────────────────

    private void UpdateHeaderState()
    {
        // The header counts the module's axes, inputs, outputs and points. With no module it shows
        // a placeholder.
        txtModuleSummary.Text = _vm.SelectedModule is null
            ? T("Point.NoModule", "无模组")
            : TF("Point.StructureSummaryFormat", "轴 {0} · 输入 {1} · 输出 {2} · 点位 {3}",
                _vm.SelectedModule.Axes.Count,
                _vm.SelectedModule.Inputs.Count,
                _vm.SelectedModule.Outputs.Count,
                _vm.SelectedModule.PointCount);
    }

    private void UpdateDetailState()
    {
        var point = _vm.SelectedPoint;
        // The detail panel is disabled when no point is selected.
        detailsPanel.IsEnabled = point is not null;
        txtSelectedPointName.Text = point is null
            ? T("Point.NoPointSelected", "未选中点位")
            : point.Name;
    }

    private void UpdateStatus(string text)
    {
        txtStatus.Text = text;
    }

    private void RebuildTree()
    {
        // The whole tree is replaced. Expansion resets to the defaults set below: the axis and
        // point groups open, the IO groups closed. With no module the tree stays empty.
        _treeRoots.Clear();
        if (_vm.SelectedModule is not { } module)
            return;

        var moduleNode = new TreeNodeViewModel
        {
            DisplayName = module.DisplayName,
            Icon        = "Package",
            Kind        = TreeNodeKind.Module,
            Module      = module,
            ModuleId    = module.Id,
            HintText    = TF("Point.ModuleFromEquipmentHintFormat", "{0} · {1}轴 / {2}点", module.Name, module.Axes.Count, module.PointCount),
            IsExpanded  = true
        };

        var axisGroup = new TreeNodeViewModel
        {
            DisplayName = T("Point.AxisGroup", "轴"),
            Icon        = "Control",
            Kind        = TreeNodeKind.AxisGroup,
            Module      = module,
            ModuleId    = module.Id,
            HintText    = $"({module.Axes.Count})",
            IsExpanded  = true
        };
        foreach (var axis in module.Axes)
        {
            axisGroup.Children.Add(new TreeNodeViewModel
            {
                DisplayName = axis.DisplayName,
                Icon        = "Point",
                Kind        = TreeNodeKind.Axis,
                Axis        = axis,
                ModuleId    = module.Id,
                HintText    = TF("Point.CardAxisHintFormat", "卡{0}:{1}", axis.CardNo, axis.AxisNo)
            });
        }
        moduleNode.Children.Add(axisGroup);
        moduleNode.Children.Add(BuildIoGroup(module, true));
        moduleNode.Children.Add(BuildIoGroup(module, false));
        moduleNode.Children.Add(BuildPointGroup(module));

        _treeRoots.Add(moduleNode);
    }

    private TreeNodeViewModel BuildIoGroup(ModuleViewModel module, bool isInput)
    {
        var group = new TreeNodeViewModel
        {
            DisplayName = isInput ? T("Point.InputGroup", "输入") : T("Point.OutputGroup", "输出"),
            Icon        = isInput ? "ArrowDown" : "ArrowUp",
            Kind        = isInput ? TreeNodeKind.InputGroup : TreeNodeKind.OutputGroup,
            Module      = module,
            ModuleId    = module.Id,
            HintText    = $"({(isInput ? module.Inputs.Count : module.Outputs.Count)})",
            IsExpanded  = false
        };

        // One method builds both IO groups; isInput chooses the list, label, icon and node kind.
        var source = isInput ? module.Inputs : module.Outputs;
        foreach (var io in source)
        {
            group.Children.Add(new TreeNodeViewModel
            {
                DisplayName = string.IsNullOrWhiteSpace(io.Name) ? io.Code : io.Code + " · " + io.Name,
                Icon = "Point",
                Kind = isInput ? TreeNodeKind.InputIo : TreeNodeKind.OutputIo,
                Io = io,
                ModuleId = module.Id
            });
        }

        return group;
    }

    private TreeNodeViewModel BuildPointGroup(ModuleViewModel module)
    {
        var pointGroup = new TreeNodeViewModel
        {
            DisplayName = T("Point.PointGroup", "点位"),
            Icon        = "Location",
            Kind        = TreeNodeKind.PointGroup,
            Module      = module,
            ModuleId    = module.Id,
            HintText    = $"({_vm.Points.Count})",
            IsExpanded  = true
        };

        foreach (var point in _vm.Points)
        {
            var pointNode = new TreeNodeViewModel
            {
                DisplayName = point.Name,
                Icon        = "Point",
                Kind        = TreeNodeKind.Point,
                Point       = point,
                ModuleId    = module.Id,
                PointId     = point.PointId,
                PointName   = point.Name,
                HintText    = point.AxisExecutions.Count == 0 ? string.Empty : TF("Point.AxisCountHintFormat", "({0}轴)", point.AxisExecutions.Count),
                IsExpanded  = string.Equals(point.Name, _vm.SelectedPoint?.Name, StringComparison.OrdinalIgnoreCase)
            };
            foreach (var execution in point.AxisExecutions)
            {
                pointNode.Children.Add(new TreeNodeViewModel
                {
                    DisplayName = execution.AxisName,
                    Icon        = "Point",
                    Kind        = TreeNodeKind.PointAxis,
                    Execution   = execution,
                    ModuleId    = module.Id,
                    PointId     = point.PointId,
                    PointName   = point.Name,
                    HintText    = execution.ExecutionMode == PointCoordinateExecutionMode.Sequence ? T("Point.SequenceMode", "顺序") : T("Point.ParallelMode", "并行")
                });
            }
            pointGroup.Children.Add(pointNode);
        }
        return pointGroup;
    }

    private string GenerateDefaultPointName()
    {
        // Counts up from 1 until a formatted name is unused, ignoring case. With 点位1 and 点位2
        // taken, the fallback format gives 点位3. The list is finite, so the loop ends.
        var index = 1;
        while (true)
        {
            var candidate = TF("Point.DefaultPointNameFormat", "点位{0}", index);
            if (_vm.Points.All(item => !string.Equals(item.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
            index++;
        }
    }

    private async Task<bool> ConfirmAsync(string message, string title)
    {
        // Without a dialog service, confirmation is treated as declined.
        if (_dialogService is null)
            return false;

        var result = await _dialogService.ShowConfirmAsync(message, title);
        // Only OK confirms; any other button result means no.
        return result.Result == ButtonResult.OK;
    }

    /// <summary>
    /// Without a dialog service, the message is skipped and a completed task is returned.
    /// </summary>
    private Task ShowMessageAsync(string message, string title) =>
        _dialogService?.ShowMessageAsync(message, title) ?? Task.CompletedTask;
}
