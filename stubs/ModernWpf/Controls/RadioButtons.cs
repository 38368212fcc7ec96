// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Lists its RadioButton children one under another; as their common logical parent it makes them
    /// one group. Disabling it disables them.
    /// </summary>
    public class RadioButtons : ItemsControl
    {
    }
}
