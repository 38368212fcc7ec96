// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Draws one Segoe MDL2 Assets glyph in a 20 x 20 box that takes mouse clicks over its whole area.
    /// </summary>
    public class SymbolIcon : IconElement
    {
        private const double BoxSize = 20;
        private const double GlyphSize = 16;

        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register("Symbol", typeof(Symbol), typeof(SymbolIcon),
                                        new FrameworkPropertyMetadata(default(Symbol),
                                                                      FrameworkPropertyMetadataOptions.AffectsRender));

        private static readonly Typeface glyphTypeface = new Typeface("Segoe MDL2 Assets");

        public SymbolIcon()
        {
        }

        public SymbolIcon(Symbol symbol)
        {
            Symbol = symbol;
        }

        public Symbol Symbol
        {
            get => (Symbol) GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(BoxSize, BoxSize);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The transparent fill makes the whole box hit-testable, not only the glyph's strokes.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

            if (Symbol == default(Symbol))
                return;

            var text = new FormattedText(((char) (int) Symbol).ToString(), CultureInfo.InvariantCulture,
                                         FlowDirection.LeftToRight, glyphTypeface, GlyphSize, Foreground,
                                         VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var origin = new Point((RenderSize.Width - text.Width) / 2, (RenderSize.Height - text.Height) / 2);
            drawingContext.DrawText(text, origin);
        }
    }
}
