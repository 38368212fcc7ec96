// Stand-in for the FontAwesome.WPF library (not served here): only the members this program calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FontAwesome.WPF
{
    /// <summary>
    /// An Image of the icon (16 x 16 unless sized; Spinner is the only icon); with Spin set it turns
    /// once a second.
    /// </summary>
    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(FontAwesomeIcon), typeof(ImageAwesome),
                                        new PropertyMetadata(FontAwesomeIcon.Spinner));

        public static readonly DependencyProperty SpinProperty =
            DependencyProperty.Register("Spin", typeof(bool), typeof(ImageAwesome),
                                        new PropertyMetadata(false, OnSpinChanged));

        private readonly RotateTransform rotation = new RotateTransform();

        public ImageAwesome()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotation;
            Source = CreateSpinnerImage();
        }

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool Spin
        {
            get => (bool) GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var imageAwesome = (ImageAwesome) d;
            if ((bool) e.NewValue)
            {
                var turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                imageAwesome.rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
            }
            else
            {
                imageAwesome.rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        /// <summary>
        /// The spinner: eight dots on a circle, fading behind the leading one as it turns clockwise.
        /// </summary>
        private static ImageSource CreateSpinnerImage()
        {
            var drawing = new DrawingGroup();

            // A clear square keeps the picture 16 x 16 and centred on the turning point.
            var square = new RectangleGeometry(new Rect(0, 0, 16, 16));
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, square));

            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI / 4;
                var center = new Point(8 + 6 * Math.Sin(angle), 8 - 6 * Math.Cos(angle));
                var brush = new SolidColorBrush(Color.FromArgb((byte) (255 - (8 - i) % 8 * 25), 0x33, 0x33, 0x33));
                drawing.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(center, 1.6, 1.6)));
            }

            var image = new DrawingImage(drawing);
            image.Freeze();

            return image;
        }
    }
}
