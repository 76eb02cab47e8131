/*
 * Runs the startup checks in a fixed order and records each result twice: on the splash view model
 * given to the constructor, and on the shared ControllerData.ReaderStatus. Each step reports
 * through ShowAndLogText, which logs the text, optionally shows it on the splash and keeps it as
 * lastMessage. The step then copies its splash status and lastMessage into ReaderStatus. Reader
 * detection lists PC/SC readers, drops ignored ones and picks one using the PreferredReader
 * setting, storing the choice in ControllerData for later steps and other controllers.
 * CheckForReaders can also run alone with the pacing delays skipped.
 */
using System;
using Environment = System.Environment;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

using RenreZo.ValueConverters;
using RenreZo.ViewModels;
using RenreZo.NFCReader;

namespace RenreZo.Controller
{
    public class StartupController
    {
        /// <summary>
        /// Every check writes its checked flag and status image here, and the values are copied
        /// into ControllerData.ReaderStatus afterwards.
        /// </summary>
        private SplashScreenStatusViewModel splash;
        /// <summary>
        /// Read once at construction, so a settings change takes effect only for a new controller.
        /// </summary>
        private bool showText;
        /// <summary>
        /// Most recent message from ShowAndLogText. Steps copy it into the ReaderStatus text
        /// fields, so whatever was shown last becomes the stored status text.
        /// </summary>
        private string lastMessage;

        public StartupController(SplashScreenStatusViewModel splashScreen)
        {
            this.splash = splashScreen;
            showText = Properties.Settings.Default.ShowTextOnSplashScreen;
        }

        /// <summary>
        /// Reader detection has to come first, because the LED step reads the SelectedReader and
        /// SupportedReader values it stores. A pause follows each step so its message stays
        /// readable.
        /// </summary>
        public async Task RunStartupSequence()
        {
            await CheckForReaders();
            await IntroduceDelay();
            await ConfigureLEDAndBuzzer();
            await IntroduceDelay();
            await CheckForNoMiniDriverOrCPS();            
            await IntroduceDelay();
            await CheckForInternet();
            await IntroduceDelay();
            await MinimizeToTray();
            await IntroduceDelay();

            ControllerData.ReaderStatus.LastReaderStatusCheck = DateTime.Now;
        }

