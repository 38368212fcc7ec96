/*
 * Toolbar display mode whose only member, Shrink, is four; zero has no name.
 */
namespace Toolbars
{
    public enum ToolbarMode
    {
        Shrink = 4
    }
}
