using System;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using RenreZo.NFCReader;
using RenreZo.Properties;
using RenreZo.SystemTrayIcon;
using RenreZo.ValueConverters;
using RenreZo.ViewModels;
using RenreZo.Windows;
using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;

namespace RenreZo.Controller
{
    public class ProgramController
    {
        private NFCMonitor _readerMonitor;
        private Logger _logger;
        private ReaderStatusViewModel _viewModel;

        public ProgramController()
        {
            _logger = ControllerData.Logger;
            _readerMonitor = new NFCMonitor();
            _viewModel = ControllerData.ReaderStatus;
        }

        /// <summary>
        /// With a reader selected, starts scan monitoring unless one is already running; with none,
        /// only waits for one to be plugged in. An unsupported reader gets both, so a later
        /// supported reader can take over.
        /// </summary>
        public void StartScanAndOrReaderPluggedInMonitoring(string callingContextMessage, bool usedToBePluggedIn = false)
        {
            if (!string.IsNullOrEmpty(ControllerData.SelectedReader))
            {
                // Guards against two monitors on the same reader, as happens when a refresh starts
                // monitoring while another start is still in progress.
                if (!ControllerData.MonitoringReader)
                {
                    StartScanMonitoring();
                    // Also start monitoring for if a further Dalvidex reader is plugged in
                    // Have restarted so that we don't rely on monitors not causing futher issues in weird unplugging circumstances when on a 
                    // non-Dalvidex-supported reader - eg buying a Dalvidex reader but then forgetting to remove a old alternative supported reader
                    if (!ControllerData.SupportedReader)
                    {
                        _logger.AddReaderEvent("Now monitoring an unsupported reader so also (re)starting background monitor in case a supported reader is later plugged in", "Unplugged Reader", true);
                        StartReaderPluggedInMonitoring(callingContextMessage, usedToBePluggedIn, true);
                    }
                }
                else _logger.AddReaderEvent("Reader " + ControllerData.SelectedReader + " detected during " + callingContextMessage
                             + ", but it appears that a reader is already being monitored (perhaps refresh button was clicked?)", "Unplugged Reader", true);
            }
            else StartReaderPluggedInMonitoring(callingContextMessage, usedToBePluggedIn, false);
        }
        
        public void StartScanMonitoring()
        {
            // On reader selection, if ACR1252, set the LED/buzzer so that LED always lit and buzzer only buzzes when tag scanned and removed
            bool directACR1252Control = LEDAndBuzzerController.IsACR1252ReaderFamilyWithDriver(ControllerData.SelectedReader);
            // The buzzer and LED behaviour is only written when it is still at the default, so an
            // already configured reader is not reprogrammed on every start.
            if (directACR1252Control && Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring)
            {
                try
                {
                    using (LEDAndBuzzerController ledController = new LEDAndBuzzerController(false, ControllerData.SelectedReader))
                    {
                        if (ledController.IsACR1252BuzzerBehaviourDefault()) ledController.SetACR1252BuzzerAndLEDBehaviour(true);
                    }
                }
                catch (Exception rex) { _logger.AddReaderEvent("Error while setting LED/buzzer behaviour - " + rex.Message, "LED/buzzer error", true); }
            }

            _logger.AddReaderEvent("Starting reader monitoring...", "Startup", true);
            // Set before StartMonitoring so callbacks from the monitor and repeat calls to
            // StartScanAndOrReaderPluggedInMonitoring see the reader as monitored.
            ControllerData.MonitoringReader = true;
            if (!string.IsNullOrEmpty(ControllerData.SelectedReader))
            {
                _readerMonitor.StartMonitoring(new string[] { ControllerData.SelectedReader },
                    ReaderInitialisedHandler, CardInsertedHandler, StatusChangedHandler, ReaderExceptionHandler);
            }
            // Set LED directly if ACR1252 control set and require this behaviour
            if (directACR1252Control && Settings.Default.LEDDirectControlDuringScans)
            {
                try
                {
                    using (NFCReaderWrapper readerWrapper = new NFCReaderWrapper(ControllerData.SelectedReader))
                    {
                        using (LEDAndBuzzerController ledController = new LEDAndBuzzerController(readerWrapper, _logger))
                        {
                            // Lights green only after monitoring has started; StopMonitoring turns
                            // it back to red.
                            ledController.DirectLEDControl(false, true);
                        }
                    }
                }
                catch (Exception rex) { _logger.AddReaderEvent("Error while setting green LED - " + rex.Message, "LED/buzzer error", true); }
            }
        }