        /// <summary>
        /// StartupMessageDelay is in seconds, so 0.5 waits 500 ms. Zero or a negative value skips
        /// the wait entirely.
        /// </summary>
        private async Task IntroduceDelay()
        {
            if (Properties.Settings.Default.StartupMessageDelay > 0)
            {
                await Task.Delay(Convert.ToInt32(Properties.Settings.Default.StartupMessageDelay * 1000))
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shows the text on the screen if the parameter is set in the settings, and logs it centrallly
        /// </summary>
        /// <param name="text">The text to display on the splash screen</param>
        private void ShowAndLogText(string text)
        {
            // When text display is off, the splash keeps its old text, but logging and lastMessage
            // still update.
            if (showText)
            {
                splash.StartupText = text;
            }
            lastMessage = text;
            ControllerData.Logger.AddReaderEvent(text, "Startup check", false);
        }

        /// <summary>
        /// Pass true to skip the pacing delays, as the later reader recheck does. Only PC/SC
        /// exceptions are caught here; any other exception reaches the caller.
        /// </summary>
        public async Task CheckForReaders(bool overrideArtificialDelay = false)
        {
            ShowAndLogText("Searching for Dalvidex readers...");
            splash.ReaderChecked = true;

            if (!overrideArtificialDelay) await IntroduceDelay();

            var readerMonitor = new NFCReader.NFCMonitor();
            string[] readers = null;
            bool noReaders = false;
            string noReadersMessage = "";

            try
            {
                readers = readerMonitor.GetReaders();
                // The stored list is the raw one, before ignored readers are removed.
                ControllerData.ConnectedReaders = readers;

                if (readers != null && readers.Count() > 0)
                {
                    // SelectPreferredReader returns false only when every listed reader is on the
                    // ignore list. That case is then reported the same way as finding no readers
                    // at all.
                    noReaders = !SelectPreferredReader(readers);
                    if (!overrideArtificialDelay) await IntroduceDelay();
                }
                else
                {
                    noReaders = true;
                }
            }
            catch (PCSC.Exceptions.PCSCException ex)
            {
                // A PC/SC failure counts as no readers, and its message is shown as an extra line
                // by NoReadersDetected.
                noReaders = true;
                noReadersMessage = ex.Message;
            }

            if (noReaders)
            {
                await NoReadersDetected(noReadersMessage, overrideArtificialDelay);
            }

            // This copy happens on every path, so ReaderStatus ends up with the last message and
            // status from whichever branch ran.
            ControllerData.ReaderStatus.ReaderSelectionStatus = splash.ReaderStatus;
            ControllerData.ReaderStatus.ReaderSelectionStatusText = lastMessage;
            ControllerData.ReaderStatus.ReaderTypeImage = splash.ReaderTypeImage;
        }

        /// <summary>
        /// Preferred names are matched exactly and case-sensitively, unlike the ignore list. For
        /// example, PreferredReader "A 0, B 0" becomes ["A 0", "B 0"] after trimming.
        /// </summary>
        private bool SelectPreferredReader(string[] allReaders)
        {
            var readers = ReduceReaderListToNotIgnored(allReaders);

            if (readers == null || readers.Count() == 0)
            {
                return false;
            }

            string[] preferred = Properties.Settings.Default.PreferredReader.Split(new[] { ',' });
            for (int i = 0; i < preferred.Length; i++)
            {
                preferred[i] = preferred[i].Trim();
            }

            // Starts unsupported, and only an exact match below sets it back to true.
            ControllerData.SupportedReader = false;

            // A lone reader is always selected. The preferred list only decides whether it is
            // marked supported or shown with a warning.
            if (readers.Count() == 1)
            {
                ControllerData.SelectedReader = readers[0];
                bool preferredInList = false;

                if (preferred != null && preferred.Count() > 0)
                {
                    for (int i = 0; i < preferred.Count() && !preferredInList; i++)
                    {
                        if (readers[0] == preferred[i])
                        {
                            preferredInList = true;
                            ControllerData.SupportedReader = true;
                        }
                    }
                }

                if (preferredInList)
                {
                    ShowAndLogText("Dalvidex reader detected (" + readers[0] + ")");
                    splash.ReaderStatus = StatusImageEnum.Success;
                    // The reader type image is set only on success. Warning branches leave it
                    // unchanged.
                    splash.ReaderTypeImage = LEDAndBuzzerController.GetSimpleReaderType(ControllerData.SelectedReader, true);
                }
                else
                {
                    ShowAndLogText(readers[0] + " smart card reader detected, this reader may not be supported");
                    splash.ReaderStatus = StatusImageEnum.Warning;
                }
            }
            else
            {
                bool foundAPreferredReader = false;

                if (preferred != null && preferred.Count() > 0)
                {
                    // The preferred list's order sets the priority, not the reader list's order.
                    // With readers ["B 0", "A 0"] and preferred ["A 0", "B 0"], position 0 matches
                    // "A 0" at index 1, so "A 0" is selected even though "B 0" comes first.
                    int preferredReaderSearchPosition = 0;

                    // The reader list is written to the log only during the first pass, for
                    // preferred position 0.
                    bool loggingReaderList = true;
                    while (!foundAPreferredReader && preferredReaderSearchPosition < preferred.Count())
                    {
                        // The inner loop keeps going after a match, so the first pass still logs
                        // every reader. The while condition then ends the search.
                        for (int i = 0; i < readers.Count(); i++)
                        {
                            string reader = readers[i];
                            if (loggingReaderList)
                            {
                                // only log the readers once
                                ControllerData.Logger.AddReaderEvent("Reader " + (i + 1).ToString() + ": " + reader, "Reader List", false);
                            }

                            if (reader == preferred[preferredReaderSearchPosition])
                            {
                                foundAPreferredReader = true;
                                ControllerData.SelectedReader = reader;
                                ControllerData.SupportedReader = true;
                                ShowAndLogText("Dalvidex reader detected (" + reader + ")" + " from " + readers.Count().ToString() + " available");
                                splash.ReaderStatus = StatusImageEnum.Success;
                                splash.ReaderTypeImage = LEDAndBuzzerController.GetSimpleReaderType(ControllerData.SelectedReader, true);
                            }
                        }
                        preferredReaderSearchPosition++;
                        if (loggingReaderList)
                        {
                            loggingReaderList = false;
                        }
                    }
                }

                // With no preferred match, the first remaining reader is used. SupportedReader
                // stays false, and the status is a warning.
                if (!foundAPreferredReader)
                {
                    ControllerData.SelectedReader = readers[0];
                    ShowAndLogText(readers.Count().ToString() + " smart card readers detected, first one selected (" + readers[0] + "), this reader may not be supported");
                    splash.ReaderStatus = StatusImageEnum.Warning;
                }
            }

            // Reaching this point means at least one reader survived filtering, so a reader has
            // always been selected.
            return true;
        }

        /// <summary>
        /// Returns the readers not matched by the IgnoreReaders setting, keeping their order. If
        /// the setting is blank or whitespace, nothing is ignored.
        /// </summary>
        private string[] ReduceReaderListToNotIgnored(string[] allReaders)
        {
            string[] commaSeparatedIgnoredReaders = null;
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.IgnoreReaders))
            {
                commaSeparatedIgnoredReaders = Properties.Settings.Default.IgnoreReaders.Split(new[] { ',' });

                for (int i = 0; i < commaSeparatedIgnoredReaders.Length; i++)
                {
                    // Trim off any spaces at the start/end of the readername in the settings, to make it more robust
                    commaSeparatedIgnoredReaders[i] = commaSeparatedIgnoredReaders[i].Trim().ToLower();
                }
            }

            // Each reader is checked against the ignore entries, trimmed and lower-cased above,
            // when ToArray runs.
            var filteredList = allReaders.Where(reader => !IsReaderIgnored(reader, commaSeparatedIgnoredReaders));
            return filteredList.ToArray();
        }

