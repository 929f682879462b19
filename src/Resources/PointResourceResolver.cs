/*
 * Turns "module.pointName" paths into PointData from the point catalog, and lists every point with
 * a non-empty id as a resource row. A module matches either by its device-tree path or by its GUID
 * string. When there is no device tree, or no path is found there, the GUID string is also used as
 * the display name. Resolve throws on a miss, while TryResolveObject returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDM.Core.Resources;
using SDM.Motion.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Parts;

namespace Plugin.Platform.Point.Resources;

/// <summary>
/// PointPart.Resources resolver：把点位标识解析为运行时 PointData。
/// 标识格式：&lt;模块展示路径&gt;.&lt;点位名称&gt;；同时兼容模块 GUID。
/// 另向资源树暴露点位行。
/// </summary>
public sealed class PointResourceResolver : IResourceResolver<PointData>
{
    private readonly IPointCatalog _pointService;
    private readonly IDevicePartTree? _deviceTree;

    public PointResourceResolver(IPointCatalog pointService, IDevicePartTree? deviceTree = null)
    {
        _pointService = pointService ?? throw new ArgumentNullException(nameof(pointService));
        _deviceTree = deviceTree;
    }

    public Type ResourceType => typeof(PointData);

    public string ResourceId => "Point";

    public IEnumerable<ResourceRow> Rows()
    {
        foreach (var (moduleKey, points) in AllModules())
        {
            foreach (var point in points)
            {
                // Points with an empty id are left out of the rows, but TryResolve can still
                // return them by name.
                if (point.Id == Guid.Empty) continue;
                yield return new ResourceRow(
                    moduleKey + "." + point.Name,
                    ModuleDisplay(moduleKey) + "." + point.Name,
                    "Point");
            }
        }
    }

    public object? TryResolveObject(string path) =>
        TryResolve(path, out var point) ? point : null;

    public PointData Resolve(string path) =>
        TryResolve(path, out var point)
            ? point
            : throw new InvalidOperationException($"点位 '{path}' 不存在。");

    public bool TryResolve(string path, out PointData value)
    {
        value = null!;
        var dot = path.IndexOf('.');
        // The path is split at the first dot, so the module part holds no dot while the name part
        // may. For example, "A.B.C" gives module "A" and name "B.C". A dot at the start or end
        // fails.
        if (dot <= 0 || dot >= path.Length - 1) return false;
        var modulePart = path[..dot];
        var namePart = path[(dot + 1)..];
        foreach (var (moduleKey, points) in AllModules())
        {
            if (!string.Equals(ModuleDisplay(moduleKey), modulePart, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(moduleKey, modulePart, StringComparison.OrdinalIgnoreCase))
                continue;
            // Modules are searched in catalog order and the first name match wins. A matching
            // module that lacks the name does not end the search.
            var hit = points.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, namePart, StringComparison.OrdinalIgnoreCase));
            if (hit is null) continue;
            value = hit;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keys that do not parse as GUIDs are dropped, and the rest are rewritten in D format. The row
    /// keys therefore never keep the catalog's own key spelling.
    /// </summary>
    private IEnumerable<KeyValuePair<string, IReadOnlyList<PointData>>> AllModules() =>
        _pointService.Modules.Keys
            .Select(key => Guid.TryParse(key, out var id) ? id : Guid.Empty)
            .Where(moduleId => moduleId != Guid.Empty)
            .Select(moduleId => new KeyValuePair<string, IReadOnlyList<PointData>>(
                moduleId.ToString("D"), _pointService.ListPoints(moduleId)));

    private string ModuleDisplay(string moduleKey)
    {
        if (Guid.TryParse(moduleKey, out var moduleId))
        {
            // Device-tree module ids are strings, so they are compared after parsing as GUIDs.
            // This lets differences in case or format still match.
            var module = _deviceTree?.Current.Stations.SelectMany(station => station.Modules)
                .FirstOrDefault(item => Guid.TryParse(item.Id, out var id) && id == moduleId);
            if (!string.IsNullOrWhiteSpace(module?.Path)) return module!.Path;
        }
        return moduleKey;
    }
}
