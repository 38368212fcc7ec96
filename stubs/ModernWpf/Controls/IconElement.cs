// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Base of the icons; Foreground is the brush the icon is drawn with.
    /// </summary>
    public abstract class IconElement : FrameworkElement
    {
        public static readonly DependencyProperty ForegroundProperty =
            TextElement.ForegroundProperty.AddOwner(
                typeof(IconElement),
                new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                                              FrameworkPropertyMetadataOptions.Inherits |
                                              FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Foreground
        {
            get => (Brush) GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }
    }
}
