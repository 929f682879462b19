/*
 * Pairs one axis's stored point value with live runtime state read from a motion axis. Identity
 * fields are fixed at construction and Value is editable. CurrentPosition and the three state
 * flags change only through ApplyRuntimeState or MarkUnavailable.
 */
using System;
using SDM.Motion.Abstractions;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>轴级点位值行。</summary>
public sealed class AxisValueRow : ObservableObject
{
    private double _value;
    private double _currentPosition;
    private bool _isAvailable;
    private bool _isEnabled;
    private bool _isHomed;

    /// <summary>构造轴值行。</summary>
    public AxisValueRow(
        string pointName,
        string axisName,
        Guid pointId,
        string axisPath,
        int axisIndex,
        double value,
        bool canConfigure)
    {
        PointName = pointName;
        AxisName = axisName;
        PointId = pointId;
        AxisPath = axisPath;
        AxisIndex = axisIndex;
        CanConfigure = canConfigure;
        // Assigns the field directly, so the initial value raises no change notification.
        _value = value;
    }

    /// <summary>点位名称。</summary>
    public string PointName { get; }

    /// <summary>轴名称。</summary>
    public string AxisName { get; }

    /// <summary>PointId，用于 StationAxes 查询。</summary>
    public Guid PointId { get; }

    /// <summary>轴路径。</summary>
    public string AxisPath { get; }

    /// <summary>轴下标。</summary>
    public int AxisIndex { get; }

    /// <summary>是否允许配置 StationAxes。</summary>
    public bool CanConfigure { get; }

    /// <summary>点位轴值。</summary>
    public double Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary>当前运行阈位位置。</summary>
    public double CurrentPosition
    {
        get => _currentPosition;
        private set => SetProperty(ref _currentPosition, value);
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        private set
        {
            // StatusText is computed, so it is announced here only when SetProperty reports that
            // the flag changed; IsEnabled and IsHomed follow the same pattern.
            if (SetProperty(ref _isAvailable, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set
        {
            if (SetProperty(ref _isEnabled, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool IsHomed
    {
        get => _isHomed;
        private set
        {
            if (SetProperty(ref _isHomed, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Checks the flags in order: unavailable wins over everything, then not enabled. For example,
    /// an available, enabled, not homed axis yields the last text.
    /// </summary>
    public string StatusText =>
        !IsAvailable ? "不可用" : !IsEnabled ? "未激磁" : IsHomed ? "就绪" : "未回零";

    /// <summary>
    /// Reads the position and both flags from the axis and marks the row available; axis must not
    /// be null.
    /// </summary>
    public void ApplyRuntimeState(IMotionAxis axis)
    {
        CurrentPosition = axis.PositionMm;
        IsAvailable = true;
        IsEnabled = axis.IsEnabled;
        IsHomed = axis.IsHomed;
    }

    /// <summary>
    /// Clears all three flags but leaves CurrentPosition at its last reported value.
    /// </summary>
    public void MarkUnavailable()
    {
        IsAvailable = false;
        IsEnabled = false;
        IsHomed = false;
    }
}
