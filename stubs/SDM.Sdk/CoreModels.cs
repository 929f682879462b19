// Stand-in for the host SDK's point and module models (SDM.Core.Models), as Plugin.Platform.Point
// uses them.
using System.Diagnostics.CodeAnalysis;

namespace SDM.Core.Models;

public enum PointCategory
{
    Work,
    Common,
    Defined,
    Motion,
    Normal,
    Taught
}

public sealed class PointAxisExecutionItem
{
    public string AxisKey { get; set; } = string.Empty;
    public int CoordinateIndex { get; set; }
    public bool Enabled { get; set; } = true;
    public double Target { get; set; }
    public double Speed { get; set; } = 100;
    public double Acceleration { get; set; } = 50;
    public double Deceleration { get; set; } = 50;
    public int ExecutionOrder { get; set; }
    public int ExecutionGroup { get; set; }
}

public sealed class PointItem
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public PointCategory Category { get; set; } = PointCategory.Work;
    public string Description { get; set; } = string.Empty;
    public string Mode { get; set; } = "Linkage";
    public double Speed { get; set; } = 100;
    public double Acceleration { get; set; } = 50;
    public double Deceleration { get; set; } = 50;
    public List<PointAxisExecutionItem> AxisExecutions { get; set; } = new();
}

public sealed class AxisCfg
{
    public string AxisKey { get; set; } = string.Empty;
    public int CardNo { get; set; }
    public int AxisNo { get; set; }
    public string AxisName { get; set; } = string.Empty;
    public string Unit { get; set; } = "mm";
    public double PulseEquivalent { get; set; } = 1;
    public double SoftLimitPositive { get; set; }
    public double SoftLimitNegative { get; set; }
}

public sealed class IoItem
{
    public string Code { get; set; } = string.Empty;
    public int CardId { get; set; }
    public int Point { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One module's hardware and points. PointList is keyed by the point id in "D" form; point names
/// are unique in the module, ignoring case.
/// </summary>
public sealed class ModuleInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, AxisCfg> AxisList { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PointItem> PointList { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<IoItem> InputList { get; set; } = new();
    public List<IoItem> OutputList { get; set; } = new();

    /// <summary>Adds the point under the given name, giving it a new id when it has none.</summary>
    public void AddPoint(string name, PointItem point)
    {
        if (point.Id == Guid.Empty) point.Id = Guid.NewGuid();
        point.Name = name;
        PointList[point.Id.ToString("D")] = point;
    }

    /// <summary>Refuses a blank name or one already taken in the module, ignoring case.</summary>
    public bool RenamePoint(Guid pointId, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || ContainsPointName(name) || !TryGetPoint(pointId, out var point))
            return false;
        point.Name = name;
        return true;
    }

    public bool ContainsPointName(string name) =>
        PointList.Values.Any(point => string.Equals(point.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool TryGetPointByName(string name, [MaybeNullWhen(false)] out PointItem point)
    {
        point = PointList.Values.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        return point is not null;
    }

    public bool TryGetPoint(Guid pointId, [MaybeNullWhen(false)] out PointItem point)
    {
        point = PointList.Values.FirstOrDefault(item => item.Id == pointId);
        return point is not null;
    }

    /// <summary>Name to point pairs in Order, then name.</summary>
    public IEnumerable<KeyValuePair<string, PointItem>> EnumeratePointsByName() =>
        PointList.Values
            .OrderBy(point => point.Order)
            .ThenBy(point => point.Name, StringComparer.OrdinalIgnoreCase)
            .Select(point => KeyValuePair.Create(point.Name, point));
}
