/*
 * A borderless yes/no prompt window: each button records which answer was chosen, raises its
 * matching event and then closes the window, while a "don't show again" check box is mirrored into
 * DontShowAgain. Two static helpers build ready-made prompts from translated text, one shown at
 * once on the UI thread and one returned for the caller to show.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AppHost;
using SourceChord.FluentWPF;
using UiThread;
using Unclassified.TxLib;
using Views;
using AppContext = AppHost.AppContext;

namespace Dialogs2
{
	public partial class YesNoDialog : AcrylicWindow
	{
		#region Events

		/// <summary>
		/// Occurs when the Yes button is clicked.
		/// </summary>
		public event EventHandler YesClicked;

		/// <summary>
		/// Occurs when the No button is clicked.
		/// </summary>
		public event EventHandler NoClicked;

		#endregion


		#region Public properties

		/// <summary>
		/// Gets whether the "don't show again" check box is checked.
		/// </summary>
		public bool DontShowAgain { get; private set; }

		/// <summary>
		/// Gets whether the Yes button was clicked.
		/// </summary>
		public bool YesChosen { get; private set; }

		/// <summary>
		/// Gets whether the No button was clicked.
		/// </summary>
		public bool NoChosen { get; private set; }

		#endregion


		#region Methods

		public YesNoDialog()
		{
			// Shared app state is written before InitializeComponent, so it is already set when
			// the window's XAML is loaded.
			AppContext.Instance.IsLight = false;

			InitializeComponent();
		}

		private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The handler is attached to the whole window, so pressing the left button anywhere
			// outside the buttons drags it.
			DragMove();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// The flag is set before the event is raised, so handlers can already read YesChosen;
			// Close comes after, so handlers still see an open window and can read the check box.
			YesChosen = true;

			YesClicked?.Invoke(this, EventArgs.Empty);
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			NoChosen = true;

			NoClicked?.Invoke(this, EventArgs.Empty);
			Close();
		}

		private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			DontShowAgain = false;
		}

		private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			DontShowAgain = true;
		}

		private void _this_Loaded(object sender, RoutedEventArgs e)
		{
			// Checked and Unchecked only fire on a change, so the starting state of the box is
			// copied here once.
			DontShowAgain = DontShowCheckBox.IsChecked == true;
		}

		/// <summary>
		/// Creates a new instance that tells the option is only available in the pro version.
		/// </summary>
		public static void ShowProVersionNotice()
		{
			// RunInUiThread2 calls the lambda directly when already on the UI thread and otherwise
			// dispatches it, so the window is created on the dispatcher thread.
			UiDispatcher.RunInUiThread2(() =>
			{
				var window = new YesNoDialog()
				{
					Message =
					{
						Text = Tx.T("_THIS_OPTION_IS_ONLY_IN_PRO_VER__ASK_ACTIVATE_OR_30_DAYS_TRIAL_")
					}
				};

				window.YesClicked += delegate
				{
					AppContext.Instance.ShowView(ViewKind.Activation);
				};

				// Show is not modal; No only closes the window, and Yes also opens the Activation
				// view.
				window.Show();
			});
		}

		/// <summary>
		/// Creates a new instance of the YesNo dialog that asks to run as admin.
		/// </summary>
		/// <param name="callback">
		/// The function delegate to be executed when a button is clicked.
		/// The args parameters: (bool isYes, bool isDontShowUnchecked).
		/// </param>
		/// <returns>
		/// The created YesNoDialog instance.
		/// </returns>
		public static YesNoDialog CreateAdminPrompt(Action<bool, bool> callback)
		{
			var wnd = new YesNoDialog() { Message = { Text = Tx.T("_ASK_RUN_AS_ADMIN_DIALOG_") }, DontShowCheckBox = { Visibility = Visibility.Visible } };
			// The second argument is true only when IsChecked is exactly false, so an
			// indeterminate box gives false; the window is not shown here.
			wnd.YesClicked += (sender, args) => callback(true, false == wnd.DontShowCheckBox.IsChecked);
			wnd.NoClicked += (sender, args) => callback(false, false == wnd.DontShowCheckBox.IsChecked);

			return wnd;
		}

		#endregion
	}
}
