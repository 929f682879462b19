namespace Plugin.Platform.Point.ViewModels;

/// <summary>组合协同执行模式。</summary>
public enum PointCoordinateExecutionMode
{
    /// <summary>各坐标轴并行启动。</summary>
    Parallel,

    /// <summary>按组顺序执行。</summary>
    Sequence
}
