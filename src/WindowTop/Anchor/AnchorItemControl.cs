/*
 * Shows one window as a marker in a three-column grid: a square icon holder in the middle column
 * holds either the window's icon bitmap or a filled ellipse, and an outlined title sits to the
 * right or left of it. UpdateAnchorLayout reads the settings, picks which icon element is live and
 * stores it in _icon, so it must run before UpdateIconSize or UpdateEmphasis touch _icon. In
 * icon-only mode, entering the icon notifies the click handler and then plays the enter
 * storyboard, which scales the title's ScaleX from 0 to 1 over 0.2 s. Leaving plays the reverse
 * storyboard, and _isHoverAnimationActive keeps each storyboard from starting twice.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using DpiScaling;
using OutlinedText;
using WindowTop.DataUnits;
using Brushes = System.Windows.Media.Brushes;
using Color = WindowTop.DataUnits.Color;
using EmphasisMethodType = WindowTop.Settings.AnchorSettings.ClickBehavior.EmphasisMethodType;
using FlowDirection = System.Windows.FlowDirection;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace WindowTop.Anchor
{
	public partial class AnchorItemControl : UserControl
	{
		/// <summary>
		/// Tolerance for UpdateIconSize's size checks, so sizes that differ from the current
		/// ActualHeight by 0.1 or less are not reassigned.
		/// </summary>
		private const double EnoughDifferenceBetweenDoublesToBeDifferent = 0.1;

		public bool IsSelected;
		
		
		/// <summary>
		/// Set from outside; while true, OnMouseLeave does not end the hover, and EndHoverAnimation
		/// clears it.
		/// </summary>
		private bool _isHovered;
		public bool IsHovered()
		{
			return _isHovered;
		}

		public void SetHovered(bool value)
		{
			_isHovered = value;
		}

		
		/// <summary>
		/// When false in icon-only mode, the hover title is placed in the left column and grows
		/// from its right edge instead of from the icon's right side.
		/// </summary>
		private bool _isScaledFromLeft = true;
		public bool IsScaledFromLeft()
		{
			return _isScaledFromLeft;
		}

		public void SetScaledFromLeft(bool value)
		{
			_isScaledFromLeft = value;
		}
		
		
		private System.Drawing.Icon _appIcon;

		public System.Drawing.Icon GetWindowIcon()
		{
			return _appIcon;
		}

		public void SetWindowIcon(System.Drawing.Icon value)
		{
			_appIcon = value;
		}

		
		/// <summary>
		/// Starts from the settings' regular colour; the constructor paints it onto the brushes.
		/// </summary>
		private Color _regularColor = Settings.Instance.Features.Anchor.RegularColor;

		public Color GetAnchorColor()
		{
			return _regularColor;
		}

		public void SetAnchorColor(Color value)
		{
			_regularColor = value;
		}
		
		
		private bool _isIconOnlyMode;
		public bool IsIconOnlyMode()
		{
			return _isIconOnlyMode;
		}

		public void SetIconOnlyMode(bool value)
		{
			_isIconOnlyMode = value;
		}

		
		/// <summary>
		/// Measured title width, used as the scale origin when the title sits on the left.
		/// </summary>
		private double _textWidth;
		public double GetTextWidth()
		{
			return _textWidth;
		}

		private void SetTextWidth(double value)
		{
			_textWidth = value;
		}

		
		private bool _isTextOnRight = true;
		public bool IsTextOnRight()
		{
			return _isTextOnRight;
		}

		private void SetTextOnRight(bool value)
		{
			_isTextOnRight = value;
		}

		private Action<AnchorItemControl> _clickHandler;
		public Action<AnchorItemControl> GetClickHandler()
		{
			return _clickHandler;
		}

		public void SetClickHandler(Action<AnchorItemControl> value)
		{
			_clickHandler = value;
		}
		
		/// <summary>
		/// Left grid column width in DPI-scaled units, refreshed on every SizeChanged.
		/// </summary>
		private double _leftSideWidth;
		public double GetLeftSideWidth()
		{
			return _leftSideWidth;
		}

		private void SetLeftSideWidth(double value)
		{
			_leftSideWidth = value;
		}
		
		/// <summary>
		/// Returns 0 while hovered with the title on the left, otherwise the stored left width
		/// truncated; for example a 40-unit column at scale factor 1.5 is stored as 60.
		/// </summary>
		public int GetLeftSideOffset()
		{
			if (IsHovered() && !IsTextOnRight())
			{
				return 0;
			}
			return (int)GetLeftSideWidth();
		}

		private bool _isTextShown;
		public bool IsTextShown()
		{
			return _isTextShown;
		}

		private void SetTextShown(bool value)
		{
			_isTextShown = value;
		}
		
		/// <summary>
		/// True from BeginHoverAnimation until EndHoverAnimation, so repeated enter or leave events
		/// do nothing.
		/// </summary>
		private bool _isHoverAnimationActive;

		private readonly Storyboard _animationMouseEntered;
		private readonly Storyboard _animationMouseLeft;
		private FrameworkElement _icon;
		
		public AnchorItemControl()
		{
			InitializeComponent();
			ApplyAnchorColor(GetAnchorColor());
			// Both storyboards are defined in the control's own resources; a missing key would
			// give null through the as cast.
			_animationMouseEntered = FindResource("MouseEnterStoryboard") as Storyboard;
			_animationMouseLeft = FindResource("MouseLeaveStoryboard") as Storyboard;
		}
		
		/// <summary>
		/// Applies current UI settings (size, color and visibility) to the Anchor item.
		/// </summary>
		public void UpdateAnchorLayout()
		{
			// SHOW WINDOW ICON
			if (Settings.Instance.Features.Anchor.ShowWindowIcon && GetWindowIcon() != null)
			{
				// Visibility is switched only when the other element was showing.
				if (WindowIcon.Visibility != Visibility.Visible)
				{
					EllipseIcon.Visibility = Visibility.Collapsed;
					WindowIcon.Visibility = Visibility.Visible;
				}

				// The bitmap is built from the icon handle only once; later layouts reuse the
				// existing Source.
				if (WindowIcon.Source == null)
				{
					WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(GetWindowIcon().Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				}
				_icon = WindowIcon;
			}
			else
			{
				if (EllipseIcon.Visibility != Visibility.Visible)
				{
					WindowIcon.Visibility = Visibility.Collapsed;
					EllipseIcon.Visibility = Visibility.Visible;
				}
				_icon = EllipseIcon;
			}
			// _icon is first assigned in this method, which is why UpdateIconSize depends on it
			// having run.
			_icon.Height = _icon.Width = Settings.Instance.Features.Anchor.IconSize;
			
			
			// SHOW ONLY WINDOW ICON
			SetIconOnlyMode(Settings.Instance.Features.Anchor.ShowWindowIcon && Settings.Instance.Features.Anchor.ShowOnlyWindowIcon);
			// Icon-only mode needs both the icon and icon-only settings; the title is hidden
			// unless a hover is in progress, so an open hover keeps its title.
			if (IsIconOnlyMode())
			{
				if (!IsHovered())
				{
					AnchorTextElement.Visibility = Visibility.Collapsed;
					SetTextShown(false);
				}
			}
			else
			{
				// Stopping both storyboards drops their animated ScaleX and Visibility, so the
				// always-shown title returns to full size on the right.
				_animationMouseLeft.Stop();
				_animationMouseEntered.Stop();
				MoveTextToRight();
				AnchorTextElement.Visibility = Visibility.Visible;
				SetTextShown(true);
			}
			
			
			// ANCHOR TEXT SETTINGS
			AnchorTextElement.MaxHeight = Settings.Instance.Features.Anchor.MaxHighest;
			AnchorTextElement.MaxWidth = Settings.Instance.Features.Anchor.MaxWidth;
			AnchorTextElement.FontSize = Settings.Instance.Features.Anchor.TextFontSize;
		}
		
		
		/// <summary>
		/// Sets the visibility of the anchor text field
		/// </summary>
		/// <param name="visibility">Visibility to assign</param>
		public void SetTextVisibility(Visibility visibility)
		{
			// No change means no work, so the text-shown flag stays in step with the element.
			if (AnchorTextElement.Visibility == visibility)
			{
				return;
			}
			
			AnchorTextElement.Visibility = visibility;
			SetTextShown(visibility == Visibility.Visible);
		}
		
		/// <summary>
		/// Changes the colour of the anchor point and text field
		/// </summary>
		/// <param name="color">Color value</param>
		public void ApplyAnchorColor(Color color)
		{
			SetAnchorColor(color);
			
			// One brush is shared by the ellipse and the title so they always match.
			var brush = new SolidColorBrush(color.AsWindowsMediaColor());
			EllipseIcon.Fill = brush;
			AnchorTextElement.Fill = brush;
		}
		
		/// <summary>
		/// Applies emphasis settings to the anchor
		/// </summary>
		/// <param name="anchorIndex">Anchor order in graphics window panel starting from 0</param>
		/// <param name="isForcibly">Set to True to apply settings forcibly regardless of whether they have been changed or not</param>
		public void UpdateEmphasis(int anchorIndex, bool isForcibly = false)
		{
			Color recommendedColor;
			int? recommendedIconSize;
			switch (Settings.Instance.Features.Anchor.EmphasisMethod)
			{
				case EmphasisMethodType.ByColor:
					// Leading anchors up to AnchorsCount get the highlight; with AnchorsCount 3,
					// indices 0 to 2 are highlighted and index 3 is regular.
					recommendedColor = anchorIndex + 1 <= Settings.Instance.Features.Anchor.ColorEmphasis.AnchorsCount
						? Settings.Instance.Features.Anchor.ColorEmphasis.HighlightColor
						: Settings.Instance.Features.Anchor.RegularColor;
					recommendedIconSize = Settings.Instance.Features.Anchor.IconSize;
					break;

				case EmphasisMethodType.BySize:
					// The scale falls linearly with position; with AnchorsCount 3, index 0 gives
					// 4/4 = 1.0, and with IconExtraScale 1.5 an IconSize of 16 becomes 24, while
					// index 3 gives 0.375 and keeps 16, because scales below 1 never shrink the
					// icon.
					var iconScaleCoefficient = (double)(Settings.Instance.Features.Anchor.SizeEmphasis.AnchorsCount - anchorIndex + 1) /
						(Settings.Instance.Features.Anchor.SizeEmphasis.AnchorsCount + 1);
					iconScaleCoefficient *= Settings.Instance.Features.Anchor.SizeEmphasis.IconExtraScale;
					recommendedIconSize = iconScaleCoefficient >= 1 ? (int)(Settings.Instance.Features.Anchor.IconSize * iconScaleCoefficient) : Settings.Instance.Features.Anchor.IconSize;
					recommendedColor = Settings.Instance.Features.Anchor.RegularColor;
					break;

				default:
					recommendedColor = Settings.Instance.Features.Anchor.RegularColor;
					recommendedIconSize = Settings.Instance.Features.Anchor.IconSize;
					break;
			}

			if (recommendedColor != null)
			{
				// A new brush is made only on a colour change unless the update is forced.
				if (isForcibly || !recommendedColor.Equals(GetAnchorColor()))
				{
					ApplyAnchorColor(recommendedColor);
				}
			}
			// Every branch of the switch assigns the size, so Value always has one here.
			UpdateIconSize(recommendedIconSize.Value, isForcibly);
		}

		/// <summary>
		/// Event handler, called when anchor icon is not under the mouse
		/// </summary>
		public void EndHoverAnimation(bool isForcibly = false)
		{
			if (!_isHoverAnimationActive)
			{
				return;
			}
			_animationMouseEntered.Stop();

			// The scale origin matches the side BeginHoverAnimation chose, so the title shrinks
			// back toward the icon.
			if (IsScaledFromLeft() || !IsIconOnlyMode())
			{
				ScaleFromNeutralPoint();
			}
			else
			{
				ScaleFromTextWidth();
			}
			_animationMouseLeft.Begin();
			
			_isHoverAnimationActive = false;
			SetHovered(false);
		}

		/// <summary>
		/// Event handler, called when mouse is over the anchor icon
		/// </summary>
		public void BeginHoverAnimation()
		{
			if (_isHoverAnimationActive)
			{
				return;
			}

			// A title on the right grows from its left edge (CenterX 0); a title on the left grows
			// from its right edge (CenterX equal to the text width), so both grow away from the
			// icon.
			if (IsScaledFromLeft() || !IsIconOnlyMode())
			{
				MoveTextToRight();
				ScaleFromNeutralPoint();
			}
			else
			{
				MoveTextToLeft();
				ScaleFromTextWidth();
			}
			
			_animationMouseEntered.Begin();
			_isHoverAnimationActive = true;
			// The flag is set right away and cleared only when the leave storyboard completes.
			SetTextShown(true);
		}

		/// <summary>
		/// Assigns the title and tooltip of an object
		/// </summary>
		/// <param name="text">Target text</param>
		public void SetAnchorText(string text)
		{
			// Identical text skips the measurement.
			if (text == AnchorTextElement.Text)
			{
				return;
			}
			AnchorTextElement.Text = text;
			AnchorTextElement.ToolTip = text;
			// The width is measured with the current font, so it is only refreshed when the text
			// changes.
			SetTextWidth(CalculateTextWidth());
		}

		/// <summary>
		/// Calculates the control width based on the proposed text size
		/// </summary>
		/// <returns>Maximum width of text field or width of the field based on the proposed text</returns>
		private double CalculateTextWidth()
		{
			// The text is measured with the element's own typeface and size and limited by its
			// MaxWidth and MaxHeight, so long titles wrap instead of widening.
			var text = new FormattedText(AnchorTextElement.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface(AnchorTextElement.FontFamily, AnchorTextElement.GetFontStyle(), AnchorTextElement.GetFontWeight(), AnchorTextElement.GetFontStretch()),
				AnchorTextElement.FontSize, Brushes.Black, new NumberSubstitution(), 1)
				{
					MaxTextHeight = AnchorTextElement.MaxHeight,
					MaxTextWidth = AnchorTextElement.MaxWidth, 
					Trimming = TextTrimming.None
				};

			// The result is capped at MaxWidth; a title measuring 180 with MaxWidth 150 yields
			// 150.
			if (text.Width > AnchorTextElement.MaxWidth)
			{
				return AnchorTextElement.MaxWidth;
			}
			return text.Width;
		}

		/// <summary>
		/// Changes the starting point of the scaling for the text field/hidden field to neutral one
		/// </summary>
		private void ScaleFromNeutralPoint()
		{
			AnchorTextScaleTransform.CenterX = 0;
		}

		/// <summary>
		/// Sets the starting point of the scaling for the text field/hidden field based on the text field width
		/// </summary>
		private void ScaleFromTextWidth()
		{
			AnchorTextScaleTransform.CenterX = GetTextWidth();
		}

		/// <summary>
		/// Locates the text field to the right from the icon
		/// </summary>
		public void MoveTextToRight()
		{
			if (IsTextOnRight())
			{
				return;
			}

			// Column 2 lies to the right of the icon's column 1.
			Grid.SetColumn(AnchorTextElement, 2);
			SetTextOnRight(true);
		}

		/// <summary>
		/// Locates the text field to the left from the icon (icon on right side, text field on left side)
		/// </summary>
		public void MoveTextToLeft()
		{
			if (!IsTextOnRight())
			{
				return;
			}
			
			// Column 0 is the auto-sized left column whose width OnGridLeftSizeChanged records.
			Grid.SetColumn(AnchorTextElement, 0);
			SetTextOnRight(false);
		}

		/// <summary>
		/// Assigns the proposed size to the icon
		/// </summary>
		/// <param name="iconHeight">Icon size</param>
		/// <param name="isForcibly">Set to True to apply size, regardless of whether it has been changed or not</param>
		public void UpdateIconSize(int iconHeight, bool isForcibly = false)
		{
			// The holder is square and at least as tall as the rendered title; for example, an
			// icon of 16 with a 20-high title gives a 20×20 holder around a 16×16 icon.
			double textHeight = iconHeight;
			if (textHeight < AnchorTextElement.ActualHeight)
			{
				textHeight = AnchorTextElement.ActualHeight;
			}
			// Set size of the field containing the text and the icon
			if (isForcibly || Math.Abs(textHeight - IconContainer.ActualHeight) > EnoughDifferenceBetweenDoublesToBeDifferent)
			{
				IconContainer.Height = IconContainer.Width = textHeight;
			}
			
			// Set the size of the icon itself
			if (isForcibly || Math.Abs(iconHeight - _icon.ActualHeight) > EnoughDifferenceBetweenDoublesToBeDifferent)
			{
				// The icon itself keeps the requested size even when the holder is larger.
				_icon.Height = _icon.Width = iconHeight;
			}
		}

		/// <summary>
		/// Triggered when the mouse leaves the icon
		/// </summary>
		private void OnMouseLeave(object sender, MouseEventArgs e)
		{
			// Only icon-only mode has a hover animation to end, and an externally set hover keeps
			// it open.
			if (!IsIconOnlyMode() || IsHovered())
			{
				return;
			}
			EndHoverAnimation(false);
		}

		/// <summary>
		/// Triggered when the mouse is on the icon
		/// </summary>
		private void OnMouseEnter(object sender, MouseEventArgs e)
		{
			if (!IsIconOnlyMode())
			{
				return;
			}

			// The owner is told about the hover before the title starts to appear.
			GetClickHandler()?.Invoke(this);
			BeginHoverAnimation();
		}

		/// <summary>
		/// Triggered when the animation of the mouse leaving the control is complete
		/// </summary>
		private void OnAnimationMouseLeftCompleted(object sender, EventArgs e)
		{
			// Runs after the 0.2 s keyframe collapses the title.
			SetTextShown(false);
		}
		
		/// <summary>
		/// Triggered when the size of the control changes
		/// </summary>
		public void OnGridLeftSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Converts the left column's width with the DPI scale factor and truncates it to a
			// whole number.
			SetLeftSideWidth((int)(GridLeftSide.ActualWidth * DpiScaler.GetScaleFactor()));
		}
	}
}
