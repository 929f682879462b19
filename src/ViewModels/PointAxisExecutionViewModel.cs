/*
 * Holds one axis's motion settings within a point: whether it runs, its target, speed,
 * acceleration and deceleration, and where it falls in the order and grouping of execution. Each
 * setter notifies only on a real change, while identity fields such as CoordinateIndex, AxisPath,
 * AxisKey and AxisName are plain auto-properties.
 */
using System;
using SDM.UI.Foundation.Mvvm;
namespace Plugin.Platform.Point.ViewModels;

public class PointAxisExecutionViewModel : ObservableObject
{
    private bool _executeEnabled;
    private double _target;
    private double _speed;
    private double _acceleration;
    private double _deceleration;
    private int _executionOrder;
    private int _executionGroup;
    private PointCoordinateExecutionMode _executionMode = PointCoordinateExecutionMode.Parallel;

    public int CoordinateIndex { get; set; }
    public string AxisPath { get; set; } = string.Empty;
    public string AxisKey { get; set; } = string.Empty;
    public string AxisName { get; set; } = string.Empty;
    public bool ExecuteEnabled { get => _executeEnabled; set { if (_executeEnabled == value) return; _executeEnabled = value; OnPropertyChanged(nameof(ExecuteEnabled)); } }
    /// <summary>
    /// Doubles here use exact equality, not a tolerance, so any difference notifies; since NaN
    /// never equals itself, assigning NaN notifies every time.
    /// </summary>
    public double Target { get => _target; set { if (_target == value) return; _target = value; OnPropertyChanged(nameof(Target)); } }
    public double Speed { get => _speed; set { if (_speed == value) return; _speed = value; OnPropertyChanged(nameof(Speed)); } }
    public double Acceleration { get => _acceleration; set { if (_acceleration == value) return; _acceleration = value; OnPropertyChanged(nameof(Acceleration)); } }
    public double Deceleration { get => _deceleration; set { if (_deceleration == value) return; _deceleration = value; OnPropertyChanged(nameof(Deceleration)); } }
    public int ExecutionOrder { get => _executionOrder; set { if (_executionOrder == value) return; _executionOrder = value; OnPropertyChanged(nameof(ExecutionOrder)); } }
    public int ExecutionGroup { get => _executionGroup; set { if (_executionGroup == value) return; _executionGroup = value; OnPropertyChanged(nameof(ExecutionGroup)); } }
    /// <summary>
    /// Undefined values, such as an out-of-range integer cast to the enum, are replaced by the
    /// enum's zero value both when written and when read. An assignment that normalizes to the
    /// current mode raises no notification.
    /// </summary>
    public PointCoordinateExecutionMode ExecutionMode { get => Enum.IsDefined(typeof(PointCoordinateExecutionMode), _executionMode) ? _executionMode : default(PointCoordinateExecutionMode); set { var normalized = Enum.IsDefined(typeof(PointCoordinateExecutionMode), value) ? value : default(PointCoordinateExecutionMode); if (_executionMode == normalized) return; _executionMode = normalized; OnPropertyChanged(nameof(ExecutionMode)); } }
}
