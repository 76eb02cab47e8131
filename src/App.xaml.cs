using Hardcodet.Wpf.TaskbarNotification;
using RenreZo.Controller;
using RenreZo.SystemTrayIcon;
using RenreZo.ValueConverters;
using RenreZo.ViewModels;
using RenreZo.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace RenreZo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _mutex = null;
        /// <summary>
        /// Every copy must use this exact name, or a second copy would not detect the first.
        /// </summary>
        private static String _uniqueAppName = "DalvidexReaderApp00000000ExampleVendorLtd";

        /// <summary>
        /// Being async void, any exception thrown after an await is raised on the dispatcher and
        /// reaches App_DispatcherUnhandledException.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // This is registered before anything else so that failures on other threads during the
            // rest of startup are also logged.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            bool createdNew;
            // The calling thread owns the named mutex from here until OnExit closes it; createdNew
            // is false only when another process already holds the name.
            _mutex = new Mutex(true, _uniqueAppName, out createdNew);
            if (!createdNew)
            {
                // There is already an instance of the app running so display that it is already running and then exit the app.
                await DisplayAppAlreadyRunning();
                // This copy exits without assigning any ControllerData members, which is why
                // OnExit null-checks each one.
                Application.Current.Shutdown();
            }
            else
            {
                ControllerData.ReaderStatus = new ReaderStatusViewModel();
                ControllerData.Logger = new Logger();
                ControllerData.NotifyIcon = (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)FindResource("NotifyIcon");
                CustomSplashScreen splash = new CustomSplashScreen();
                splash.Show();

                StartupController startupController = new StartupController(splash.viewModel);
                // The splash stays open until the whole startup sequence has finished, and
                // awaiting keeps the UI thread free to draw it meanwhile.
                await startupController.RunStartupSequence();

                splash.Close();

                // If the app was set to display the main window on startup then display it (but only open it if it doesn't already exist).
                if (RenreZo.Properties.Settings.Default.ShowMainWindowOnStartup && ControllerData.MainWindow == null)
                {
                    ControllerData.MainWindow = new MainWindow();
                    ControllerData.MainWindow.Show();
                }

                ControllerData.MainController = new ProgramController();
                // Monitoring starts only after the splash has closed and the optional main window
                // is open.
                ControllerData.MainController.StartScanAndOrReaderPluggedInMonitoring("program startup sequence", false);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each member can still be null if this copy was a duplicate or exited before startup
            // reached it.
            if (ControllerData.MainController != null)
            {
                ControllerData.MainController.StopMonitoring();
            }

            if (ControllerData.NotifyIcon != null)
            {
                ControllerData.NotifyIcon.Dispose();
            }

            if (ControllerData.ReaderPluggedInMonitor != null)
            {
                ControllerData.ReaderPluggedInMonitor.StopMonitoring();
            }

            // This releases this copy's hold on the name, so a later launch can become the first
            // instance.
            _mutex.Close();
            base.OnExit(e);
        }

        // This will be called if the RenreZo is already running. It shows a small
        // message in the bottom right of the window informing them of this.
        private async Task DisplayAppAlreadyRunning()
        {
            AppAlreadyRunningWindow splash = new AppAlreadyRunningWindow();

            // We need to load a different task tray icon - Hardcodet.Wpf.TaskbarNotification does some strange things when instantiating the TaskbarIcon
            // from a resource dictionary, i.e. it deletes the the resource when a new window is shown, so later attempts to call functions like
            // ShowCustomBalloon will fail with "Cannot find resource named 'NotifyIcon'. Resource names are case sensitive."
            TaskbarIcon extraTaskTrayIcon = (TaskbarIcon)FindResource("NotifyIconNoPopup");

            // Background priority lets pending higher-priority dispatcher work run before the
            // window appears.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                splash.Show();

                // Also show a balloon tip in the system tray
                extraTaskTrayIcon.ShowBalloonTip("Dalvidex Reader already running", "The Dalvidex Reader app can be opened from here...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
            }));

            // Now wait for a while before closing the splash screen and exiting - don't do await Task.Delay here as it will cause an ApplicationExitException
            await Task.Delay(5000).ConfigureAwait(false);

            // After ConfigureAwait(false) this code is on a pool thread, so the window and icon
            // are reached back through the dispatcher.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                splash.Close();
                extraTaskTrayIcon.Dispose();
            }));
        }

        /// <summary>
        /// Handle an unhandled exception that occurred in the UI thread. If the exception was handled we will show a task tray message telling the user to re-start the reader.
        /// Otherwise a message box will be shown to let them know that it couldn't be handled so a re-start is required.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Log the exception
                if (ControllerData.Logger != null)
                {
                    ControllerData.Logger.AddReaderEvent("Exception from UI thread - " + e.Exception.Message, "Exception");
                    ControllerData.Logger.AddReaderEvent(e.Exception.ToString(), "Stack Trace");
                }

                if (ControllerData.NotifyIcon != null)
                {
                    ScanEventBalloonControl balloon = new ScanEventBalloonControl("Sorry, something went wrong", KeytagStatusImageEnum.ReaderSmall);
                    ControllerData.NotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, 5000);

                    // This is set only when the balloon is shown; otherwise the exception stays
                    // unhandled and default WPF handling ends the app.
                    e.Handled = true;
                }
            }
            catch
            {
                // This is reached if logging or showing the balloon itself throws.
                MessageBox.Show(e.Exception.Message, "Unhandled Dalvidex Reader UI Exception", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Handled = false;
            }
        }

        /// <summary>
        /// Handle an unhandled exception that occurred
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;

            try
            {
                // Log the exception
                if (ControllerData.Logger != null)
                {
                    ControllerData.Logger.AddReaderEvent("Exception - " + exception.Message, "Exception", true);
                    ControllerData.Logger.AddReaderEvent(exception.ToString(), "Stack Trace", true);
                }

                if (ControllerData.NotifyIcon != null)
                {
                    // This event can be raised on any thread, so the balloon is built on the UI
                    // dispatcher.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        ScanEventBalloonControl balloon = new ScanEventBalloonControl("Sorry, something went wrong", KeytagStatusImageEnum.ReaderSmall);
                        ControllerData.NotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, 5000);
                    }));

                    // The process usually terminates after this event, hence the restart message.
                    MessageBox.Show(exception.Message, "Dalvidex reader restart required", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch
            {
                MessageBox.Show(exception.Message, "Unhandled Dalvidex Reader Exception", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