        private bool IsReaderIgnored(string readerName, string[] commaSeparatedIgnoredReaders)
        {
            // A null or empty ignore list ignores nothing.
            if (commaSeparatedIgnoredReaders == null || commaSeparatedIgnoredReaders.Count() == 0)
                return false;

            bool result = false;
            for (int i = 0; i < commaSeparatedIgnoredReaders.Count() && !result; i++)
            {
                // Blank entries are skipped, as in the middle of "a,,b". Without this check,
                // Contains would match every name.
                if (!string.IsNullOrWhiteSpace(commaSeparatedIgnoredReaders[i]))
                {
                    // The match is a case-insensitive substring test, so an entry "virtual" drops
                    // "Some Virtual Reader 0". The loop stops at the first entry that matches.
                    result = readerName.ToLower().Contains(commaSeparatedIgnoredReaders[i]);

                    if (result)
                    {
                        // Each ignored reader also updates the splash text and lastMessage. A
                        // later message in CheckForReaders then replaces it.
                        ShowAndLogText("Ignoring reader " + readerName + " as definitely not a valid Dalvidex Reader");
                    }
                }
            }

            return result;
        }

        private async Task NoReadersDetected(string errorMessage, bool overrideArtificialDelay)
        {
            // Clearing the selection to null is what GetReaderChangedStatus reads as no reader.
            ControllerData.SelectedReader = null;
            ShowAndLogText("Warning - no smart card readers have been detected...");
            
            if (!overrideArtificialDelay) await IntroduceDelay();
            
            if (!string.IsNullOrEmpty(errorMessage))
            {
                ShowAndLogText("Smart card API error message - " + errorMessage);
                if (!overrideArtificialDelay) await IntroduceDelay();
            }

            splash.ReaderStatus = StatusImageEnum.Error;
            // This last message becomes lastMessage, which CheckForReaders copies into
            // ReaderSelectionStatusText.
            ShowAndLogText("Please insert a Dalvidex reader into your computer");
        }

