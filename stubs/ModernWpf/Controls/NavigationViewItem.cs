// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModernWpf.Controls
{
    /// <summary>
    /// An entry of the NavigationView pane: an optional Icon before the Content, highlighted while
    /// selected. The look is in Themes/Generic.xaml.
    /// </summary>
    public class NavigationViewItem : ContentControl
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(IconElement), typeof(NavigationViewItem),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(NavigationViewItem),
                                        new PropertyMetadata(false, OnIsSelectedChanged));

        static NavigationViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem),
                                                     new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
        }

        public IconElement Icon
        {
            get => (IconElement) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Setting it selects the item without raising ItemInvoked.
        /// </summary>
        public bool IsSelected
        {
            get => (bool) GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// The NavigationView whose pane holds this item.
        /// </summary>
        internal NavigationView Owner { get; set; }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (NavigationViewItem) d;
            if ((bool) e.NewValue)
                item.Owner?.OnItemSelected(item);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            Owner.OnItemClicked(this);
            e.Handled = true;
        }
    }
}
