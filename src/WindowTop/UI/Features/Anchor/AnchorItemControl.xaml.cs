/*
 * Shows one anchor: a window icon or a colored ellipse, plus a title text that is either always
 * shown or revealed by storyboards when the mouse is over the icon. LoadSizeAndIconConfiguration
 * reads the anchor settings to pick and size the icon and to choose the text mode, and it must run
 * first, because anchorIcon stays null until then and EnsureAnchorIconSize and ProcessEmphasis use
 * it. On mouse enter, IconMouseEnterHandler runs first, then AnimateShowText places the text in
 * grid column 2 or 0 and sets the scale origin; AnimateHideText shrinks it back toward the same
 * side. UpdateText caches the measured text width that the right-to-left origin uses.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using static WindowTop.Settings;
using static WindowTop.Settings.FeaturesType;
using Color = WindowTop.DataUnits.Color;

namespace WindowTop.UI.Features.Anchor
{
    /// <summary>
    /// Interaction logic for AnchorItemControl.xaml
    /// </summary>
    public partial class AnchorItemControl : UserControl
    {
        /// <summary>
        /// While true, leaving the icon does not hide the text, and LoadSizeAndIconConfiguration
        /// keeps it visible in icon-only mode; AnimateHideText resets it to false.
        /// </summary>
        public bool ShowTextAnywayAfterMouseLeave { get; set; } = false;

        /// <summary>
        /// A null icon, or ShowWindowIcon off, makes LoadSizeAndIconConfiguration fall back to the
        /// ellipse.
        /// </summary>
        public Icon ImageIcon { get; set; } = null;

        /// <summary>
        /// Set by LoadSizeAndIconConfiguration; the mouse enter and leave handlers animate text
        /// only while this is true.
        /// </summary>
        public bool ShowOnlyIconMode { get; set; }

        /// <summary>
        /// Measured width capped at MaxWidth, recomputed only when UpdateText sees a new title;
        /// SetRtlAnimation uses it as the scale origin.
        /// </summary>
        public double AnchorTextWidth { get; private set; }

        /// <summary>
        /// Call when mouse enter an icon
        /// Execute before trigger icon's text animation
        /// </summary>
        public Action<AnchorItemControl> IconMouseEnterHandler { get; set; }

        public bool IsPreviewMode = false;

        /// <summary>
        /// Width of GridLeftSide in device pixels, truncated to an int and refreshed on each size
        /// change.
        /// </summary>
        public double GridLeftSidePixelsWidth { get; private set; }

        /// <summary>
        /// Need to hide text until WindowList draw again
        /// </summary>
        public int XOffset => ShowTextAnywayAfterMouseLeave && !IsShowingTextLeftToRight ? 0 : (int)GridLeftSidePixelsWidth;

        /// <summary>
        /// Becomes true when text is made visible or a show animation starts, and false when
        /// Timeline_OnCompleted fires.
        /// </summary>
        public bool AnchorTextVisible { get; private set; }

        /// <summary>
        /// Consulted only in icon-only mode; outside it text is always laid out left to right.
        /// </summary>
        public bool TextShouldBeLeftToRight { get; set; } = true;

        /// <summary>
        /// whether is showing text from left to right
        /// </summary>
        public bool IsShowingTextLeftToRight { get; private set; } = true;

        /// <summary>
        /// ProcessEmphasis compares against this to skip rebuilding the brush when the color is
        /// unchanged.
        /// </summary>
        public Color AnchorColor { get; set; } = Values.Features.Anchor.RegularColor;

        /// <summary>
        /// Guards the storyboards so each hover runs the show and the hide once: AnimateShowText
        /// returns if already showing, AnimateHideText returns if not.
        /// </summary>
        private bool showingTextAnimation = false;

        private Storyboard mouseEnterStoryboard;

        private Storyboard mouseLeaveStoryboard;

        public AnchorItemControl()
        {
            InitializeComponent();
            // Needs the named elements created by InitializeComponent, so it must follow it.
            SetAnchorColor(AnchorColor);

            mouseEnterStoryboard = FindResource("MouseEnterStoryboard") as Storyboard;
            mouseLeaveStoryboard = FindResource("MouseLeaveStoryboard") as Storyboard;
        }

        /// <summary>
        /// Whichever of WindowIcon and EllipseIcon is currently shown.
        /// </summary>
        private FrameworkElement anchorIcon;

        public void LoadSizeAndIconConfiguration()
        {
            if (Values.Features.Anchor.ShowWindowIcon && ImageIcon != null)
            {
                if (WindowIcon.Visibility != Visibility.Visible)
                {
                    EllipseIcon.Visibility = Visibility.Collapsed;
                    WindowIcon.Visibility = Visibility.Visible;
                }

                // save memory
                if (WindowIcon.Source == null)
                {
                    // The bitmap is built only once; a later change of ImageIcon keeps the
                    // existing Source.
                    WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(ImageIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                anchorIcon = WindowIcon;
            }
            else
            {
                if (EllipseIcon.Visibility != Visibility.Visible)
                {
                    WindowIcon.Visibility = Visibility.Collapsed;
                    EllipseIcon.Visibility = Visibility.Visible;
                }

                anchorIcon = EllipseIcon;
            }

            // Base size from settings; ProcessEmphasis may enlarge it afterwards.
            anchorIcon.Width = Values.Features.Anchor.IconSize;
            anchorIcon.Height = Values.Features.Anchor.IconSize;

            // Need to show text in mouse over
            ShowOnlyIconMode = Values.Features.Anchor.ShowWindowIcon && Values.Features.Anchor.ShowOnlyWindowIcon;
            if (ShowOnlyIconMode)
            {
                // Just hide anchor text, because text become invisible already
                // Avoid collapse when opening, need fixed text width
                if (!ShowTextAnywayAfterMouseLeave)
                {
                    // Text pinned by ShowTextAnywayAfterMouseLeave stays visible.
                    AnchorTextElement.Visibility = Visibility.Collapsed;
                    AnchorTextVisible = false;
                }
            }
            else
            {
                // Stopping both storyboards removes their animated values, so a half-run hover
                // animation cannot keep the permanent text hidden or shrunk.
                mouseLeaveStoryboard.Stop();
                mouseEnterStoryboard.Stop();
                EnsureLtrText();
                AnchorTextElement.Visibility = Visibility.Visible;
                AnchorTextVisible = true;
            }

            // These limits also bound CalculateAnchorTextWidth, but AnchorTextWidth is recomputed
            // only when the title changes.
            AnchorTextElement.MaxHeight = Values.Features.Anchor.MaxHighest;
            AnchorTextElement.MaxWidth = Values.Features.Anchor.MaxWidth;
            AnchorTextElement.FontSize = Values.Features.Anchor.TextFontSize;
        }

        public void SetAnchorTextVisible(Visibility visibility)
        {
            if (AnchorTextElement.Visibility == visibility)
            {
                return;
            }

            AnchorTextElement.Visibility = visibility;
            AnchorTextVisible = visibility == Visibility.Visible;
        }

        public void SetAnchorColor(Color color)
        {
            AnchorColor = color;
            var brush = new SolidColorBrush(color.AsWindowsMediaColor());
            EllipseIcon.Fill = brush;
            AnchorTextElement.Fill = brush;
        }
        /// <summary>
        /// anchorCount acts as a zero-based rank. ByColor highlights ranks below
        /// ColorEmphasis.AnchorsCount: with 3, ranks 0, 1 and 2 get HighlightColor. BySize uses (N
        /// - rank + 1) / (N + 1) * IconExtraScale: with N = 3 and scale 1.5, rank 0 gives 1.5 times
        /// IconSize, rank 2 gives 0.75, which falls back to IconSize, so icons never shrink below
        /// the base size.
        /// </summary>
        public void ProcessEmphasis(int anchorCount, bool force = false)
        {
            Color newColor;
            int? size;
            switch (Values.Features.Anchor.EmphasisMethod)
            {
                case AnchorFeatureType.EmphasisMethodType.ByColor:
                    newColor = (anchorCount + 1) <= Values.Features.Anchor.ColorEmphasis.AnchorsCount ? Values.Features.Anchor.ColorEmphasis.HighlightColor : Values.Features.Anchor.RegularColor;
                    size = Values.Features.Anchor.IconSize;
                    break;
                case AnchorFeatureType.EmphasisMethodType.BySize:
                    var sizeRatio = (1.0 * (Values.Features.Anchor.SizeEmphasis.AnchorsCount - anchorCount + 1)) / (Values.Features.Anchor.SizeEmphasis.AnchorsCount + 1);
                    sizeRatio *= Values.Features.Anchor.SizeEmphasis.IconExtraScale;
                    if (sizeRatio >= 1)
                    {
                        size = (int)(Values.Features.Anchor.IconSize * sizeRatio);
                    }
                    else
                    {
                        size = Values.Features.Anchor.IconSize;
                    }
                    newColor = Values.Features.Anchor.RegularColor;
                    break;
                default:
                    newColor = Values.Features.Anchor.RegularColor;
                    size = Values.Features.Anchor.IconSize;
                    break;
            }

            // A null color from settings leaves the current color in place.
            if (newColor != null)
            {
                if (force || !newColor.Equals(AnchorColor))
                {
                    SetAnchorColor(newColor);
                }
            }

            if (size != null)
            {
                EnsureAnchorIconSize(size.Value, force);
            }
        }
        /// <summary>
        /// Stops the enter storyboard so it cannot fight the leave storyboard, then picks the same
        /// scale origin as the show did, so text shrinks toward the side it grew from.
        /// </summary>
        public void AnimateHideText(bool force = false)
        {
            if (!showingTextAnimation)
            {
                return;
            }
            mouseEnterStoryboard.Stop();

            // Outside icon-only mode the direction is always left to right.
            if (TextShouldBeLeftToRight || !ShowOnlyIconMode)
            {
                SetLtrAnimation();
            }
            else
            {
                SetRtlAnimation();
            }
            mouseLeaveStoryboard.Begin();
            showingTextAnimation = false;
            ShowTextAnywayAfterMouseLeave = false;
        }
        /// <summary>
        /// AnchorTextVisible is set at the start of the animation, not when it ends.
        /// </summary>
        public void AnimateShowText()
        {
            if (showingTextAnimation)
            {
                return;
            }

            if (TextShouldBeLeftToRight || !ShowOnlyIconMode)
            {
                EnsureLtrText();
                SetLtrAnimation();
            }
            else
            {
                EnsureRtlText();
                SetRtlAnimation();
            }
            mouseEnterStoryboard.Begin();
            showingTextAnimation = true;
            AnchorTextVisible = true;
        }
        /// <summary>
        /// The tooltip carries the full title because the text element is clipped at MaxWidth and
        /// MaxHeight.
        /// </summary>
        public void UpdateText(string title)
        {
            if (title == AnchorTextElement.Text)
            {
                return;
            }
            AnchorTextElement.Text = title;
            AnchorTextElement.ToolTip = title;
            AnchorTextWidth = CalculateAnchorTextWidth();
        }
        /// <summary>
        /// Measures left to right with the element's font at one pixel per DIP, then caps at
        /// MaxWidth: text measuring 180 with MaxWidth 150 returns 150.
        /// </summary>
        private double CalculateAnchorTextWidth()
        {
            var ft = new FormattedText(
                    AnchorTextElement.Text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(AnchorTextElement.FontFamily, AnchorTextElement.FontStyle, AnchorTextElement.FontWeight, AnchorTextElement.FontStretch),
                    AnchorTextElement.FontSize,
                    System.Windows.Media.Brushes.Black, new NumberSubstitution(), 1)
            {
                MaxTextHeight = AnchorTextElement.MaxHeight,
                MaxTextWidth = AnchorTextElement.MaxWidth,
                Trimming = TextTrimming.None
            };
            return ft.Width > AnchorTextElement.MaxWidth ? AnchorTextElement.MaxWidth : ft.Width;
        }
        private void SetLtrAnimation()
        {
            AnchorTextScaleTransform.CenterX = 0;
        }
        private void SetRtlAnimation()
        {
            // Scales from the text's right edge, so right-to-left text grows leftward.
            AnchorTextScaleTransform.CenterX = AnchorTextWidth;
        }
        public void EnsureLtrText()
        {
            if (IsShowingTextLeftToRight)
            {
                return;
            }
            // The flag makes repeated calls skip setting the column again; EnsureRtlText mirrors
            // this with column 0.
            Grid.SetColumn(AnchorTextElement, 2);
            IsShowingTextLeftToRight = true;
        }
        public void EnsureRtlText()
        {
            if (!IsShowingTextLeftToRight)
            {
                return;
            }
            Grid.SetColumn(AnchorTextElement, 0);
            IsShowingTextLeftToRight = false;
        }
        /// <summary>
        /// The container stays square and never shorter than the text: newSize 16 with text 20 high
        /// gives a 20 container and a 16 icon. ActualHeight is 0 before layout, so early calls
        /// always apply sizes; the 0.1 tolerance skips reassigning for tiny differences.
        /// </summary>
        public void EnsureAnchorIconSize(int newSize, bool force = false)
        {
            double newContainerLen = newSize;

            // when image is lower than text
            if (newContainerLen < AnchorTextElement.ActualHeight)
            {
                newContainerLen = AnchorTextElement.ActualHeight;
            }

            // change container size to larger than icon
            if (force || Math.Abs(newContainerLen - IconContainer.ActualHeight) > 0.1)
            {
                IconContainer.Height = IconContainer.Width = newContainerLen;
            }

            // change icon size
            if (force || Math.Abs(newSize - anchorIcon.ActualHeight) > 0.1)
            {
                anchorIcon.Height = anchorIcon.Width = newSize;
            }
        }
        private void IconContainer_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // In icon-only mode, pinned text survives the mouse leaving.
            if (!ShowOnlyIconMode || ShowTextAnywayAfterMouseLeave)
            {
                return;
            }

            AnimateHideText();
        }
        private void IconContainer_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (!ShowOnlyIconMode)
            {
                return;
            }
            // Runs before AnimateShowText, so the handler can still change TextShouldBeLeftToRight
            // for this hover.
            IconMouseEnterHandler?.Invoke(this);
            AnimateShowText();
        }
        private void Timeline_OnCompleted(object sender, EventArgs e)
        {
            AnchorTextVisible = false;
        }
        public void AnchorItemControl_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Converts DIPs to device pixels: 24 DIP at a scalar of 1.5 gives 36.
            GridLeftSidePixelsWidth = (int)(GridLeftSide.ActualWidth * WpfHelpers.DpiScalar);
        }

    }
}
