/*
 * Side a window prefers to be placed on; None is zero, the default, and Any names the same value.
 */
namespace WindowTop.UI.Features.AutoMove
{
    public enum PreferredLocation
    {
        None = 0,
        Any = None,
        Left = 1,
        Right = 2
    }
}
