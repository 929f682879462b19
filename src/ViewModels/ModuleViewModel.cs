/*
 * Groups a module's identity, its counts and the axes, inputs and outputs it owns, for binding.
 */
using System.Collections.ObjectModel;
using SDM.UI.Foundation.Mvvm;
namespace Plugin.Platform.Point.ViewModels;

public class ModuleViewModel : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    private string _name = string.Empty;
    private int _axisCount;
    private int _pointCount;
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(DisplayName)); } }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Falls back from Name to Key to Id and skips blank or whitespace values, so with all three
    /// blank it returns Id as it is. Only Name's setter notifies DisplayName, so changes to Key or
    /// Id after binding are not shown.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : !string.IsNullOrWhiteSpace(Key) ? Key : Id;
    /// <summary>
    /// AxisCount and PointCount are set directly and are not derived from Axes or any other
    /// collection.
    /// </summary>
    public int AxisCount { get => _axisCount; set { _axisCount = value; OnPropertyChanged(nameof(AxisCount)); } }
    public int PointCount { get => _pointCount; set { _pointCount = value; OnPropertyChanged(nameof(PointCount)); } }
    /// <summary>
    /// The collections are created once and have no setters, so callers fill them in place and
    /// bindings keep the same instances.
    /// </summary>
    public ObservableCollection<AxisCfgViewModel> Axes { get; } = new();
    public ObservableCollection<IoItemViewModel> Inputs { get; } = new();
    public ObservableCollection<IoItemViewModel> Outputs { get; } = new();
    public override string ToString() => DisplayName;
}
