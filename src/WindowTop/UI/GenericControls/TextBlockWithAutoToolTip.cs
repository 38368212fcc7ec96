using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WindowTop.UI.GenericControls;

/// <summary>
/// TextBlock that shows its full text in a tooltip when the text is trimmed
/// </summary>
public class TextBlockWithAutoToolTip : TextBlock
{
    /// Bind the TextBlock's Text property to the ToolTip's Text property. 
    protected override void OnInitialized(EventArgs e)
    {    // You can do this in XAML too.

        var textBlock = new TextBlock();
        textBlock.TextWrapping = TextWrapping.WrapWithOverflow;

        // Bind the TextBlock.Text to the ToolTip.Text
        var textBinding = GetBindingExpression(TextBlock.TextProperty);
        if (textBinding != null)
            textBlock.SetBinding(TextBlock.TextProperty, textBinding.ParentBinding);
        else
            textBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this });

        var stackPanel = new StackPanel();
        stackPanel.Children.Add(textBlock);

        ToolTip = stackPanel;

        base.OnInitialized(e);
    }

    /// Only show the tooltip when the text is clipped
    protected override void OnToolTipOpening(ToolTipEventArgs e)
    {
        if (TextTrimming == TextTrimming.None) {
            return;
        }

        e.Handled = !IsTextTrimmed();
    }

    /// Check whether the text needs more width than is available
    private bool IsTextTrimmed()
    {
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return (ActualWidth < DesiredSize.Width);
    }
}
