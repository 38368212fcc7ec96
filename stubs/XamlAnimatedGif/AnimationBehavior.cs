// Stand-in for the XamlAnimatedGif library (not served here): only the members this program calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace XamlAnimatedGif
{
    /// <summary>
    /// SourceUri, set on an Image, loads that GIF into the Image and starts playing it.
    /// </summary>
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty =
            DependencyProperty.RegisterAttached("SourceUri", typeof(Uri), typeof(AnimationBehavior),
                                                new PropertyMetadata(null, OnSourceUriChanged));

        private static readonly DependencyProperty AnimatorProperty =
            DependencyProperty.RegisterAttached("Animator", typeof(Animator), typeof(AnimationBehavior),
                                                new PropertyMetadata(null));

        public static Uri GetSourceUri(Image image)
        {
            return (Uri) image.GetValue(SourceUriProperty);
        }

        public static void SetSourceUri(Image image, Uri value)
        {
            image.SetValue(SourceUriProperty, value);
        }

        /// <summary>
        /// The animator of the GIF shown in the Image, or null when none could be loaded.
        /// </summary>
        public static Animator GetAnimator(DependencyObject obj)
        {
            return (Animator) obj.GetValue(AnimatorProperty);
        }

        private static void OnSourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Image image))
                return;

            GetAnimator(image)?.Detach();
            image.ClearValue(AnimatorProperty);
            image.Source = null;

            var uri = (Uri) e.NewValue;
            if (uri == null)
                return;

            // A relative address such as "/Resources/a.gif" is taken from where the markup came from,
            // which resolves it to the application's resources.
            if (!uri.IsAbsoluteUri)
                uri = new Uri(BaseUriHelper.GetBaseUri(image), uri);

            var animator = Animator.Load(image, uri);
            if (animator != null)
                image.SetValue(AnimatorProperty, animator);
        }
    }
}
