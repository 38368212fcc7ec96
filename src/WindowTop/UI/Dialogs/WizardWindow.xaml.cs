/*
 * Multi-page wizard that shows one Page at a time in a frame and tracks the current page in
 * pageIndex. Back and Next move the index, load that page and refresh the buttons, while Finish
 * sets IsFinished and closes. Pages must be assigned before the button update or the load handler
 * runs. Callers can gate progress with EnableNextOrFinishButton, and ScrollViewerHeight is
 * recomputed on load and whenever the frame resizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Dialogs {
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : AcrylicWindow {
        /// <summary>
        /// Backs ScrollViewerHeight with a default of 0 until the window has loaded and measured
        /// itself.
        /// </summary>
        public static readonly DependencyProperty scrollViewerHeightProperty =
            DependencyProperty.Register(
                nameof(ScrollViewerHeight), typeof(double), typeof(WizardWindow), new PropertyMetadata(0D));

        private int pageIndex = 0;

        public bool IsFinished { get; set; }
        public List<Page> Pages { get; set; }

        public double ScrollViewerHeight {
            get { return (double) GetValue(scrollViewerHeightProperty); }
            set { SetValue(scrollViewerHeightProperty, value); }
        }

        #region constructors

        public WizardWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// A null pages argument becomes an empty list. The buttons are set up at once, so a
        /// single-page wizard shows Finish and no Next.
        /// </summary>
        public WizardWindow(string title, List<Page> pages = null) : this() {
            Title.Text = title;
            Pages      = pages ?? new List<Page>();
            UpdateNextBackButtons();
        }
        #endregion

        #region events

        #region view events

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) {
            Close();
        }

        private void TrialExpiredMessage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        public void UpdateNextBackButtons() {
            // Back is Hidden rather than Collapsed, so it keeps its layout slot and the other
            // buttons don't shift.
            BackButton.Visibility = pageIndex > 0
                                        ? Visibility.Visible
                                        : Visibility.Hidden;

            NextButton.Visibility = pageIndex + 1 < Pages.Count
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;

            // Finish shows exactly when Next is collapsed. With 3 pages, index 2 gives 3 < 3,
            // which is false, so Finish replaces Next; an empty list also shows Finish.
            FinishButton.Visibility = NextButton.Visibility == Visibility.Collapsed
                                          ? Visibility.Visible
                                          : Visibility.Collapsed;
        }

        private void WizardWindow_OnLoaded(object sender, RoutedEventArgs e) {
            LoadCurrentPage();
            UpdateScrollViewerHeight();
        }

        private void LoadCurrentPage() {
            // Needs at least one page, since index 0 is read on load.
            ContentFrame.Navigate(Pages[pageIndex]);
        }

        private void BackButton_OnClick(object sender, RoutedEventArgs e) {
            if (pageIndex == 0)
                return;

            pageIndex--;
            LoadCurrentPage();
            UpdateNextBackButtons();
        }

        private void NextButton_OnClick(object sender, RoutedEventArgs e) {
            // Guards against moving past the last page even if Next is somehow clicked there.
            if (pageIndex + 1 >= Pages.Count)
                return;

            pageIndex++;
            LoadCurrentPage();
            UpdateNextBackButtons();
        }

        private void FinishButton_OnClick(object sender, RoutedEventArgs e) {
            IsFinished = true;
            Close();
        }

        public void UpdateScrollViewerHeight() {
            var topTranslatedPoint = TopContainer.TranslatePoint(new Point(0, 0), this);
            var frameTranslatedPoint = ContentFrame.TranslatePoint(new Point(0, 0), this);
            var bottomSectionTranslatedPoint = ButtonsSection.TranslatePoint(new Point(0, 0), this);

            // Subtracts the frame's and the top container's offsets from the button section's
            // offset; top at 10, frame at 60 and buttons at 400 give 400 - 60 - 10 = 330.
            ScrollViewerHeight = bottomSectionTranslatedPoint.Y - frameTranslatedPoint.Y - topTranslatedPoint.Y;
        }

        public void EnableNextOrFinishButton(bool enable) {
            // On the last page only Finish is toggled; on any other page, Next and its text and
            // icon change together.
            if (pageIndex + 1 == Pages.Count) {
                FinishButton.IsEnabled = enable;

                return;
            }

            NextButton.IsEnabled = NextBtnText.IsEnabled = NextBtnIcon.IsEnabled = enable;
        }

        private void ContentFrame_OnSizeChanged(object sender, SizeChangedEventArgs e) {
            // Keeps the height in step when the frame's size changes, for example after navigating
            // to a page of a different size.
            UpdateScrollViewerHeight();
        }
        #endregion

        #endregion
    }
}