        private async Task ConfigureLEDAndBuzzer()
        {
            // Runs only when the supported reader has exactly this one name. For any other reader,
            // the step does nothing and shows no message.
            if (ControllerData.SupportedReader && ControllerData.SelectedReader == "ACS ACR122 0")
            {
                ShowAndLogText("Setting ACR122 LED preferences...");
                await IntroduceDelay();
                // The LED controller is disposed as soon as the settings have been sent.
                using (var ledController = new LEDAndBuzzerController(false, ControllerData.SelectedReader))
                {
                    ledController.LegacyDirectLEDAndBuzzerControl();
                }
            }
        }

        private async Task CheckForNoMiniDriverOrCPS()
        {
            // Tracks whether either sub-check has run, so CPS knows whether to append to the
            // existing text and the skip message appears only when neither ran.
            bool noSubResultShownYet = true;
            if (Properties.Settings.Default.CheckForNoMiniDriverRegKey)
            {
                await CheckForNoMiniDriver();
                noSubResultShownYet = false;
            }
            if (Properties.Settings.Default.CheckForCertPropServ)
            {
                // When both checks run, the CPS result overwrites ServiceDisableStatus, while the
                // texts are joined. For example, a missing registry key (warning) plus a stopped
                // service (success) ends with status Success, with both messages kept.
                await CheckForCPS(!noSubResultShownYet);
                noSubResultShownYet = false;
            }

            if (noSubResultShownYet)
            {
                ShowAndLogText("Skipping No Mini-Driver registry key/Certificate Propagation Service check");
                splash.ServiceDisableChecked = true;
                ControllerData.ReaderStatus.ServiceDisableStatusText = lastMessage;
            }
        }

        private async Task CheckForNoMiniDriver()
        {
            ShowAndLogText("Checking no mini-driver registry key...");
            splash.ServiceDisableChecked = true;
            await IntroduceDelay();

            try
            {
                // Only whether this key exists is tested; none of its values are read.
                string regKeyName = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\" + Properties.Settings.Default.NoMiniDriverRegKeyName;
                RegistryKey regKey;

                // https://stackoverflow.com/questions/467618/x64-application-uses-registry-entries-from-wow3264-node
                // From stackoverflow link above ^^^
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    using RegistryKey localMachine = RegistryKey
                        .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    // The 64-bit view avoids registry redirection, so a 32-bit process reads the
                    // native key rather than its WOW6432Node copy.
                    regKey = localMachine.OpenSubKey(regKeyName);
                }
                else
                {
                    regKey = Registry.LocalMachine.OpenSubKey(regKeyName);
                }

                if (regKey != null)
                {
                    ShowAndLogText("No minidriver check successful.");
                    splash.ServiceDisableStatus = StatusImageEnum.Success;
                }
                else
                {
                    ShowAndLogText("No minidriver registry check failed. This may cause performance issues when scanning Dalvidex keytags.");
                    splash.ServiceDisableStatus = StatusImageEnum.Warning;
                }
                regKey?.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure here, such as denied registry access, is shown as an error status
                // instead of stopping the startup sequence.
                ShowAndLogText(ex.GetType() + " - " + ex.Message);
                splash.ServiceDisableStatus = StatusImageEnum.Error;
            }

            ControllerData.ReaderStatus.ServiceDisableStatus = splash.ServiceDisableStatus;
            ControllerData.ReaderStatus.ServiceDisableStatusText = lastMessage;
        }

