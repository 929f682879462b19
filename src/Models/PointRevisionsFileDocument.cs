/*
 * Serializable model of a point revision file. Current maps a case-insensitive string key to a
 * revision id, and Revisions holds the whole history. Each revision carries axis values, per-axis
 * motion parameters, a motion mode, its source, and who taught it and when.
 */
using System;
using System.Collections.Generic;
using SDM.Motion.Models;

namespace Plugin.Platform.Point.Models;

/// <summary>
/// 点位版本文件模型：每个点位保存当前版本指针与完整版本历史。
/// </summary>
public sealed class PointRevisionsFileDocument
{
    public int Version { get; set; } = 3;

    public Dictionary<string, Guid> Current { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<StoredPointRevision> Revisions { get; set; } = new();
}

public sealed class StoredPointRevision
{
    public Guid RevisionId { get; set; }
    public Guid PointId { get; set; }
    public string EquipmentId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a revision can be stored without any base revision.
    /// </summary>
    public Guid? BaseRevisionId { get; set; }
    public int DefVersion { get; set; } = 1;
    public List<double> Values { get; set; } = new();
    public List<StoredAxisMotion> AxisParams { get; set; } = new();
    public string MotionMode { get; set; } = "Linkage";
    public PointValueSource Source { get; set; } = PointValueSource.Taught;
    public DateTimeOffset TaughtAt { get; set; }
    public string TaughtBy { get; set; } = "local";
    public string Reason { get; set; } = string.Empty;
}

public sealed class StoredAxisMotion
{
    public string AxisPath { get; set; } = string.Empty;
    /// <summary>
    /// These defaults apply to any axis entry that omits the fields: 100 mm/s velocity, 50 mm/s²
    /// acceleration and deceleration, and enabled.
    /// </summary>
    public double VelocityMmPerSec { get; set; } = 100d;
    public double AccelerationMmPerSec2 { get; set; } = 50d;
    public double DecelerationMmPerSec2 { get; set; } = 50d;
    public bool Enabled { get; set; } = true;
    public int ExecutionOrder { get; set; }
    public int ExecutionGroup { get; set; }
}
