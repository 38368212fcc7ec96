/*
 * Names three views numbered from two, so the default value zero has no name.
 */
using FontAwesome.WPF;
using Views;

namespace Views
{
    public enum ViewKind
    {
        ExclusionsView = 2,
        ToolBarView = 3,
        FeaturesView = 4
    }
}
