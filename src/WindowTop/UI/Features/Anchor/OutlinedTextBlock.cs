/*
 * Draws a string as geometry with an outline: text is laid out into a cached FormattedText, turned
 * into a cached Geometry, then drawn twice, first stroked with a pen and then filled. Text changes
 * drop both caches; font and layout changes update the existing FormattedText in place and drop
 * only the geometry; stroke changes rebuild the pen. Layout passes set the text's width and height
 * limits, and arrange drops the geometry so the next render uses the final wrap width.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace WindowTop.UI.Features.Anchor;

[ContentPropertyAttribute("Text")]
public class OutlinedTextBlock : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Stroke and StrokeThickness both go to OnStrokeChanged, because the Pen copies the two values
    /// and must be rebuilt.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender, OnStrokeChanged));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, OnStrokeChanged));

    /// <summary>
    /// The font properties reuse TextElement's properties but add a callback that reapplies them to
    /// the cached FormattedText.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty FontStretchProperty = TextElement.FontStretchProperty.AddOwner(typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    /// <summary>
    /// Defaults to null; EnsureFormattedText lays out null as an empty string.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnTextChanged));

    public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty TextDecorationsProperty = DependencyProperty.Register("TextDecorations", typeof(TextDecorationCollection), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    /// <summary>
    /// NoWrap is the default and limits layout to a single line.
    /// </summary>
    public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(TextWrapping.NoWrap, OnFormattedTextUpdated));

    /// <summary>
    /// Null until the first measure, arrange or render needs it, and set back to null whenever Text
    /// changes.
    /// </summary>
    private FormattedText? formattedText;

    /// <summary>
    /// Built lazily at render and dropped by any change that alters layout.
    /// </summary>
    private Geometry? textGeometry;

    /// <summary>
    /// Rebuilt on each stroke change; the constructor creates it so OnRender never sees it unset.
    /// </summary>
    private Pen strokePen;

    public Brush Fill
    {
        get
        {
            return (Brush)GetValue(FillProperty);
        }
        set
        {
            SetValue(FillProperty, value);
        }
    }

    public FontFamily FontFamily
    {
        get
        {
            return (FontFamily)GetValue(FontFamilyProperty);
        }
        set
        {
            SetValue(FontFamilyProperty, value);
        }
    }

    [TypeConverterAttribute(typeof(FontSizeConverter))]
    public double FontSize
    {
        get
        {
            return (double)GetValue(FontSizeProperty);
        }
        set
        {
            SetValue(FontSizeProperty, value);
        }
    }

    public FontStretch FontStretch
    {
        get
        {
            return (FontStretch)GetValue(FontStretchProperty);
        }
        set
        {
            SetValue(FontStretchProperty, value);
        }
    }

    public FontStyle FontStyle
    {
        get
        {
            return (FontStyle)GetValue(FontStyleProperty);
        }
        set
        {
            SetValue(FontStyleProperty, value);
        }
    }

    public FontWeight FontWeight
    {
        get
        {
            return (FontWeight)GetValue(FontWeightProperty);
        }
        set
        {
            SetValue(FontWeightProperty, value);
        }
    }

    public Brush Stroke
    {
        get
        {
            return (Brush)GetValue(StrokeProperty);
        }
        set
        {
            SetValue(StrokeProperty, value);
        }
    }

    public double StrokeThickness
    {
        get
        {
            return (double)GetValue(StrokeThicknessProperty);
        }
        set
        {
            SetValue(StrokeThicknessProperty, value);
        }
    }

    public string Text
    {
        get
        {
            return (string)GetValue(TextProperty);
        }
        set
        {
            SetValue(TextProperty, value);
        }
    }

    public TextAlignment TextAlignment
    {
        get
        {
            return (TextAlignment)GetValue(TextAlignmentProperty);
        }
        set
        {
            SetValue(TextAlignmentProperty, value);
        }
    }

    public TextDecorationCollection TextDecorations
    {
        get
        {
            return (TextDecorationCollection)GetValue(TextDecorationsProperty);
        }
        set
        {
            SetValue(TextDecorationsProperty, value);
        }
    }

    public TextTrimming TextTrimming
    {
        get
        {
            return (TextTrimming)GetValue(TextTrimmingProperty);
        }
        set
        {
            SetValue(TextTrimmingProperty, value);
        }
    }

    public TextWrapping TextWrapping
    {
        get
        {
            return (TextWrapping)GetValue(TextWrappingProperty);
        }
        set
        {
            SetValue(TextWrappingProperty, value);
        }
    }

    private void UpdatePen()
    {
        // Round caps and joins keep the outline rounded at sharp glyph corners instead of mitred
        // spikes.
        strokePen = new Pen(Stroke, StrokeThickness)
        {
            DashCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round
        };
        InvalidateVisual();
    }

    private static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as OutlinedTextBlock)?.UpdatePen();
    }

    public OutlinedTextBlock()
    {
        UpdatePen();
        // Starts with an empty collection instead of null; formattedText is still null here, so
        // the callback changes nothing.
        TextDecorations = [];
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        EnsureGeometry();
        // The pen is centred on the glyph outline, so the later fill hides its inner half: a
        // thickness of 4 shows about 2 outside.
        drawingContext.DrawGeometry(null, strokePen, textGeometry);
        drawingContext.DrawGeometry(Fill, null, textGeometry);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        EnsureFormattedText();
        double width = constraint.Width;
        double height = constraint.Height;
        // An infinite constraint width is capped at a finite maximum, and a zero height is raised
        // to 0.0001.
        formattedText.MaxTextWidth = Math.Min(3.579139E+06, width);
        formattedText.MaxTextHeight = Math.Max(0.0001, height);
        // Rounds up so fractional glyph extents are not clipped: 57.3 × 15.96 becomes 58 × 16.
        return new Size(Math.Ceiling(formattedText.Width), Math.Ceiling(formattedText.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        EnsureFormattedText();
        // The final width is used without the measure cap, and the geometry is dropped so the next
        // render uses this wrap width.
        formattedText.MaxTextWidth = finalSize.Width;
        formattedText.MaxTextHeight = Math.Max(0.0001, finalSize.Height);
        textGeometry = null;
        return finalSize;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        OutlinedTextBlock textBlock = (OutlinedTextBlock)d;
        // The text of a FormattedText is fixed at construction, so a new one must be built.
        textBlock.formattedText = null;
        textBlock.textGeometry = null;
        textBlock.InvalidateMeasure();
        textBlock.InvalidateVisual();
    }

    private static void OnFormattedTextUpdated(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        OutlinedTextBlock textBlock = (OutlinedTextBlock)d;
        // Updates the existing instance in place, which keeps the width and height limits set by
        // the last layout pass.
        textBlock.UpdateFormattedText();
        textBlock.textGeometry = null;
        textBlock.InvalidateMeasure();
        textBlock.InvalidateVisual();
    }

    private void EnsureFormattedText()
    {
        if (formattedText != null)
        {
            return;
        }
        // The black brush never shows, because rendering uses only the geometry, with Fill and the
        // pen.
        formattedText = new FormattedText(Text ?? "", CultureInfo.CurrentUICulture, base.FlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Black);
        UpdateFormattedText();
    }

    private void UpdateFormattedText()
    {
        if (formattedText != null)
        {
            // NoWrap allows exactly one line; any other wrapping mode allows unlimited lines.
            formattedText.MaxLineCount = ((TextWrapping == TextWrapping.NoWrap) ? 1 : int.MaxValue);
            formattedText.TextAlignment = TextAlignment;
            formattedText.Trimming = TextTrimming;
            formattedText.SetFontSize(FontSize);
            formattedText.SetFontStyle(FontStyle);
            formattedText.SetFontWeight(FontWeight);
            formattedText.SetFontFamily(FontFamily);
            formattedText.SetFontStretch(FontStretch);
            formattedText.SetTextDecorations(TextDecorations);
        }
    }

    private void EnsureGeometry()
    {
        if (textGeometry == null)
        {
            EnsureFormattedText();
            // Geometry origin is 0,0, so the text is drawn from the element's top-left corner.
            textGeometry = formattedText.BuildGeometry(new Point(0.0, 0.0));
        }
    }
}
