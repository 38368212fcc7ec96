/*
 * Hosts the anchor configuration control in an acrylic window, closing the window when the
 * control's close button is pressed and dragging it from its top strip.
 */
#nullable disable
using System.Windows;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Settings.Views.Windows.FeaturesView;

public partial class AnchorsConfigurationsWindow : AcrylicWindow
{
    public AnchorsConfigurationsWindow()
    {
        InitializeComponent();
        MainControl.CloseButton.MouseLeftButtonDown += CloseButton_OnMouseLeftButtonDown;
    }

    private void AnchorsConfigurationsWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // Only presses within 50 units of the window's top start a drag.
        if (p.Y > 50) return;
        DragMove();
    }

    private void CloseButton_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }
}
