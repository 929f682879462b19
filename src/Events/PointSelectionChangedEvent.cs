/*
 * Immutable event payload that announces a point selection change within a module; PointId is
 * nullable, so the event can be raised without an identifier.
 */
using SDM.Core.Events;

namespace Plugin.Platform.Point.Events;

/// <summary>포인트 선택 변경 이벤트.</summary>
public sealed class PointSelectionChangedEvent : SDMEventBase
{
    public PointSelectionChangedEvent(string moduleId, Guid? pointId, string pointName)
    {
        ModuleId = moduleId;
        PointId = pointId;
        PointName = pointName;
    }

    public string ModuleId { get; }
    public Guid? PointId { get; }
    public string PointName { get; }
}
