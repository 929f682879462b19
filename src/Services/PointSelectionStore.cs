/*
 * Holds the current module and point selection, and raises SelectionChanged only when a Select
 * call actually changes it.
 */
using System;

namespace Plugin.Platform.Point.Services;

public sealed class PointSelectionStore
{
    private readonly object _gate = new();

    public event Action? SelectionChanged;

    public string? ModuleId { get; private set; }

    public Guid? PointId { get; private set; }

    public string? PointName { get; private set; }

    public void Select(string? moduleId, Guid? pointId, string? pointName)
    {
        string? normalizedModuleId = Normalize(moduleId);
        string? normalizedPointName = Normalize(pointName);
        // Strings are trimmed, and blank strings and an empty GUID become null. Because the
        // comparison ignores case, " a " counts as the same module as "A" and raises no event.
        Guid? normalizedPointId = pointId is Guid id && id != Guid.Empty ? id : null;
        lock (_gate)
        {
            if (string.Equals(ModuleId, normalizedModuleId, StringComparison.OrdinalIgnoreCase)
                && PointId == normalizedPointId
                && string.Equals(PointName, normalizedPointName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ModuleId = normalizedModuleId;
            PointId = normalizedPointId;
            PointName = normalizedPointName;
        }
        // Raised after the lock is released, so handlers never run while holding it. A handler may
        // see a newer selection if another thread has called Select in between.
        SelectionChanged?.Invoke();
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
