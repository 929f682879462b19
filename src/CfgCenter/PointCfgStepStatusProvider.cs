/*
 * Reports whether the point configuration step is done by counting the points in every catalog
 * module whose key parses as a GUID. Any other step id is reported as not configured.
 */
using System;
using System.Collections.Generic;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Point.CfgCenter;

[Singleton<ICfgStepStatusProvider>]
public sealed class PointCfgStepStatusProvider : ICfgStepStatusProvider
{
    private readonly IPointCatalog _points;

    public PointCfgStepStatusProvider(IPointCatalog points)
    {
        _points = points;
    }

    public IReadOnlyCollection<string> StepIds { get; } = new[]
    {
        "Point.Config"
    };

    public CfgStepStatusResult GetStatus(string stepId)
    {
        if (stepId != "Point.Config")
            return CfgStepStatusResult.NotConfigured(stepId);
        int count = 0;
        foreach (var moduleKey in _points.Modules.Keys)
        {
            // Keys that are not GUIDs are skipped. For example, modules holding 2, 0 and 1 points
            // give a count of 3, which is reported as configured.
            if (Guid.TryParse(moduleKey, out var moduleId))
                count += _points.ListPoints(moduleId).Count;
        }
        return count > 0
            ? CfgStepStatusResult.Configured("Point.Config", count)
            : CfgStepStatusResult.NotConfigured("Point.Config");
    }

}
