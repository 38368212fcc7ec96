// Stand-in for the FluentWPF library (not served here): only the members this program calls.
using System.Windows;

namespace SourceChord.FluentWPF
{
    /// <summary>
    /// A plain Window; the acrylic blur is left out.
    /// </summary>
    public class AcrylicWindow : Window
    {
    }
}