        // Have both this and the normal start monitoring method so that can have StartScanMonitoring as a callback for the plugin monitoring

        public void StartReaderPluggedInMonitoring(String callingContextMessage, bool usedToBePluggedIn, bool alsoMonitoringUnsupportedReader)
        {
            NoOrUnsupportedReaderController readerController = new NoOrUnsupportedReaderController();
            // When an unsupported reader is already being monitored, the no-reader messages are
            // suppressed because a reader is in fact present.
            if (!alsoMonitoringUnsupportedReader) readerController.ShowNoReaderMessages(usedToBePluggedIn);
            // Only one plug-in monitor is held in ControllerData; a second start is skipped and
            // logged rather than replacing it.
            if (ControllerData.ReaderPluggedInMonitor == null)
            {
                readerController.StartMonitoringForAttachedReader();
            }
            else
            {
                ControllerData.Logger.AddReaderEvent("Unable to restart background monitoring for reader plugin during " + callingContextMessage
                                                     + " because it appears another process has started it first", "Unplugged Reader", true);
            }
        }

        public void StopMonitoring()
        {
            if (_readerMonitor != null)
            {
                try
                {
                    // Stopping can throw if the reader has already gone; the error is only logged
                    // and MonitoringReader is still cleared below.
                    _readerMonitor.StopMonitoring();
                }
                catch (PCSCException ex)
                {
                    UIDispatcher(() =>
                    {
                        _logger.AddReaderEvent("PCSC Exception on stopping monitoring - " + ex.Message + ")", "Error", false);
                    });
                }
            }
            // Cleared even after a failed stop so that a later start is not blocked by the
            // already-monitoring guard.
            ControllerData.MonitoringReader = false;
            // If ACR1252 and LED directly controlled, reset the LED to red
            if (LEDAndBuzzerController.IsACR1252ReaderFamilyWithDriver(ControllerData.SelectedReader) && Settings.Default.LEDDirectControlDuringScans)
            {
                try
                {
                    using (NFCReaderWrapper readerWrapper = new NFCReaderWrapper(ControllerData.SelectedReader))
                    {
                        using (LEDAndBuzzerController ledController = new LEDAndBuzzerController(readerWrapper, _logger))
                        { 
                            ledController.DirectLEDControl(true, false);
                        }
                    }
                }
                catch (Exception rex) { _logger.AddReaderEvent("Error while setting red LED - " + rex.Message, "LED/buzzer error", true); }
            }
        }

        public async Task RefreshMonitoring()
        {
            _logger.AddReaderEvent("Stopping monitoring and refreshing computer status", "Stop Monitoring", false);
            // Stops before the startup sequence so the reader is free while the sequence runs and
            // monitoring can start again afterwards.
            StopMonitoring();
            // This shows the splashscreen then runs the whole startup sequence (though quicker for subsequent times thanks to the caching features)
            CustomSplashScreen splashScreen = new CustomSplashScreen();
            splashScreen.Show();
            StartupController startupController = new StartupController(splashScreen.viewModel);
            await startupController.RunStartupSequence();
            splashScreen.Close();
            // Restart scan monitoring 
            StartScanAndOrReaderPluggedInMonitoring("refresh button click", false);
        }
        
        // Delegated back to the normal thread
        
        private void UIDispatcher(Action action)
        {
            // Invoke blocks the calling monitor thread until the action runs at Background
            // priority on the UI thread.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, action);
        }

        // Display a balloon when a NDEF record is pushed onto a keytag in addition to updating the main client icon

        private void ShowBalloon(string text, bool successBalloon, KeytagStatusImageEnum image)
        {
            // BalloonDisplayTime is in seconds and the balloon takes milliseconds, so 2.5 becomes
            // 2500.
            int displayTime = Convert.ToInt32(Settings.Default.BalloonDisplayTime * 1000);
            // && binds tighter than ||, so this reads as (success and success balloons on) or
            // (error and error balloons on).
            if (successBalloon && Settings.Default.ShowSuccessBalloons || !successBalloon && Settings.Default.ShowErrorBalloons)
            {
                ScanEventBalloonControl balloonUserControl = new ScanEventBalloonControl(text, image);
                ControllerData.NotifyIcon.ShowCustomBalloon(balloonUserControl, System.Windows.Controls.Primitives.PopupAnimation.Slide, displayTime);
            }
            // The sound is governed by its own setting and plays even when the balloon itself is
            // hidden.
            if (Settings.Default.PlaySoundOnBalloonShow) PlaySound(successBalloon);
        }

