/*
 * Serializable model of points.json. It holds a case-insensitive map from module id string to a
 * bucket, and each bucket maps point names case-insensitively to point items.
 */
using System;
using System.Collections.Generic;
using SDM.Core.Models;

namespace Plugin.Platform.Point.Models;

/// <summary>points.json 文件模型。</summary>
public sealed class PointsFileDocument
{
    public int Version { get; set; } = 1;

    /// <summary>key=moduleId 字符串。</summary>
    public Dictionary<string, PointsModuleBucket> Modules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PointsModuleBucket
{
    /// <summary>key=点名称（大小写不敏感）。</summary>
    public Dictionary<string, PointItem> Points { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
