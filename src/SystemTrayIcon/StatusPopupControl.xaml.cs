using System;
using System.Windows;
using System.Windows.Controls;
using RenreZo.Controller;
using RenreZo.Windows;

namespace RenreZo.SystemTrayIcon;

/// <summary>
/// Interaction logic for StatusPopupControl.xaml
/// </summary>
public partial class StatusPopupControl : UserControl
{
    /// <summary>
    /// True only while the modal exit confirmation is open, so the open, support and exit clicks do
    /// nothing meanwhile.
    /// </summary>
    bool confirmExitBeingShown = false;
	/// <summary>
	/// Tray popup bound to ControllerData.ReaderStatus. It opens or brings back the main and
	/// support windows kept in ControllerData, so repeated clicks reuse one instance. It also
	/// starts login, opens modal settings and exit dialogs, and refreshes monitoring, creating the
	/// shared ProgramController if absent. Login, refresh and settings ignore the exit-confirmation
	/// flag.
	/// </summary>
	public StatusPopupControl()
	{
		InitializeComponent();

		DataContext = ControllerData.ReaderStatus;
	}





	private void OpenAppButton_Click(object sender, RoutedEventArgs e)
	{
		if (confirmExitBeingShown) { return; }

		if (ControllerData.MainWindow == null) {
			ControllerData.MainWindow = new MainWindow();
			ControllerData.MainWindow.Show();
		} else {
			// window already exists, but is maybe hidden
			var window = ControllerData.MainWindow;


			window.Show();
			window.Activate();
			// Show and Activate alone leave a minimized window minimized, so it is restored
			// explicitly.
			if (window.WindowState == WindowState.Minimized) {
				window.WindowState = WindowState.Normal;
			}
		}
	}

	private void LoginButton_Click(object sender, RoutedEventArgs e)
	{
		LoginController loginController = new();

		// With no user choice needed, the default URL is opened directly; otherwise the modal
		// selection window gets this same controller.
		if (!loginController.UserSelectionRequired) {
			var url = loginController.GetDefaultURL();
			System.Diagnostics.Process.Start(url);
		} else {
			var window = new SelectUserWindow(loginController);
			window.ShowDialog();
		}
	}

	private void SupportButton_Click(object sender, RoutedEventArgs e)
	{
		if (confirmExitBeingShown) { return; }

		if (ControllerData.SupportWindow == null)
		{
			ControllerData.SupportWindow = new SupportWindow();
			ControllerData.SupportWindow.Show();
		} else {
			// window already exists, but is maybe hidden
			var window = ControllerData.SupportWindow;

			window.Show();
			window.Activate();
			if (window.WindowState == WindowState.Minimized) {
				window.WindowState = WindowState.Normal;
			}
		}
	}

	private void ExitAppButton_Click(object sender, RoutedEventArgs e)
	{
		if (confirmExitBeingShown) { return; }

		var window = new ConfirmExitWindow();
		// ShowDialog blocks until the dialog closes, so the flag covers exactly its lifetime.
		confirmExitBeingShown = true;
		window.ShowDialog();
		confirmExitBeingShown = false;

	}

	private async void RefreshButton_Click(object sender, RoutedEventArgs e)
	{
		if (ControllerData.MainController == null) {
			ControllerData.MainController = new ProgramController();
		}

		await ControllerData.MainController.RefreshMonitoring();
	}

	private void SettingsButton_Click(object sender, RoutedEventArgs e)
	{
		ConfigWindow window = new ConfigWindow();
		window.ShowDialog();
	}
}
