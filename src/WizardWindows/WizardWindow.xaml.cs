/*
 * Hosts a list of Page objects in one frame and lets the user step through them with back and
 * next, ending on a finish button. The constructor stores the pages and sets which buttons show.
 * Loaded then navigates to the current page and sizes the scroll area. The navigation handlers
 * share the currentPage index: each one moves it, navigates the frame and refreshes the buttons,
 * in that order. Pages must be set before the window loads, because the default constructor leaves
 * the list null.
 */
using SourceChord.FluentWPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace WizardWindows
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : AcrylicWindow
    {
        private bool isFinished = false;
        private List<Page> pages;
        private int currentPage = 0;

        public bool GetIsFinished()
        {
            return isFinished;
        }

        public void SetIsFinished(bool value)
        {
            isFinished = value;
        }

        public List<Page> GetPages()
        {
            return pages;
        }

        public void SetPages(List<Page> value)
        {
            pages = value;
        }

        public double ScrollViewerHeight
        {
            get { return (double)GetValue(ScrollViewerHeightProperty); }
            set { SetValue(ScrollViewerHeightProperty, value); }
        }

        public static readonly DependencyProperty ScrollViewerHeightProperty =
            DependencyProperty.Register("ScrollViewerHeight", typeof(double), typeof(WizardWindow), new PropertyMetadata(0.0));

        public WizardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null list becomes an empty one so the button logic can count it, but an empty list
        /// still fails once Loaded navigates to index zero.
        /// </summary>
        public WizardWindow(string title, List<Page> Pages = null) : this()
        {
            this.Title.Text = title;
            this.SetPages(Pages ?? new List<Page>());
            UpdateNavigationButtons();
        }

        private void Window_Closed(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void AcrylicWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// With three pages, index 0 hides Back and shows Next, while index 2 shows Back, collapses
        /// Next and so shows Finish. Back is Hidden rather than Collapsed, so it keeps its layout
        /// space.
        /// </summary>
        public void UpdateNavigationButtons()
        {
            this.BackButton.Visibility = currentPage > 0 ? Visibility.Visible : Visibility.Hidden;
            this.NextButton.Visibility = currentPage + 1 < GetPages().Count ? Visibility.Visible : Visibility.Collapsed;
            this.FinishButton.Visibility = NextButton.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AcrylicWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.RefreshPage();
            this.UpdateScrollViewerHeight();
        }

        private void RefreshPage()
        {
            this.ContentFrame.Navigate(GetPages()[this.currentPage]);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage == 0)
            {
                return;
            }
            currentPage--;
            RefreshPage();
            UpdateNavigationButtons();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage + 1 >= GetPages().Count)
            {
                return;
            }
            currentPage++;
            RefreshPage();
            UpdateNavigationButtons();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetIsFinished(true);
            this.Close();
        }

        public void UpdateScrollViewerHeight()
        {
            Point topContainerPosition = this.TopContainer.TranslatePoint(new Point(0, 0), this);
            Point scrollViewerPosition = this.ContentFrame.TranslatePoint(new Point(0, 0), this);
            Point buttonsSectionPosition = this.ButtonsSection.TranslatePoint(new Point(0, 0), this);
            // For example, buttons at Y=400, the frame at 80 and the top container at 10 give a
            // height of 310. The value is recomputed whenever the frame resizes.
            this.ScrollViewerHeight = buttonsSectionPosition.Y - scrollViewerPosition.Y - topContainerPosition.Y;
        }

        /// <summary>
        /// Applies the flag to whichever button ends the current page: Finish on the last page,
        /// otherwise Next together with its text and icon.
        /// </summary>
        public void SetNavigationEnabled(bool state)
        {
            if (currentPage + 1 == GetPages().Count)
            {
                this.FinishButton.IsEnabled = state;
            }
            else
            {
                this.NextButton.IsEnabled = this.NextBtnText.IsEnabled = this.NextBtnIcon.IsEnabled = state;
            }
        }

        private void ContentFrame_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateScrollViewerHeight();
        }
    }
}