        public void PlaySound(bool success)
        {
            try
            {
                SoundPlayer player;
                if (success) player = new SoundPlayer(Settings.Default.SuccessSoundFile);
                else player = new SoundPlayer(Settings.Default.ErrorSoundFile);
                // Play is asynchronous; a missing or invalid sound file only gets logged.
                player.Play();
            }
            catch (Exception ex) { _logger.AddReaderEvent("Error when playing sound file -" + ex.Message, "Sound error", false); }
        }

        // Handlers

        public void ReaderInitialisedHandler(CardStatusEventArgs args)
        {
            UIDispatcher(() =>
            {
                _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Reader;
                if (ControllerData.SupportedReader)
                {
                    _logger.AddReaderEvent("Reader Initialised", "Reader successfully monitoring for scans (detected by initialisation event)", false);
                    _viewModel.Summary = "Ready to scan";
                    if (!Settings.Default.ShowMainWindowOnStartup) ControllerData.NotifyIcon.ShowBalloonTip("RenreZo", "Dalvidex Reader ready for scanning...", BalloonIcon.Info);
                  
                }
                else
                {
                    _logger.AddReaderEvent("Reader Initialised", "Unsupported reader now monitoring for scans (detected by initialisation event)", false);
                    _viewModel.Summary = "Unsupported reader detected";
                    if (!Settings.Default.ShowMainWindowOnStartup) ControllerData.NotifyIcon.ShowBalloonTip("RenreZo", "RenreZo has detected a reader but it may not be a Dalvidex Reader", BalloonIcon.Info);
                }
            });
        }

