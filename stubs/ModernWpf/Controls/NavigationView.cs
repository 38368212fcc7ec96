// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    /// <summary>
    /// A pane docked on the left with MenuItems and, at its bottom, the settings item; beside it the
    /// Header above the Content. A click on an item selects it and raises ItemInvoked. The pane never
    /// covers the content, so IsPaneOpen stays false and the pane events are never raised.
    /// The look is in Themes/Generic.xaml.
    /// </summary>
    public class NavigationView : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(NavigationView), new PropertyMetadata(null));

        private readonly ObservableCollection<object> menuItems = new ObservableCollection<object>();
        private readonly NavigationViewItem settingsItem;

        static NavigationView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView),
                                                     new FrameworkPropertyMetadata(typeof(NavigationView)));
        }

        public NavigationView()
        {
            settingsItem = new NavigationViewItem { Content = "Settings", Tag = "Settings", Owner = this };
            menuItems.CollectionChanged += MenuItems_CollectionChanged;
        }

        public IList MenuItems => menuItems;

        public object SettingsItem => settingsItem;

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>
        /// True only while the pane covers the content; this pane is always docked beside it.
        /// </summary>
        public bool IsPaneOpen => false;

        public event TypedEventHandler<NavigationView, NavigationViewItemInvokedEventArgs> ItemInvoked;

#pragma warning disable CS0067 // The docked pane never opens over the content or closes, so these are never raised.
        public event TypedEventHandler<NavigationView, object> PaneOpening;

        public event TypedEventHandler<NavigationView, NavigationViewPaneClosingEventArgs> PaneClosing;
#pragma warning restore CS0067

        internal void OnItemClicked(NavigationViewItem item)
        {
            item.IsSelected = true;
            ItemInvoked?.Invoke(this, new NavigationViewItemInvokedEventArgs(item));
        }

        /// <summary>
        /// Keeps one item selected: the newly selected one.
        /// </summary>
        internal void OnItemSelected(NavigationViewItem selectedItem)
        {
            foreach (var menuItem in menuItems)
            {
                if (menuItem is NavigationViewItem item && item != selectedItem)
                    item.IsSelected = false;
            }

            if (settingsItem != selectedItem)
                settingsItem.IsSelected = false;
        }

        private void MenuItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null)
                return;

            foreach (var newItem in e.NewItems)
            {
                if (newItem is NavigationViewItem item)
                    item.Owner = this;
            }
        }
    }

    public class NavigationViewItemInvokedEventArgs
    {
        public NavigationViewItemInvokedEventArgs(NavigationViewItem invokedItemContainer)
        {
            InvokedItemContainer = invokedItemContainer;
        }

        public NavigationViewItem InvokedItemContainer { get; }
    }

    public class NavigationViewPaneClosingEventArgs
    {
    }
}
