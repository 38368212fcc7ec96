/*
 * Names the four screen edges; Left is zero, the default value.
 */
namespace ScreenEdges
{
    public enum ScreenEdge
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3
    }
}