        /// <summary>
        /// Runs as async void, so any exception escaping it would not return to the monitor; every
        /// path is caught below and the outcome is always reported through
        /// UpdateDisplayAndLogsAfterCardRead.
        /// </summary>
        public async void CardInsertedHandler(CardStatusEventArgs args)
        {
            String balloonText = null;
            KeytagStatusImageEnum balloonImage = KeytagStatusImageEnum.Keyfob;
            bool success = false;
            string readerStatus = "";
            bool changeReaderStatusToKeyfob = false;
            bool acr1252 = LEDAndBuzzerController.IsACR1252ReaderFamilyWithDriver(args.ReaderName);
            bool directLEDControl = acr1252 && Settings.Default.LEDDirectControlDuringScans;
            string finalLogDescription;
            string finalLogTitle;
            NFCReaderWrapper readerWrapper;
            LEDAndBuzzerController ledController;
            // Each catch sets finalLogDescription and finalLogTitle so they are definitely
            // assigned after the try; success stays false unless a relevant URL was handed to the
            // browser.
            try
            {
                CardIdentifier identifier = new CardIdentifier(args.Atr);
                // Will throw unknown card exception if cannot identify this card
                string cardType = identifier.GetCardFamily();
                using (readerWrapper = new NFCReaderWrapper(args.ReaderName))
                using (NFCCardReader reader = new NFCCardReader(readerWrapper, args.Atr))
                {
                    // Check the tokenUID, exception thrown if doesn't validate as an NXP token
                    string scanMessage = reader.CheckCardHasData();
                    _logger.AddReaderEvent(args.ReaderName + ": " + cardType + ", " + scanMessage, "Tag tapped", true);
                    // Now read the NDEF data, throws an exception if there's an error
                    byte[] ndefBytes = reader.GetFirstNDEF();
                    // A null result means the tag holds no NDEF record and is reported as blank;
                    // read errors arrive as exceptions, not null.
                    if (ndefBytes != null)
                    {
                        var ndefURI = NDEFTranslator.GetWebsiteFromNDEF(ndefBytes);
                        DomainNameController domainNameController = new DomainNameController(ndefURI);
                        // If this is Dalvidex
                        if (domainNameController.RelevantURL())
                        {
                            string url = domainNameController.RedirectedURL();
                            finalLogDescription = "Website (with redirect): " + url;
                            finalLogTitle = "URL Detected";
                            readerStatus = "Reading Dalvidex keytag";
                            changeReaderStatusToKeyfob = true;
                            var browserController = BrowserController.GetBrowserInteractor();
                            String textAddition = browserController.OpenURL(url, _logger);
                            if (Settings.Default.AddTabControlMessageToBalloon) balloonText = "Dalvidex keytag scanned, " + textAddition + "...";
                            else balloonText = "Keytag scanned, sending to Dalvidex...";
                            // Set before the LED flash so that an InvalidOperationException thrown
                            // while disposing the LED controller is still logged as a processed
                            // scan.
                            success = true;
                            // If processing entirely within the computer then reset the LED
                            if (directLEDControl)
                            {
                                try
                                {
                                    using (ledController = new LEDAndBuzzerController(readerWrapper, _logger))
                                    {
                                        // Flash the LED briefly - minimum number of cycles is 2 by trial and error
                                        await ledController.FlashLED(false, true, 30, 3, false, true);
                                    }
                                }
                                catch (Exception ex) { _logger.AddReaderEvent("Exception while flashing green LED for scan - most likely keytag removed too quickly : " + ex.Message, "LED/Buzzer Error", true); }
                                // Reconnects after the LED commands so the reader is back in a
                                // usable state for the card; failures are only logged because the
                                // scan itself has already been sent.
                                try { reader.ReConnectReader(); } catch (PCSCException prex) { _logger.AddReaderEvent("PCSC Exception during reader reconnect (after LED control) : " + prex.Message, "LED/Buzzer Error", true); } catch (Exception prex) { _logger.AddReaderEvent("Exception during reader reconnect (after LED control) : " + prex.Message, "LED/Buzzer Error", true); }
                            }
                        }
                        // Or not 
                        else
                        {
                            finalLogDescription = "Non-Dalvidex website: " + ndefURI;
                            finalLogTitle = "Non-Dalvidex fob";
                            readerStatus = "Non-Dalvidex keytag on reader";
                            changeReaderStatusToKeyfob = true;
                            balloonText = "This is not a Dalvidex keytag";
                        }
                    }
                    // Empty - NDEF data can't be blank
                    else
                    {
                        finalLogDescription = "This tag has not been encoded";
                        finalLogTitle = "Empty Tag";
                        readerStatus = "Blank keytag on reader";
                        changeReaderStatusToKeyfob = true;
                        balloonText = "This keytag is empty";
                    }
                }
            }
            // Removed too quickly exceptions - treat all of these as "this keytag has been read before being removed too quickly
            catch (RemovedCardException)
            {
                finalLogDescription = "The tag was removed before all data could be read, please scan again";
                finalLogTitle = "Tag Removed";
                balloonText = "The keytag was removed too quickly, please scan again";
            }
            catch (CardRemovedBeforeATRReadException ex)
            {
                finalLogDescription = ex.Message;
                finalLogTitle = "Tag Removed";
                balloonText = "The keytag was removed too quickly, please scan again";
            }
            catch (APDUCommandResponseError ex)
            {
                finalLogDescription = ex.Message;
                // Compared by string name; this SW1 warning is treated as a keytag pulled away
                // mid-read rather than a real APDU fault, so the reader status is left unchanged.
                if (ex.APDUSW1ErrorCode == "WarningNVDataChanged")
                {
                    finalLogTitle = "Tag Removed";
                    balloonText = "The keytag was removed too quickly, please scan again";
                }
                else
                {
                    finalLogTitle = "APDU Error";
                    readerStatus = "Tag Scan Error";
                    changeReaderStatusToKeyfob = true;
                    balloonText = "An error occurred, please scan again";
                }
            }
            catch (InvalidOperationException ex)
            {
                // LEDAndBuzzer code doesn't check if reader is connected, so if the keytag is removed quickly then get this exception on disposing of the LEDAndBuzzer class
                // Will only occur if have an LEDAndBuzzer included in a scan (eg ACR1252 with LED/buzzer control on) hence currently special casing here
                finalLogTitle = "Tag Removed";
                // success can only be true here if the exception came from LED handling after the
                // URL was opened.
                if (success)
                {
                    finalLogDescription = "Have successfully processed scan, but LED control caused InvalidOperationException - " + ex.Message;
                    // the kind of balloon text we'd want where we haven't successfully set a balloon (URL found on a non-ACR1252 reader)
                    if (balloonText == null) balloonText = "Scan sent to Dalvidex, but the keytag was removed a bit too quickly";
                }
                else
                {
                    finalLogDescription = "LED control also caused InvalidOperationException in dispose handlers - " + ex.Message;
                    balloonText = "The keytag was removed too quickly, please scan again";
                }
            }
            catch (NotSupportedException ex)
            {
                // An early working version used the inbuilt empty NDEF file (NDEF file 2) for Tag 4 'unblock' data, but latter cards (March 2025+) lock with this containing data (weird)
                // So now using an extra custom NDEF file that is known to be empty from the start   
                // So far always know what the card is and can get card data, just can't access unlocked files so not sure it's been blocked
                finalLogDescription = "Card Format Exception : " + ex.Message;
                finalLogTitle = "Not Supported Error";
                readerStatus = "Unsupported keytag on reader";
                changeReaderStatusToKeyfob = true;
                balloonText = "An error occurred, please scan again";
            }
            catch (PCSCException ex)
            {
                finalLogDescription = "PCSC Exception : " + ex.Message;
                finalLogTitle = "Tag Scan Error";
                balloonText = "An error occurred, please scan again";
            }
            catch (Exception ex)
            { // Reference to internal class means can't have more specific exception handling
                // Matched by type name because the exception class cannot be referenced here;
                // renaming that type upstream would silently route it to the unrecognised branch
                // below, which also dumps a full stack trace.
                if (ex.GetType().Name == "InvalidApduException")
                {
                    finalLogDescription = "APDU Exception : " + ex.Message;
                    finalLogTitle = "Tag Scan Error";
                    balloonText = "An error occurred, please scan again";
                }
                else
                {
                    finalLogDescription = "Unrecognised Exception : " + ex.Message;
                    finalLogTitle = "Tag Scan Error";
                    balloonText = "An unrecognised error occurred, please scan again";
                    _logger.AddReaderEvent(ex.ToString(), "Unrecognised exception stack trace", true);
                }
            }
            // If ACR1252 reader and the scan did not succeed, then flash red LED (or buzz buzzer)
            if (!success && (directLEDControl || acr1252))
            {
                bool displayUpdated = false;
                try
                {
                    // A fresh wrapper is opened because the one from the scan has already been
                    // disposed by its using block, and the keytag may be gone by now.
                    using (readerWrapper = new NFCReaderWrapper(args.ReaderName))
                    {
                        using (ledController = new LEDAndBuzzerController(readerWrapper, _logger))
                        {
                            // Start red LED Flash/sound buzzer (remember twice through loop to sound a 'short' buzz) - should say have finished when the balloon is shown
                            if (directLEDControl) ledController.InitialLEDAndBuzzerWarning();
                            else await ledController.SoundBuzzerWarning(20, 1);
                            // And balloon and event log results for all scan statuses - avoids the case of 'hanging' while the LED/buzzer generates the error
                            UpdateDisplayAndLogsAfterCardRead(balloonText, finalLogDescription, finalLogTitle, changeReaderStatusToKeyfob, readerStatus, success, balloonImage);
                            displayUpdated = true;
                            
                            // Finish the final two cycles after display sorted
                            if (directLEDControl) await ledController.ContinueLEDAndBuzzerWarning(false, true);
                            else await ledController.SoundBuzzerWarning(20, 2);
                        }
                    }
                }
                catch (Exception ex) { _logger.AddReaderEvent("Error while setting red LED/buzzer - " + ex.Message, "LED/buzzer error", true); }
                // The result is still shown when the LED/buzzer failed before it was displayed.
                if (!displayUpdated) UpdateDisplayAndLogsAfterCardRead(balloonText, finalLogDescription, finalLogTitle, changeReaderStatusToKeyfob, readerStatus, success, balloonImage);
            }
            else UpdateDisplayAndLogsAfterCardRead(balloonText, finalLogDescription, finalLogTitle, changeReaderStatusToKeyfob, readerStatus, success, balloonImage);
        }

