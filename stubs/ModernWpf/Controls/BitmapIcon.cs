// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System;
using System.Windows;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    /// <summary>
    /// The program gives no image source, so this draws a downward chevron filled with Foreground,
    /// centred in a square that fits the control. It takes mouse clicks over its whole area: in a
    /// layered window, Windows passes the mouse through pixels of alpha 0, so the background is
    /// all but transparent (alpha 1).
    /// </summary>
    public class BitmapIcon : IconElement
    {
        private static readonly Brush HitTestableBackground = CreateHitTestableBackground();

        private static Brush CreateHitTestableBackground()
        {
            var brush = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            brush.Freeze();
            return brush;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var bounds = new Rect(RenderSize);
            drawingContext.DrawRectangle(HitTestableBackground, null, bounds);

            var side = Math.Min(bounds.Width, bounds.Height);
            if (side <= 0)
                return;

            var left = (bounds.Width - side) / 2;
            var top = (bounds.Height - side) / 2;

            // A V-shaped band, given in fractions of the square's side.
            var points = new[]
            {
                new Point(0, 0.2), new Point(0.5, 0.6), new Point(1, 0.2),
                new Point(1, 0.4), new Point(0.5, 0.8), new Point(0, 0.4)
            };

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(Scale(points[0], left, top, side), true, true);
                for (var i = 1; i < points.Length; i++)
                    context.LineTo(Scale(points[i], left, top, side), false, false);
            }
            geometry.Freeze();

            drawingContext.DrawGeometry(Foreground, null, geometry);
        }

        private static Point Scale(Point point, double left, double top, double side)
        {
            return new Point(left + point.X * side, top + point.Y * side);
        }
    }
}
