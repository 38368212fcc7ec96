/*
 * Draws a coloured, click-through border window around a pinned window, styled from the SetTop
 * highlight settings. The constructor applies the settings, creates the native handle and adds
 * extended styles. UpdateBorderSettings and the corner methods restyle it afterwards, and
 * IsRoundedBorder records which corner style is current.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WindowTop.Helpers;
using WindowTop.Settings;
using static WindowTop.Helpers.Win32Native;

namespace WindowTop.UI.Features.HighlighterBox
{
    public partial class HighlighterBox : Window
    {
        public IntPtr Hwnd { get; private set; } = IntPtr.Zero;
        public bool IsRoundedBorder { get; private set; } = false;

        public HighlighterBox()
        {
            InitializeComponent();
            UpdateBorderSettings();

            // EnsureHandle creates the native window before it is shown, so the extended styles
            // below can be set right away.
            Hwnd = new WindowInteropHelper(this).EnsureHandle();

            // add transparency flags
            var extendedStyle = Win32Wrapper.GetWindowExStyle(Hwnd);
            // WS_EX_TRANSPARENT lets mouse input pass through to the windows beneath, and
            // WS_EX_TOOLWINDOW keeps the window off the taskbar and Alt+Tab.
            Win32Wrapper.SetWindowExStyle(Hwnd, extendedStyle | WindowExStyles.WS_EX_TRANSPARENT | WindowExStyles.WS_EX_TOOLWINDOW);
        }

        public void UpdateBorderSettings()
        {
            Border.BorderBrush = new SolidColorBrush(Values.Features.SetTop.HighLightColor.AsWindowsMediaColor());
            Border.BorderThickness = new Thickness(Values.Features.SetTop.BorderThickness);
        }

        public void SetRoundedBorder()
        {
            Border.CornerRadius = new CornerRadius(8);
            IsRoundedBorder = true;
        }

        public void SetSquareBorder()
        {
            Border.CornerRadius = new CornerRadius(0);
            IsRoundedBorder = false;
        }
    }
}