        private async Task CheckForCPS(bool statusAlreadyShowsNoMiniDriverStatus)
        {
            ShowAndLogText("Checking Certificate Propagation Service...");
            splash.ServiceDisableChecked = true;
            await IntroduceDelay();

            try
            {
                var cpsController = new CertificatePropagationServiceController();

                // A running or pending service leads to a stop attempt only if
                // AttemptToStopCertPropServ is set; otherwise it is reported as a warning.
                bool serviceRunningOrPending = cpsController.ServiceRunningOrPending();
                if (serviceRunningOrPending)
                {
                    if (Properties.Settings.Default.AttemptToStopCertPropServ)
                    {
                        ShowAndLogText("Attempting to stop Certificate Propagation Service (admin privileges required)...");
                        await IntroduceDelay();

                        if (await cpsController.StopService())
                        {
                            ShowAndLogText("Certificate Propagation Service successfully stopped");
                            splash.ServiceDisableStatus = StatusImageEnum.Success;
                        }
                        else
                        {
                            ShowAndLogText("Certificate Propagation Service could not be stopped. This may cause intermittent problems when scanning keytags.");
                            splash.ServiceDisableStatus = StatusImageEnum.Warning;
                        }
                    }
                    else
                    {
                        ShowAndLogText("Certificate Propagation Service is running. This may cause intermittent problems when scanning keytags.");
                        splash.ServiceDisableStatus = StatusImageEnum.Warning;
                    }
                }
                else
                {
                    ShowAndLogText("Certificate Propagation Service is already stopped");
                    splash.ServiceDisableStatus = StatusImageEnum.Success;
                }                
            }
            catch (PlatformNotSupportedException ex)
            {
                ShowAndLogText(ex.Message);
                splash.ServiceDisableStatus = StatusImageEnum.Error;
            }

            ControllerData.ReaderStatus.ServiceDisableStatus = splash.ServiceDisableStatus;
            // When the registry check already wrote text, this result is appended after a space
            // instead of replacing it.
            if (statusAlreadyShowsNoMiniDriverStatus)
            {
                ControllerData.ReaderStatus.ServiceDisableStatusText +=
                    " " + lastMessage;
            }
            else
            {
                ControllerData.ReaderStatus.ServiceDisableStatusText = lastMessage;
            }
        }

        /// <summary>
        /// Checks internet connection, and if that's fine then checks that the Dalvidex website can be reached
        /// </summary>
        private async Task CheckForInternet()
        {
            // When skipped, InternetStatus is copied from the splash unchanged and nothing is set
            // to success or error.
            if (!Properties.Settings.Default.CheckInternetConnection)
            {
                ShowAndLogText("Skipping internet connection check");
                splash.InternetChecked = true;
                ControllerData.ReaderStatus.InternetStatus = splash.InternetStatus;
                ControllerData.ReaderStatus.InternetStatusText = lastMessage;
                return;
            }

            ShowAndLogText("Checking for internet connection...");
            splash.InternetChecked = true;
            await IntroduceDelay();

            InternetStatusController isc = new InternetStatusController();

            // Without a network, the website check is not attempted and the status is Error.
            if (!isc.NetworkAccessible())
            {
                ShowAndLogText("Error - your machine does not appear to have an internet connection");
                splash.InternetStatus = StatusImageEnum.Error;
            }
            else
            {
                ShowAndLogText("Network connection found");
                await IntroduceDelay();
                
                if (Properties.Settings.Default.CheckDalvidexHeartbeat)
                {
                    if (await isc.CheckDalvidexAccessible())
                    {
                        ShowAndLogText("Dalvidex website successfully contacted");
                        splash.InternetStatus = StatusImageEnum.Success;
                    }
                    else
                    {
                        ShowAndLogText("Error - the Dalvidex website does not appear to be accessible");
                        splash.InternetStatus = StatusImageEnum.Error;
                    }
                }
                else
                {
                    // With the heartbeat check off, finding a network is enough. The stored text
                    // is then "Network connection found".
                    splash.InternetStatus = StatusImageEnum.Success;
                }
            }

            ControllerData.ReaderStatus.InternetStatus = splash.InternetStatus;
            ControllerData.ReaderStatus.InternetStatusText = lastMessage;
        }

        private async Task MinimizeToTray()
        {
            splash.MinimizingToTray = true;
            ShowAndLogText("Minimizing to System Tray");
            await IntroduceDelay();

            // Resetting every flag and status to None clears the splash for a later display.
            // ReaderStatus keeps the copies already made.
            splash.ReaderChecked = false;
            splash.ServiceDisableChecked = false;
            splash.InternetChecked = false;
            splash.ReaderStatus = StatusImageEnum.None;
            splash.ServiceDisableStatus = StatusImageEnum.None;
            splash.InternetStatus = StatusImageEnum.None;
        }
    }
}
