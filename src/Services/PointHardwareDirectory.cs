/*
 * Builds a hardware snapshot for one module. It finds the module in the active machine definition,
 * takes its hardware resource keys, and resolves axes, digital inputs and digital outputs through
 * the hardware handle table. A failed lookup for a single resource becomes warning text rather
 * than an exception, so a partial snapshot is still returned with true. ModuleHardwareSnapshot
 * carries the result and defaults every list to empty.
 */
using System.Collections.Generic;
using System.Linq;
using SDM.Core.Models;
using SDM.Core.Hardware;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Cfg;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Point.Services;

[Singleton]
public sealed class PointHardwareDirectory
{
    private readonly IHardwareHandleTable _hardware;
    private readonly IActiveMachineDefinition _definition;
    private readonly IEndpointDirectory? _endpoints;

    public PointHardwareDirectory(IHardwareHandleTable hardware, IActiveMachineDefinition definition, IEndpointDirectory? endpoints = null)
    {
        _hardware = hardware;
        _definition = definition;
        _endpoints = endpoints;
    }

    public bool TryGetSnapshot(Guid moduleId, out ModuleHardwareSnapshot snapshot)
    {
        // Set first so that every false return leaves an empty snapshot with non-null lists.
        snapshot = new ModuleHardwareSnapshot();
        if (moduleId == Guid.Empty) return false;
        var equipment = _definition.Capture().Equipment;
        var module = equipment?.Stations.SelectMany(station => station.Modules).FirstOrDefault(item => item.Id == moduleId);
        if (module is null) return false;
        // Blank keys are dropped, and duplicates are removed by kind plus trimmed, upper-cased
        // key. For example, " x1" and "X1" of the same kind resolve once, keeping the first one
        // seen.
        var resources = module.HardwareResources
            .Where(resource => resource is not null && !string.IsNullOrWhiteSpace(resource.Key))
            .DistinctBy(resource => (resource.Kind, Key: resource.Key!.Trim().ToUpperInvariant()))
            .ToArray();
        // A module that exists but has no usable keys still returns false.
        if (resources.Length == 0) return false;

        var warnings = new List<string>();
        var axes = new List<AxisCfg>();
        // Axes keep the resource order and catch only KeyNotFoundException. Any other exception
        // from GetAxis leaves TryGetSnapshot, whereas the IO path also turns
        // InvalidOperationException into a warning.
        foreach (var item in resources.Where(item => item.Kind == HardwareResourceKeyKind.MotionAxis))
        {
            try
            {
                var axis = _hardware.GetAxis(item.Key);
                axes.Add(new AxisCfg
                {
                    AxisKey = axis.Key,
                    CardNo = axis.CardId,
                    AxisNo = axis.LocalIndex,
                    AxisName = axis.Name
                });
            }
            catch (KeyNotFoundException ex)
            {
                warnings.Add($"轴资源 '{item.Key}' 未解析：{ex.Message}");
            }
        }
        var inputs = ResolveIoItems(
            resources.Where(item => item.Kind == HardwareResourceKeyKind.DigitalInput),
            (hardware, key) => hardware.GetDigitalInput(key),
            warnings);
        var outputs = ResolveIoItems(
            resources.Where(item => item.Kind == HardwareResourceKeyKind.DigitalOutput),
            (hardware, key) => hardware.GetDigitalOutput(key),
            warnings);

        snapshot = new ModuleHardwareSnapshot
        {
            Axes = axes,
            Inputs = inputs,
            Outputs = outputs,
            Warnings = warnings,
        };
        return true;
    }

    /// <summary>
    /// Shared by inputs and outputs. The delegate chooses the handle lookup, and each failure is
    /// appended to the caller's warning list.
    /// </summary>
    private IReadOnlyList<IoItem> ResolveIoItems(
        IEnumerable<HardwareResourceRef> resources,
        Func<IHardwareHandleTable, string, IHardwareHandle> resolve,
        ICollection<string> warnings)
    {
        var result = new List<IoItem>();
        // Sorted by key case-insensitively, so IO lists come out in key order whatever the
        // module's resource order.
        foreach (var item in resources.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                result.Add(ToIoItem(resolve(_hardware, item.Key)));
            }
            catch (KeyNotFoundException ex)
            {
                warnings.Add($"硬件资源 '{item.Key}' 未解析：{ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                warnings.Add($"硬件资源 '{item.Key}' 无法使用：{ex.Message}");
            }
        }
        return result;
    }

    private static IoItem ToIoItem(IHardwareHandle handle) => new()
    {
        Code = handle.Key,
        Name = handle.Name,
        CardId = handle.CardId,
        Point = handle.LocalIndex,
    };
}

public sealed class ModuleHardwareSnapshot
{
    public IReadOnlyList<AxisCfg> Axes { get; init; } = Array.Empty<AxisCfg>();

    public IReadOnlyList<IoItem> Inputs { get; init; } = Array.Empty<IoItem>();

    public IReadOnlyList<IoItem> Outputs { get; init; } = Array.Empty<IoItem>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
