/*
 * Serializable state file that keeps the setups, their versions, and a case-insensitive map from a
 * string key to the applied setup reference.
 */
using System;
using System.Collections.Generic;
using SDM.Motion.Models;

namespace Plugin.Platform.Point.Models;

/// <summary>
/// CalibrationSetup 权威状态文件：保存 Setup 身份、版本与应用状态。
/// </summary>
public sealed class SetupAuthorityDocument
{
    public int Version { get; set; } = 2;
    public List<Setup> Setups { get; set; } = new();
    public List<SetupVersion> Versions { get; set; } = new();

    /// <summary>当前应用的工艺参考。</summary>
    public Dictionary<string, SetupRef> Applied { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
