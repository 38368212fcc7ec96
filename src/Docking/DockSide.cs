/*
 * Side a window prefers to dock on; None is zero, the default.
 */
namespace Docking
{
    public enum DockSide
    {
        None = 0,
        Left = 1,
        Right = 2
    }
}
