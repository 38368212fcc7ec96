// Stand-in for the FluentWPF library (not served here): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SourceChord.FluentWPF
{
    /// <summary>
    /// A Popup whose content sits on a plain window-coloured surface (a bare Popup would show black
    /// behind content that has no background); the acrylic blur is left out.
    /// </summary>
    public class AcrylicPopup : Popup
    {
        private readonly Border surface = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = SystemColors.ActiveBorderBrush,
            BorderThickness = new Thickness(1)
        };

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The content given to the popup is moved onto the surface, which becomes the popup's child.
            if (e.Property == ChildProperty && e.NewValue != null && e.NewValue != surface)
            {
                var content = (UIElement) e.NewValue;
                Child = surface;
                surface.Child = content;
            }
        }
    }
}
