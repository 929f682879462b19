/*
 * Groups the axis rows of one named point under its module and station identity, with IsSelected
 * as the only value that changes after construction.
 */
using System.Collections.ObjectModel;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>点位值行，支持同一工站下多条轴联动编辑。</summary>
public sealed class PointValueRow : ObservableObject
{
    private bool _isSelected;

    /// <summary>构造点位值行。</summary>
    public PointValueRow(
        string moduleId,
        string stationKey,
        string stationName,
        int stationOrder,
        string pointName,
        ObservableCollection<AxisValueRow> axes,
        bool canConfigure)
    {
        ModuleId = moduleId;
        StationKey = stationKey;
        StationName = stationName;
        StationOrder = stationOrder;
        PointName = pointName;
        // Keeps the caller's collection instance rather than a copy, so axis rows added or removed
        // through either reference appear in both.
        Axes = axes;
        CanConfigure = canConfigure;
    }

    /// <summary>模组 ID。</summary>
    public string ModuleId { get; }

    /// <summary>工站键。</summary>
    public string StationKey { get; }

    /// <summary>工站名称。</summary>
    public string StationName { get; }

    /// <summary>工站顺序。</summary>
    public int StationOrder { get; }

    /// <summary>点位名称。</summary>
    public string PointName { get; }

    /// <summary>轴行集合。</summary>
    public ObservableCollection<AxisValueRow> Axes { get; }

    /// <summary>是否允许配置联动。</summary>
    public bool CanConfigure { get; }

    /// <summary>点位行是否被 Setup 依赖引用。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Raises a change notification through SetProperty only; nothing here passes the flag on
        // to the axis rows.
        set => SetProperty(ref _isSelected, value);
    }
}
