/*
 * Kinds of node in the tree: modules, axis and IO groups with their items, point groups, points
 * and point axes.
 */
namespace Plugin.Platform.Point.Views;

public enum TreeNodeKind
{
    Module,
    AxisGroup,
    Axis,
    InputGroup,
    InputIo,
    OutputGroup,
    OutputIo,
    PointGroup,
    Point,
    PointAxis
}
