using SDM.Core.Resources;
using SDM.Motion.Abstractions;

namespace Plugin.Platform.Point.Resources;

/// <summary>
/// Exposes taught points as Point resources; the device tree is optional and only used to turn Guid
/// module ids into paths for display names.
/// </summary>
public sealed class PointResourceProvider : IResourceProvider
{
    private readonly IPointCatalog _pointService;
    private readonly SDM.Equipment.Parts.IDevicePartTree? _deviceTree;

    public PointResourceProvider(IPointCatalog pointService, SDM.Equipment.Parts.IDevicePartTree? deviceTree = null)
    {
        _pointService = pointService ?? throw new ArgumentNullException(nameof(pointService));
        _deviceTree = deviceTree;
    }

    /// <summary>Returns whether the requested resource kind is owned by this provider.</summary>
    public bool Handles(ResourceKind kind) => kind == ResourceKind.Point;

    /// <summary>Lists registered resources for the kind, optionally narrowed by scope.</summary>
    public IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope)
    {
        if (!Handles(kind)) return Array.Empty<ResourceRef>();
        // With a module scope only that module's points are listed; without one every module key
        // that parses as a Guid is walked and non-Guid keys are skipped.
        if (scope?.ModuleId is { } moduleId)
        {
            // Points with an empty Id are dropped so no ref is issued that could never resolve.
            return _pointService.ListPoints(moduleId)
                .Where(point => point.Id != Guid.Empty)
                .Select(point => ResourceRef.Point(point.Id))
                .ToArray();
        }

        return _pointService.Modules.Keys
            .Select(key => Guid.TryParse(key, out var parsed) ? parsed : Guid.Empty)
            .Where(moduleId => moduleId != Guid.Empty)
            .SelectMany(moduleId => _pointService.ListPoints(moduleId))
            .Where(point => point.Id != Guid.Empty)
            .Select(point => ResourceRef.Point(point.Id))
            .ToArray();
    }

    /// <summary>Resolves a human readable resource name.</summary>
    public string GetDisplayName(in ResourceRef r)
    {
        var point = _pointService.GetPoint(r.Id);
        // An unknown id still yields a name from the ref itself rather than throwing.
        if (point is null) return r.ToString();

        // The point's ModuleId may be a Guid string instead of the Path-based key we used previously.
        // Resolve a Guid module id to its path through the device tree, falling back to the raw key.
        var key = point.ModuleId;
        // Without a device tree, or when no module matches, the raw ModuleId is kept, so a point
        // in module "A1" named "Home" shows as "A1.Home".
        if (Guid.TryParse(point.ModuleId, out var moduleId) && _deviceTree is not null)
        {
            key = _deviceTree.Current.Stations
                .SelectMany(station => station.Modules)
                .FirstOrDefault(module => Guid.TryParse(module.Id, out var g) && g == moduleId)?.Path
                ?? key;
        }

        return $"{key}.{point.Name}";
    }

    /// <summary>Resolves whether the point ref still points to an installed definition.</summary>
    public bool Exists(in ResourceRef r) => r.Kind == ResourceKind.Point && _pointService.GetPoint(r.Id) is not null;

    /// <summary>
    /// Explicit members forward to the public ones so both call paths behave the same.
    /// </summary>
    string IResourceProvider.GetDisplayName(in ResourceRef r) => GetDisplayName(in r);
    bool IResourceProvider.Exists(in ResourceRef r) => Exists(in r);
}
