/*
 * Final wizard page that turns the anchor tips off as soon as it loads, with a check box that
 * toggles the same setting afterwards.
 */
using static WindowTop.Settings;
using System.Windows;
using Unclassified.TxLib;

namespace WindowTop.UI.Wizards.AnchorsTipsWizard.Views
{
	/// <summary>
	/// AnchorsTipsFinishView.xaml 的交互逻辑
	/// </summary>
	public partial class AnchorsTipsFinishView
	{
		public AnchorsTipsFinishView()
		{
			InitializeComponent();
		}

		private void AnchorsTipsFinishView_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (Values.Features.Anchor.ShowAnchorsTips)
			{
				// Our best guess is user already understood how it work, so disable this report.
				Values.Features.Anchor.ShowAnchorsTips = false;
			}
		}

		private void DontShow_OnChecked(object sender, RoutedEventArgs e)
		{
			Values.Features.Anchor.ShowAnchorsTips = false;
		}

		private void DontShow_OnUnchecked(object sender, RoutedEventArgs e)
		{
			// Unchecked fires only after a prior check, so tips come back on only if the user
			// checks the box and then clears it.
			Values.Features.Anchor.ShowAnchorsTips = true;
		}
	}
}
