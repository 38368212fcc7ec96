// Stand-in for the ModernWpfUI library (not served here): only the members this program calls.
using System;
using System.Windows.Navigation;
using ModernWpf.Media.Animation;

namespace ModernWpf.Controls
{
    /// <summary>
    /// A WPF Frame without its navigation bar that can also navigate to a page type.
    /// </summary>
    public class Frame : System.Windows.Controls.Frame
    {
        public Frame()
        {
            NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }

        /// <summary>
        /// Creates the page with its parameterless constructor and shows it; the transition is not played.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter, NavigationTransitionInfo infoOverride)
        {
            var page = Activator.CreateInstance(sourcePageType);

            return base.Navigate(page, parameter);
        }
    }
}
