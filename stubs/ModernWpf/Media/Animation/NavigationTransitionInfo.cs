// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
namespace ModernWpf.Media.Animation
{
    /// <summary>
    /// Names the page transition for Frame.Navigate; the stand-in shows pages without animation.
    /// </summary>
    public abstract class NavigationTransitionInfo
    {
    }

    public class EntranceNavigationTransitionInfo : NavigationTransitionInfo
    {
    }
}
