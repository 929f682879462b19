/*
 * Describes one point for editing: its name, category, description, mode and default motion
 * parameters, plus the per-axis settings in AxisExecutions. Setters of the editable fields notify
 * only on a real change, while ModuleId, Sequence, PointId, OriginalName and CoordinateCount are
 * plain auto-properties.
 */
using System;
using System.Collections.ObjectModel;
using SDM.Core.Models;
using SDM.UI.Foundation.Mvvm;
namespace Plugin.Platform.Point.ViewModels;

public class PointItemViewModel : ObservableObject
{
    public string ModuleId { get; set; } = string.Empty;
    private string _name = string.Empty;
    private PointCategory _category = PointCategory.Motion;
    private string _description = string.Empty;
    /// <summary>
    /// A new point starts in Linkage mode with speed 100, acceleration 50 and deceleration 50 until
    /// a caller overwrites them.
    /// </summary>
    private string _mode = "Linkage";
    private double _speed = 100;
    private double _acceleration = 50;
    private double _deceleration = 50;
    /// <summary>
    /// The list is created once and has no setter, so callers fill it in place.
    /// </summary>
    public ObservableCollection<PointAxisExecutionViewModel> AxisExecutions { get; } = new();

    public int Sequence { get; set; }
    public Guid PointId { get; set; }
    public string Name { get => _name; set { if (string.Equals(_name, value, StringComparison.Ordinal)) return; _name = value; OnPropertyChanged(nameof(Name)); } }
    /// <summary>
    /// Setting Name never changes OriginalName; the two are kept apart.
    /// </summary>
    public string OriginalName { get; set; } = string.Empty;
    public PointCategory Category { get => _category; set { if (_category == value) return; _category = value; OnPropertyChanged(nameof(Category)); } }
    public string Description { get => _description; set { if (string.Equals(_description, value, StringComparison.Ordinal)) return; _description = value; OnPropertyChanged(nameof(Description)); } }
    public string Mode { get => _mode; set { if (string.Equals(_mode, value, StringComparison.Ordinal)) return; _mode = value; OnPropertyChanged(nameof(Mode)); } }
    public double Speed { get => _speed; set { if (_speed == value) return; _speed = value; OnPropertyChanged(nameof(Speed)); } }
    public double Acceleration { get => _acceleration; set { if (_acceleration == value) return; _acceleration = value; OnPropertyChanged(nameof(Acceleration)); } }
    public double Deceleration { get => _deceleration; set { if (_deceleration == value) return; _deceleration = value; OnPropertyChanged(nameof(Deceleration)); } }
    /// <summary>
    /// CoordinateCount is stored on its own, and this class never keeps it in step with
    /// AxisExecutions.Count.
    /// </summary>
    public int CoordinateCount { get; set; }
}
