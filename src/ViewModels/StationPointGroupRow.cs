/*
 * Groups point rows under one station key and name for a tree grid, with IsSelected as its only
 * mutable state.
 */
using System.Collections.ObjectModel;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>上下文工站分组行，供 SfTreeGrid flat list + ChildRelationships 使用。</summary>
public sealed class StationPointGroupRow : ObservableObject
{
    private bool _isSelected;

    /// <summary>构造工站分组行。</summary>
    public StationPointGroupRow(
        string stationKey,
        string stationName,
        ObservableCollection<PointValueRow> points)
    {
        StationKey = stationKey;
        StationName = stationName;
        // Stores the caller's collection itself, so later changes to it show up in this group.
        Points = points;
    }

    /// <summary>工站注册键。</summary>
    public string StationKey { get; }

    /// <summary>工站名称。</summary>
    public string StationName { get; }

    /// <summary>工站下的位置行。</summary>
    public ObservableCollection<PointValueRow> Points { get; }

    /// <summary>工站并集选择状态。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Setting this does not touch the IsSelected flags of the contained points.
        set => SetProperty(ref _isSelected, value);
    }
}
