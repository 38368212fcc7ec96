/*
 * A TextBlock whose tooltip opens only when its trimmed text does not fit. On initialization it
 * builds a wrapping copy of the text as the tooltip. When the tooltip is about to open, it
 * measures the text at unlimited size and cancels the tooltip if the text fits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace App.Controls;

public class TrimmedTextBlock : TextBlock
{
  protected override void OnInitialized(EventArgs e)
  {
	var textBlock = new TextBlock();
	textBlock.TextWrapping = TextWrapping.Wrap;
	// A binding already set on Text at initialization is copied; otherwise the copy is bound to
	// this Text, so literal text reaches the tooltip too.
	var bindingExpression = this.GetBindingExpression(TextProperty);
	if (bindingExpression != null)
	{
	  textBlock.SetBinding(TextProperty, bindingExpression.ParentBinding);
	}
	else
	{
	  textBlock.SetBinding(TextProperty, new Binding(nameof(Text)) { Source = this });
	}
	var stackPanel = new StackPanel();
	stackPanel.Children.Add(textBlock);
	this.ToolTip = stackPanel;
	base.OnInitialized(e);
  }

  protected override void OnToolTipOpening(ToolTipEventArgs e)
  {
    // With no trimming the tooltip always opens.
    if (TextTrimming != TextTrimming.None)
    {
      e.Handled = !IsTextTrimmed();
    }
  }

  private bool IsTextTrimmed()
  {
    // At unlimited size the desired width is the full single-line width. For example, ActualWidth
    // 120 and desired width 180 count as trimmed.
    Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    return ActualWidth < DesiredSize.Width;
  }
}
