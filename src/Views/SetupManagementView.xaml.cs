/*
 * Code-behind for a view that manages device setups and the motion of the selected point's axes.
 * It gathers names and confirmations through the optional input and dialog services, then passes
 * the work to the view model. Each view-model call returns null on success or a message on
 * failure, and that message goes to the status text and an error dialog. While the view is loaded,
 * a 250 ms timer refreshes the selected point's axis status. Jogging runs only while a jog button
 * is held down, and every path that ends a jog goes through StopJogAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Point.ViewModels;
using Prism.Dialogs;
using SDM.Motion.Models;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Dialogs;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Point.Views;

public partial class SetupManagementView : ThemedUserControl
{
    private readonly SetupManagementViewModel _vm;
    private readonly IInputDialogService? _input;
    private readonly IDialogService? _dialog;
    /// <summary>
    /// Polls axis status four times a second; it runs only between the first successful load and
    /// Unloaded.
    /// </summary>
    private readonly DispatcherTimer _axisRefreshTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// The jog button that holds mouse capture for the running jog, or null when no jog is running.
    /// </summary>
    private Button? _activeJogButton;
    /// <summary>
    /// Stops StopJogAsync from running twice at once, for example when releasing capture raises
    /// LostMouseCapture while a stop is already in progress.
    /// </summary>
    private bool _isStoppingJog;

    public SetupManagementView(
        SetupManagementViewModel viewModel,
        IInputDialogService? input = null,
        IDialogService? dialog = null)
    {
        _vm = viewModel;
        _input = input;
        _dialog = dialog;
        // The commands are assigned before InitializeComponent, so they already exist when the
        // XAML is loaded.
        CreateCommand = new AsyncRelayCommand(CreateAsync);
        RenameCommand = new AsyncRelayCommand(RenameAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        InitializeComponent();
        DataContext = _vm;
        _axisRefreshTimer.Tick += AxisRefreshTimer_OnTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RefreshAndReportAsync();
        // The timer starts only after the first refresh, so periodic status reads never overlap
        // the initial load, and only while the view is still loaded, since an unload during that
        // refresh has already stopped it.
        if (IsLoaded)
            _axisRefreshTimer.Start();
    }

    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The timer stops first so that no status poll runs while motion is being stopped.
        _axisRefreshTimer.Stop();
        await StopJogAsync();
        // StopJogAsync returns at once if a stop is already in progress, so motion is checked
        // again here and stopped even when no jog was active; errors from this stop are not shown.
        if (_vm.IsMotionActive)
        {
            await _vm.StopMotionAsync();
        }
    }

    private async void AxisRefreshTimer_OnTick(object? sender, EventArgs e) =>
        await _vm.RefreshSelectedPointAxisStatusAsync();

    private async Task RefreshAndReportAsync()
    {
        var error = await _vm.RefreshAsync();
        // A failed list refresh skips the axis status read, because the selection it would read
        // may be stale.
        if (error is not null)
        {
            await ShowErrorAsync(error);
            return;
        }

        await _vm.RefreshSelectedPointAxisStatusAsync();
    }

    public ICommand CreateCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveCommand { get; }

    private async Task CreateAsync()
    {
        // If no input service is present, name is null and the method returns without creating
        // anything.
        var name = _input?.ShowInput("输入预设名称", "新建预设");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Cancelling the description prompt still creates the setup, using an empty description.
        var description = _input?.ShowInput("输入说明（可空）", "新建预设") ?? string.Empty;
        await RunAsync(_vm.CreateSetupAsync(name, description));
    }

    private async Task RenameAsync()
    {
        if (_vm.SelectedSetup is null) return;
        var name = _input?.ShowInput("输入新名称", "重命名预设", _vm.SelectedSetup.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        await RunAsync(_vm.RenameSetupAsync(name));
    }

    private async Task DeleteAsync()
    {
        if (_vm.SelectedSetup is null) return;
        if (!await ConfirmAsync($"删除预设“{_vm.SelectedSetup.Name}”？", "删除预设")) return;
        await RunAsync(_vm.DeleteSetupAsync());
    }

    private Task SaveAsync() => RunAsync(_vm.SaveAsync());

    private async void AddAttributeButton_Click(object sender, RoutedEventArgs e)
    {
        var key = _input?.ShowInput("输入变量名", "添加变量");
        if (string.IsNullOrWhiteSpace(key)) return;
        if (_vm.AddAttribute(key) is { } error) await ShowErrorAsync(error);
    }

    private void RemoveAttributeButton_Click(object sender, RoutedEventArgs e) => _vm.RemoveAttribute();

    private async void SetupSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var next = (SetupSelector.SelectedItem as SetupListRow)?.Setup;
        // The view model handles a reselection of the setup that is already loaded, so nothing
        // further happens.
        if (_vm.TryKeepCurrentSelection(next)) return;
        if (_vm.NeedsSwitchConfirm(next) && !await ConfirmAsync("当前修改尚未保存，切换后将丢失。继续？", "切换预设"))
        {
            // If the user declines to discard unsaved edits, the selector is put back on the setup
            // that is still loaded.
            SetupSelector.SelectedItem = _vm.FindRow(_vm.SelectedSetup!.SetupId);
            return;
        }
        await _vm.SelectSetupAsync(next);
        await _vm.RefreshSelectedPointAxisStatusAsync();
    }

    private async void PointTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (e.NewValue is PointValueRow point)
        {
            _vm.SelectedPoint = point;
            await _vm.RefreshSelectedPointAxisStatusAsync();
        }
    }

    private async void ToggleServoButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_vm.ToggleSelectedAxisServoAsync());

    private async void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        var axisName = _vm.SelectedAxis?.AxisName;
        if (axisName is null || !await ConfirmAsync($"将对轴“{axisName}”执行回零，请确认现场安全。继续？", "轴回零"))
            return;
        await RunAsync(_vm.HomeSelectedAxisAsync());
    }

    private async void ClearErrorButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_vm.ClearSelectedAxisErrorAsync());

    private async void WriteCurrentButton_Click(object sender, RoutedEventArgs e)
    {
        // The axis is captured before the dialog opens, so the write goes to the axis named in the
        // prompt even if the selection changes while the dialog is open.
        var selected = _vm.SelectedAxis;
        if (selected is null || !await ConfirmAsync(
                $"将当前轴位置写入“{selected.PointName}”的 {selected.AxisName}？", "确认写入"))
            return;
        var error = _vm.WriteAxisCurrent(selected);
        if (error is not null) await ShowErrorAsync(error);
    }

    private async void RelativeMoveButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_vm.MoveSelectedAxisRelativeAsync());

    private async void AbsoluteMoveButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_vm.MoveSelectedAxisAbsoluteAsync());

    private async void MovePointButton_Click(object sender, RoutedEventArgs e)
    {
        var point = _vm.SelectedPoint;
        if (point is null || !await ConfirmAsync(
                $"将点位“{point.PointName}”的 {point.Axes.Count} 个轴移动到设定值。继续？", "移动到点位"))
            return;
        await RunAsync(_vm.MoveSelectedPointAsync());
    }

    private void JogNegativeButton_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        StartJog(sender as Button, false, e);

    private void JogPositiveButton_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        StartJog(sender as Button, true, e);

    /// <summary>
    /// Starts a jog when a jog button is pressed. Mouse capture keeps the release and capture-loss
    /// events coming to this button, so the jog stops even if the pointer leaves the button.
    /// </summary>
    private async void StartJog(Button? button, bool positive, MouseButtonEventArgs e)
    {
        if (button is null)
            return;

        // Pressing a second jog button first stops the jog on the first button.
        if (_activeJogButton is not null && !ReferenceEquals(_activeJogButton, button))
        {
            await StopJogAsync();
        }

        // If the button cannot capture the mouse, no jog starts, because nothing would be sure to
        // stop it.
        if (!button.IsMouseCaptured && !button.CaptureMouse())
        {
            return;
        }

        _activeJogButton = button;
        // Marking the press handled keeps the button from also processing it as a normal click.
        e.Handled = true;
        var error = await _vm.StartSelectedAxisJogAsync(positive);
        if (error is not null)
        {
            await ShowErrorAsync(error);
            // A jog that fails to start still has capture, so it is released here along with any
            // motion that began.
            await StopJogAsync();
        }
    }

    private async void JogButton_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        await StopJogAsync();
        e.Handled = true;
    }

    private async void JogButton_OnLostMouseCapture(object sender, MouseEventArgs e) =>
        await StopJogAsync();

    private async void JogButton_OnMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the button with the left button still down is treated as releasing the jog.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            await StopJogAsync();
        }
    }

    private async void StopButton_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While a jog is active, Stop ends that jog; otherwise it stops whatever motion the view
        // model reports.
        if (_activeJogButton is not null)
            await StopJogAsync();
        else
            await RunAsync(_vm.StopMotionAsync());
        e.Handled = true;
    }

    private async Task StopJogAsync()
    {
        if (_isStoppingJog)
        {
            return;
        }

        _isStoppingJog = true;
        try
        {
            var button = _activeJogButton;
            // The field is cleared before capture is released, so any handler that runs because of
            // the release sees no active jog.
            _activeJogButton = null;
            if (button?.IsMouseCaptured == true)
            {
                button.ReleaseMouseCapture();
            }

            if (_vm.IsMotionActive)
            {
                var error = await _vm.StopMotionAsync();
                if (error is not null)
                {
                    await ShowErrorAsync(error);
                }
            }
        }
        finally
        {
            _isStoppingJog = false;
        }
    }

    private async Task RunAsync(Task<string?> operation)
    {
        if (await operation is { } error)
        {
            await ShowErrorAsync(error);
        }
    }

    private Task ShowErrorAsync(string message)
    {
        _vm.StatusText = message;
        return _dialog?.ShowErrorAsync(message, "设备预设") ?? Task.CompletedTask;
    }

    private async Task<bool> ConfirmAsync(string message, string title)
    {
        // With no dialog service, every confirmation counts as accepted, including the prompts for
        // homing and moving axes.
        if (_dialog is null)
            return true;
        var result = await _dialog.ShowConfirmAsync(message, title);
        return result.Result == ButtonResult.OK;
    }
}
