/*
 * Handles the case where no reader is present, or the reader has changed, using the shared static
 * ControllerData. A reader check snapshots the selected reader, reruns detection through
 * StartupController.CheckForReaders with its delays skipped, and compares the old and new
 * selection. When monitoring is enabled, a WMI plug-in monitor is created whose callback tears the
 * monitor down, reruns the check and restarts the main controller's monitoring. Status changes go
 * to the shared ReaderStatus view model and to tray balloons.
 */
using RenreZo.SystemTrayIcon;
using RenreZo.ValueConverters;
using RenreZo.ViewModels;
using System;
using System.Threading.Tasks;
using System.Timers;
using Hardcodet.Wpf.TaskbarNotification;

namespace RenreZo.Controller
{
    public class NoOrUnsupportedReaderController
    {
        /// <summary>
        /// The snapshot must be taken before RunReaderCheck, because the check overwrites
        /// ControllerData.SelectedReader and SupportedReader.
        /// </summary>
        public async Task<(bool isNoReader, bool changedReader, bool changedToSupportedReader)> 
            GetReaderChangedStatus()
        {
            string currentReader = ControllerData.SelectedReader;

            bool hadPreviousReader = !string.IsNullOrEmpty(currentReader);
            await RunReaderCheck();

            var noReader = string.IsNullOrEmpty(ControllerData.SelectedReader);
            // changedReader requires a reader both before and after. For example, null then "B 0"
            // gives noReader false and changedReader false, while "A 0" then "B 0" gives true.
            // changedToSupportedReader then follows the SupportedReader flag set during the check.
            var changedReader = hadPreviousReader && !noReader &&  ControllerData.SelectedReader != currentReader;
            var changedToSupportedReader = changedReader && ControllerData.SupportedReader;
            return (noReader, changedReader, changedToSupportedReader);
        }

        /// <summary>
        /// The unplugged case gets the custom sliding balloon, and the never-found case gets the
        /// standard tray balloon.
        /// </summary>
        public void ShowNoReaderMessages(bool usedToBePluggedIn)
        {
            var statusVM = ControllerData.ReaderStatus;

            statusVM.Summary = "Dalvidex reader not found";
            statusVM.ReaderStatusImage = KeytagStatusImageEnum.Reader;
            statusVM.ReaderSelectionStatus = StatusImageEnum.Error;
            statusVM.ReaderSelectionStatusText = "Please insert a Dalvidex reader into your computer";

            if (usedToBePluggedIn)
            {
                ShowBalloon("The Dalvidex reader has been unplugged", false);
            }
            else
            {
                ShowBalloon("No Dalvidex reader could be found", true);
            }
        }

        public void StartMonitoringForAttachedReader()
        {
            // When the setting is off, no monitor is created, so nothing reacts to a reader being
            // plugged in later.
            if (!Properties.Settings.Default.PollForReadersIfUnplugged) return;

            // Any earlier monitor is stopped and dropped first, so only one WMI watcher is live at
            // a time.
            if (ControllerData.ReaderPluggedInMonitor != null)
            {
                ControllerData.ReaderPluggedInMonitor.StopMonitoring();
                ControllerData.ReaderPluggedInMonitor = null;
            }
            
            ControllerData.ReaderPluggedInMonitor = new WMIReaderPluggedInMonitor(ReaderPluggedInEventHandler);
            ControllerData.ReaderPluggedInMonitor.StartMonitoring();
        }

        /// <summary>
        /// Runs on the UI dispatcher as a plain Action callback. Being async void, any exception it
        /// does not catch here would not reach a caller.
        /// </summary>
        private async void ReaderPluggedInEventHandler()
        {
            try
            {
                // The watcher is stopped before the slower reader check, so further device events
                // cannot re-enter this handler meanwhile.
                if (ControllerData.ReaderPluggedInMonitor != null)
                {
                    ControllerData.ReaderPluggedInMonitor.StopMonitoring();
                    ControllerData.ReaderPluggedInMonitor = null;
                }

                var readerChange = await GetReaderChangedStatus();
                // A different reader means the old monitoring has to stop before it is restarted
                // below for the new selection.
                if (readerChange.changedReader)
                {
                    ControllerData.MainController.StopMonitoring();
                }

                if (ControllerData.MainController == null)
                {
                    ControllerData.MainController = new ProgramController();
                }
                ControllerData.MainController.StartScanAndOrReaderPluggedInMonitoring("background monitoring for reader plugin", false);
            }
            catch (Exception ex)
            {
                ControllerData.Logger.AddReaderEvent("Event Handler for WMI reader plugged in event monitoring has thrown an error. "
                    + "This is in an async void method so must be handled here. Error: " + ex.ToString(), "Error", true);
            }
        }

        /// <summary>
        /// A fresh splash view model is used, because CheckForReaders copies its ReaderTypeImage
        /// back into ReaderStatus at the end. Seeding it with the known image keeps that image when
        /// the new check does not set one, as in the unsupported-reader branches.
        /// </summary>
        private async Task RunReaderCheck()
        {
            SplashScreenStatusViewModel splashScreen = new SplashScreenStatusViewModel();

            if (ControllerData.ReaderStatus.ReaderTypeImage != ReaderTypeImageEnum.Default)
            {
                splashScreen.ReaderTypeImage = ControllerData.ReaderStatus.ReaderTypeImage;
            }

            StartupController startupController = new StartupController(splashScreen);
            // true skips the artificial startup delays, so the recheck runs without pauses.
            await startupController.CheckForReaders(true);

            ControllerData.ReaderStatus.LastReaderStatusCheck = DateTime.Now;
            return;
        }

        private void ShowBalloon(string text, bool oldStyleBalloon)
        {
            // The setting is in seconds and is scaled to rounded milliseconds, so 2.5 becomes
            // 2500. Only the custom balloon uses this timeout.
            int balloonTime = Convert.ToInt32(Properties.Settings.Default.BalloonDisplayTime * 1000);
            // With error balloons turned off in settings, neither balloon style is shown.
            if (Properties.Settings.Default.ShowErrorBalloons)
            {
                if (oldStyleBalloon)
                {
                    ControllerData.NotifyIcon.ShowBalloonTip("RenreZo", text, BalloonIcon.Info);
                }
                else
                {
                    ScanEventBalloonControl balloon =
                        new ScanEventBalloonControl(text, KeytagStatusImageEnum.ReaderSmall);
                    ControllerData.NotifyIcon.ShowCustomBalloon(balloon, System.Windows.Controls.Primitives.PopupAnimation.Slide, balloonTime);
                }
            }
        }
    }
}
