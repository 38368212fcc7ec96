// Stand-in for the ColorPicker library (not served here): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ColorPicker
{
    /// <summary>
    /// A swatch of SelectedColor; a click opens a popup with red, green, blue and alpha sliders.
    /// Every change of SelectedColor, from the sliders or from code, raises ColorChanged.
    /// The look is in Themes/Generic.xaml.
    /// </summary>
    [TemplatePart(Name = "PART_Swatch", Type = typeof(Border))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_Preview", Type = typeof(Border))]
    [TemplatePart(Name = "PART_Red", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_Green", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_Blue", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_Alpha", Type = typeof(Slider))]
    public class PortableColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(PortableColorPicker),
                                        new PropertyMetadata(Colors.Black, OnSelectedColorChanged));

        public static readonly RoutedEvent ColorChangedEvent =
            EventManager.RegisterRoutedEvent("ColorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(PortableColorPicker));

        private Border swatch;
        private Popup popup;
        private Border preview;
        private Slider redSlider;
        private Slider greenSlider;
        private Slider blueSlider;
        private Slider alphaSlider;

        /// <summary>
        /// Set while the sliders are moved to match SelectedColor, so that their changes are not
        /// taken as a pick.
        /// </summary>
        private bool updatingSliders;

        static PortableColorPicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PortableColorPicker),
                                                     new FrameworkPropertyMetadata(typeof(PortableColorPicker)));
        }

        public Color SelectedColor
        {
            get => (Color) GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public event RoutedEventHandler ColorChanged
        {
            add => AddHandler(ColorChangedEvent, value);
            remove => RemoveHandler(ColorChangedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            swatch = (Border) GetTemplateChild("PART_Swatch");
            popup = (Popup) GetTemplateChild("PART_Popup");
            preview = (Border) GetTemplateChild("PART_Preview");
            redSlider = (Slider) GetTemplateChild("PART_Red");
            greenSlider = (Slider) GetTemplateChild("PART_Green");
            blueSlider = (Slider) GetTemplateChild("PART_Blue");
            alphaSlider = (Slider) GetTemplateChild("PART_Alpha");

            swatch.MouseLeftButtonDown += Swatch_MouseLeftButtonDown;
            foreach (var slider in new[] { redSlider, greenSlider, blueSlider, alphaSlider })
                slider.ValueChanged += Slider_ValueChanged;

            ShowColor();
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (PortableColorPicker) d;
            picker.ShowColor();
            picker.RaiseEvent(new RoutedEventArgs(ColorChangedEvent, picker));
        }

        /// <summary>
        /// Paints the swatch and the preview with SelectedColor and moves the sliders to it; before
        /// the template is applied there is nothing to show it on.
        /// </summary>
        private void ShowColor()
        {
            if (swatch == null)
                return;

            var color = SelectedColor;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            swatch.Background = preview.Background = brush;

            updatingSliders = true;
            redSlider.Value = color.R;
            greenSlider.Value = color.G;
            blueSlider.Value = color.B;
            alphaSlider.Value = color.A;
            updatingSliders = false;
        }

        private void Swatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On press, not release: the press that closes the open popup is taken by the popup, so
            // it does not reopen it.
            popup.IsOpen = true;
            e.Handled = true;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The sliders are the picker's own parts: their event does not reach the program's handlers.
            e.Handled = true;

            if (updatingSliders)
                return;

            SelectedColor = Color.FromArgb((byte) alphaSlider.Value, (byte) redSlider.Value,
                                           (byte) greenSlider.Value, (byte) blueSlider.Value);
        }
    }
}