        public void StatusChangedHandler(StatusChangeEventArgs args)
        {
            UIDispatcher(() =>
            {
                // Compares whole flag values, so a combination not listed here, such as Present
                // with Exclusive, falls through to the unsure branch and is logged.
                if (args.NewState == SCRState.Empty)
                {
                    _viewModel.Summary = "Ready to scan";
                    _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Reader;
                }
                else if (args.NewState == SCRState.Present || args.NewState == (SCRState.Present | SCRState.Unpowered) || args.NewState == (SCRState.Present | SCRState.InUse))
                {
                    _viewModel.Summary = "Keytag on reader";
                    _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Keyfob;
                }
                else 
                {
                    _viewModel.Summary = "Unsure of reader status";
                    _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Reader;
                    _logger.AddReaderEvent("Unrecognised reader state -  " + args.NewState.ToString(), "Error", false);
                }
            }
            );
        }

        public void ReaderExceptionHandler(PCSCException ex)
        {
            // If this is a generic sharing violation with a reader already in use (sometimes occurs even after checking that no monitoring is happening)
            // or a reader unplugged situation then work out what's happened and update accordingly 
            StopMonitoring();
            // The dispatcher action is an async lambda, so Invoke returns at the first await and
            // the rest of the recovery runs later on the UI thread.
            UIDispatcher(async () => {
                NoOrUnsupportedReaderController readerController = new NoOrUnsupportedReaderController();
                (bool readerUnplugged, bool supportedReaderDetected, bool supportedReaderNowPlugged) = await readerController.GetReaderChangedStatus();
                
                if (readerUnplugged || supportedReaderDetected)
                {
                    if (supportedReaderDetected)
                    {
                        if (supportedReaderNowPlugged) _logger.AddReaderEvent("Dalvidex reader " + ControllerData.SelectedReader + " detected when other reader unplugged, so now switching to monitoring that reader instead", "Unplugged Reader", false);
                        else _logger.AddReaderEvent("Unsupported reader " + ControllerData.SelectedReader + " remains after other reader unplugged, so will both start monitoring the remaining reader for scans" +
                                                    " and monitoring for a supported Dalvidex reader being plugged in", "Unplugged Reader", false);
                    }
                    else _logger.AddReaderEvent("The reader appears to have been unplugged, starting monitoring for it being plugged back in", "Unplugged Reader", false);
                    // Kept as an ordinary event rather than an error because an exception from the
                    // monitor is the expected signal that the reader was removed.
                    _logger.AddReaderEvent("This is expected behaviour, but a PCSC Exception was thrown when reader uplugged - " + ex.Message + ")", "Unplugged Reader", false);
                    ControllerData.MainController.StartScanAndOrReaderPluggedInMonitoring("reader unplugged handler", true);
                }
                // If still plugged in need to restart monitoring, and restart monitoring for it being plugged back in in case unplugged and replugged before error detected
                else
                {
                    _logger.AddReaderEvent("PCSC Exception thrown but reader still appears to be plugged in - " + ex.Message + ")", "Error", false);
                    _viewModel.Summary = "Reader error reported";
                    _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Reader;
                    _viewModel.ReaderSelectionStatus = StatusImageEnum.Error;
                    _viewModel.ReaderSelectionStatusText = "Reader error reported";
                    // Passes usedToBePluggedIn as true so that, if no reader is found, the
                    // messages shown are the ones for a reader that was unplugged.
                    ControllerData.MainController.StartScanAndOrReaderPluggedInMonitoring("reader exception handler", true);
                    // Set straight after the restart call without checking its outcome, so the
                    // success status follows any restart attempt that did not throw.
                    _viewModel.ReaderSelectionStatus = StatusImageEnum.Success;
                    _viewModel.ReaderSelectionStatusText = "Reader error reported but have successfully restarted monitoring";
                }
            });
        }

        // Small method to avoid duplicate code when LED/buzzer control is on or off
        private void UpdateDisplayAndLogsAfterCardRead(string balloonText, string finalLogDescription, string finalLogTitle, bool changeReaderStatusToKeyfob, string readerStatus, bool success, KeytagStatusImageEnum balloonImage)
        {
            UIDispatcher(() =>
            {
                // All view-model and balloon updates go through the dispatcher because scan
                // callbacks arrive on the monitor thread.
                _viewModel.LastScanTime = DateTime.Now;
                _viewModel.LastScanSummary = balloonText;
                _logger.AddReaderEvent(finalLogDescription, finalLogTitle, false);
                if (changeReaderStatusToKeyfob)
                {
                    _viewModel.ReaderStatusImage = KeytagStatusImageEnum.Keyfob;
                    _viewModel.Summary = readerStatus;
                }
                ShowBalloon(balloonText, success, balloonImage);
            });
        }
    }
}
