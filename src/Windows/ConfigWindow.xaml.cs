using RenreZo.Controller;
using RenreZo.Properties;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;

namespace RenreZo.Windows
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        /// <summary>
        /// Set only by the Save button, so Window_Closing can tell a save-and-close from any other
        /// way of closing and skip its warning.
        /// </summary>
        private bool _closedCorrectly;

        //The name of the registry value we set
        private const string REGISTRYVALUENAME = "RenreZo";

        //used to prevent event handling when setting the DisplayLEDs checkbox to a non default value, as LEDControl has not been set up yet
        private bool _ignoreDisplayLEDStatusChange;

        //used to prevent the user finding a way to overload the LED test button
        private bool _testLEDInProgress;


        public ConfigWindow()
        {
            InitializeComponent();

            // The bindings for UserNames and RegistryKeyForAllUsers point straight at
            // Settings.Default, so edits take effect at once in memory and are only written to
            // disk by Save.
            DataContext = Settings.Default;

            //Populate preferred environment list
            foreach (string environment in Settings.Default.EnvironmentList)
            {
                // The items are added by hand from the EnvironmentList setting, so the list is
                // filled once when the window opens.
                preferredEnvironmentComboBox.Items.Add(environment);
            }

            //Set the extra ACR1252 visibility rows depending if the current reader family is one where firmware LED control works
            if (ControllerData.SupportedReader && LEDAndBuzzerController.IsACR1252ReaderFamilyWithDriver(ControllerData.SelectedReader))
            {
                // The customisable state is shown only when the reader is supported and belongs to
                // the ACR1252 family with its driver. Every other case falls through to the
                // explanation that it cannot be customised.
                NotACR1252BuzzerMessage.Visibility = Visibility.Collapsed;
                ACR1252BuzzerMessage.Visibility = Visibility.Visible;

                //We only allow getting or setting reader firmware behaviour when an ACR1252 reader is the selected reader
                GetReaderBehaviourButton.Visibility = Visibility.Visible;
                TestLEDButton.Visibility = Visibility.Visible;
            }
            else
            {
                NotACR1252BuzzerMessage.Visibility = Visibility.Visible;
                ACR1252BuzzerMessage.Visibility = Visibility.Collapsed;

                // Hidden so that no firmware command is ever sent to a reader outside the ACR1252
                // family.
                GetReaderBehaviourButton.Visibility = Visibility.Collapsed;
                TestLEDButton.Visibility = Visibility.Collapsed;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.Save();
            _closedCorrectly = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Answering No cancels the close and keeps the window open. Answering Yes closes it,
            // but changes already made to Settings.Default stay live for the rest of this run.
            if (!_closedCorrectly && MessageBox.Show("Are you sure you want to exit without saving? Any changes will be applied, but will then be lost when this app is next restarted.", "Closing without saving",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        private void AddUserButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(newUserName.Text))
            {
                Settings.Default.UserNames.Add(newUserName.Text);
                // The list is bound to the settings collection, so it is redrawn here to show the
                // new entry. Duplicate names are not rejected, and text that is only whitespace
                // passes the check.
                userNamesListBox.Items.Refresh();
            }
            else
            {
                MessageBox.Show("Please enter a username then click Add", "Validation error", MessageBoxButton.OK);
            }
        }
        
        private void ClearAllUsersButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.UserNames.Clear();
            // The list is redrawn so that it shows the now empty collection.
            userNamesListBox.Items.Refresh();
        }

        private void GetStartupRegistrySettingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Is there a value in this registry key
                using RegistryKey regKey = GetStartupRegistryKey(false);
                if (!string.IsNullOrEmpty(regKey.GetValue(REGISTRYVALUENAME, "").ToString()))
                {
                    //Yes - so currently on/enabled
                    SetStartupRegistryOffButton.Visibility = Visibility.Visible;
                    // Only the Off button is revealed here, and the On button stays collapsed, so
                    // exactly one action matches the current state.
                    SetStartupRegistryExplainText.Text= "(currently set to on)";
                }
                else
                {
                    //No, so currently off/disabled
                    SetStartupRegistryOnButton.Visibility = Visibility.Visible;
                    SetStartupRegistryExplainText.Text = "(currently set to off)";

                    //But registry can also be per machine via _properties setting
                    SetStartupRegistryLocationCheckbox.IsEnabled = true;
                }

                // The button is hidden only on success. After an exception it stays visible so the
                // user can try again.
                GetStartupRegistrySettingButton.Visibility = Visibility.Collapsed;
            }
            catch (SecurityException secex)
            {
                ControllerData.Logger.AddReaderEvent($"Security exception when trying to read registry key: {secex.Message}", "Registry Security exception");

                MessageBox.Show("Sorry but this function requires access to your Windows registry, and a permissions problem has been encountered. Please try restarting this program as an administrator.", "Security error", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                ControllerData.Logger.AddReaderEvent($"Unrecognised exception when trying to read registry key: {ex.Message}", "Registry access exception");

                MessageBox.Show("This function requires access to your Windows registry, and a problem has been encountered while trying to read the registry key. Please try restarting this program as an administrator.", "Unrecognised error", MessageBoxButton.OK);
            }
        }

        private void SetStartupRegistryOnButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is wrapped in quotes so that a path containing spaces is still read as
                // one command by the Run key.
                using RegistryKey regKey = GetStartupRegistryKey(true);
                regKey.SetValue(REGISTRYVALUENAME, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                SetStartupRegistryOnButton.Visibility = Visibility.Collapsed;
                SetStartupRegistryOffButton.Visibility = Visibility.Visible;
                SetStartupRegistryExplainText.Text = "(currently set to on)";
                // While a startup value exists, the all-users choice is locked, so the scope used
                // to delete the value matches the scope it was written under.
                SetStartupRegistryLocationCheckbox.IsEnabled = false;
            }
            catch (SecurityException secex)
            {
                ControllerData.Logger.AddReaderEvent($"Security exception when trying to set registry key: {secex.Message}", "Registry Security exception");

                MessageBox.Show("Sorry but this function requires access to your Windows registry, and a permissions problem has been encountered. Please try restarting this program as an administrator.", "Security error", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                ControllerData.Logger.AddReaderEvent($"Unrecognised exception when trying to read registry key: {ex.Message}", "Registry access exception");

                MessageBox.Show("This function requires access to your Windows registry, and a problem has been encountered while trying to set the registry key. Please try restarting this program as an administrator.", "Unrecognised error", MessageBoxButton.OK);
            }
        }

        private void SetStartupRegistryOffButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using RegistryKey regKey = GetStartupRegistryKey(true);
                // Passing true makes a missing value throw ArgumentException, which is handled in
                // its own catch below.
                regKey.DeleteValue(REGISTRYVALUENAME, true);

                // The value is read back after the delete, and the buttons only switch to the off
                // state when it is really gone.
                if (!string.IsNullOrEmpty(regKey.GetValue(REGISTRYVALUENAME, "").ToString()))
                {
                    //Check the value really has gone, even though no exception was thrown
                    ControllerData.Logger.AddReaderEvent($"Attempt to delete registry key appears to have failed, despite no exception", "Registry access problem");

                    MessageBox.Show("The relevant registry key does not appear to have been deleted. Please try running the application as an administrator and trying again.", "Registry key deletion problem", MessageBoxButton.OK);
                }
                else
                {
                    //No exception and value gone, so continue
                    SetStartupRegistryOnButton.Visibility = Visibility.Visible;
                    SetStartupRegistryOffButton.Visibility = Visibility.Collapsed;
                    SetStartupRegistryExplainText.Text = "(currently set to off)";

                    //But registry can also be per machine via _properties setting
                    SetStartupRegistryLocationCheckbox.IsEnabled = true;
                }
            }
            catch (ArgumentException ex)
            {
                //This exception occurrs if you try to delete a registry key that doesn't exist
                ControllerData.Logger.AddReaderEvent($"Could not find registry key to delete: {ex.Message}", "Registry argument exception");

                MessageBox.Show("The relevant registry key could not be deleted.", "Registry access error", MessageBoxButton.OK);
            }
            catch (SecurityException secex)
            {
                ControllerData.Logger.AddReaderEvent($"Security exception when trying to delete registry key: {secex.Message}", "Registry Security exception");

                MessageBox.Show("Sorry but this function requires access to your Windows registry, and a permissions problem has been encountered. Please try restarting this program as an administrator.", "Security error", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                ControllerData.Logger.AddReaderEvent($"Unrecognised exception when trying to delete registry key: {ex.Message}", "Registry access exception");

                MessageBox.Show("This function requires access to your Windows registry, and a problem has been encountered while trying to delete the registry key. Please try restarting this program as an administrator.", "Unrecognised error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// The scope follows the RegistryKeyForAllUsers setting. Write access under LocalMachine
        /// normally needs administrator rights, and a refusal surfaces in the callers'
        /// SecurityException or general catch.
        /// </summary>
        private RegistryKey GetStartupRegistryKey(bool needWriteAccess)
        {
            string rKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            RegistryKey key;

            if (Settings.Default.RegistryKeyForAllUsers)
            {
                key = Registry.LocalMachine.OpenSubKey(rKey, needWriteAccess);
            }
            else
            {
                key = Registry.CurrentUser.OpenSubKey(rKey, needWriteAccess);
            }

            return key;
        }

        private void CheckboxDalvidexDomainCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Replacing the domain and bypassing latency routing both depend on the domain check,
            // so turning the check off clears both options.
            CheckboxDalvidexDomainReplace.IsChecked = false;
            CheckboxGlobalFobLatencyRoutingBypass.IsChecked = false;
        }

        private void GetReaderBehaviourButton_Click(object sender, RoutedEventArgs e)
        {
            // The settings are read before the controller is created, so the default test reflects
            // the stored configuration and not the state of the reader alone.
            bool monitoringReaderBehaviourSetting = Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring;
            bool directLEDControlDuringScansSetting = Settings.Default.LEDDirectControlDuringScans;

            // The controller is disposed at the end of each using block here, so no connection to
            // the reader stays open between button clicks.
            using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
            {
                //Reader behaviour only counts as default when the reader reports its default buzzer behaviour
                //and neither of the LED and buzzer control settings is enabled
                bool readerBehaviourIsDefault = ledAndBuzzerController.IsACR1252BuzzerBehaviourDefault() && !monitoringReaderBehaviourSetting && !directLEDControlDuringScansSetting;

                // Once the behaviour is known, exactly one of Set or Reset is shown, and the Get
                // button is not offered again.
                GetReaderBehaviourButton.Visibility = Visibility.Collapsed;

                //Update fixed fields after we get info
                if (readerBehaviourIsDefault)
                {
                    SetReaderBehaviourButton.Visibility = Visibility.Visible;
                    DisplayLEDsCheckBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ResetReaderBehaviourButton.Visibility = Visibility.Visible;
                    DisplayLEDsCheckBox.Visibility = Visibility.Visible;
                }
            }
        }

        private void SetReaderBehaviourButton_Click(object sender, RoutedEventArgs e)
        {
            using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
            {
                //Customise default reader beep behaviour on a single beep
                ledAndBuzzerController.SetACR1252BuzzerAndLEDBehaviour(true);

                //If LEDBuzzerBehaviourSetOnStartMonitoring is disabled, there is a risk the behaviour used will not agree with configuration settings, so now enable.
                //If LEDDirectControlDuringScans is disabled, there is a risk that firmware will also turn firmware LEDs on/off regardless of configuration settings, and so this now enabled
                bool monitoringReaderBehaviourSetting = Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring;
                bool directLEDControlDuringScansSetting = Settings.Default.LEDDirectControlDuringScans;

                // The two settings are updated only if either one is off. If both are already on,
                // nothing is written and nothing is saved.
                if (!monitoringReaderBehaviourSetting || !directLEDControlDuringScansSetting)
                {
                    //Do not trigger code in changed LEDBuzzerBehaviourSetOnStartMonitoring
                    //(doesn't matter for DisplayLEDsCheckBox as it is not visible before SetReaderBehaviourButton pressed)
                    _ignoreDisplayLEDStatusChange = true;

                    // The flag is raised around the settings change so that any handler reacting
                    // to it does not also send a direct LED command to the reader.
                    Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring = true;
                    Settings.Default.LEDDirectControlDuringScans = true;
                    // Saved straight away, so these two settings persist even if the window is
                    // later closed without pressing Save.
                    Settings.Default.Save();

                    _ignoreDisplayLEDStatusChange = false;
                }

                //Update fixed fields to match new mode
                GetReaderBehaviourButton.Visibility = Visibility.Collapsed;
                SetReaderBehaviourButton.Visibility = Visibility.Collapsed;
                ResetReaderBehaviourButton.Visibility = Visibility.Visible;

                //Both settings are now enabled, so the check box is relevant
                DisplayLEDsCheckBox.Visibility = Visibility.Visible;
            }
        }

        private void ResetReaderBehaviourButton_Click(object sender, RoutedEventArgs e)
        {
            using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
            {
                //Restore default reader buzzer and LED behaviour
                ledAndBuzzerController.SetACR1252BuzzerAndLEDBehaviour(false);

                //If LEDBuzzerBehaviourSetOnStartMonitoring is enabled, there is no need for it to be now, so now disable.
                //If LEDDirectControlDuringScans is enabled, there is likewise no need for it to be now, so now disable
                bool monitoringReaderBehaviourSetting = Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring;
                bool directLEDControlDuringScansSetting = Settings.Default.LEDDirectControlDuringScans;

                // The two settings are updated only if either one is on. If both are already off,
                // nothing is written and nothing is saved.
                if (monitoringReaderBehaviourSetting || directLEDControlDuringScansSetting)
                {
                    //Do not trigger code in changed LEDBuzzerBehaviourSetOnStartMonitoring
                    //(doesn't matter for DisplayLEDsCheckBox as it will be hidden)
                    _ignoreDisplayLEDStatusChange = true;

                    // The flag is raised around the settings change so that any handler reacting
                    // to it does not also send a direct LED command to the reader.
                    Settings.Default.LEDBuzzerBehaviourSetOnStartMonitoring = false;
                    Settings.Default.LEDDirectControlDuringScans = false;
                    // Saved straight away, so these two settings persist even if the window is
                    // later closed without pressing Save.
                    Settings.Default.Save();

                    _ignoreDisplayLEDStatusChange = false;
                }

                //Update fixed fields to match new mode
                GetReaderBehaviourButton.Visibility = Visibility.Collapsed;
                // After a reset the reader is back at its default behaviour, so only the Set
                // action is offered.
                SetReaderBehaviourButton.Visibility = Visibility.Visible;
                ResetReaderBehaviourButton.Visibility = Visibility.Collapsed;

                //Check box is not relevant with default reader behaviour, so hide it
                DisplayLEDsCheckBox.Visibility = Visibility.Collapsed;
            }
        }

        private async void TestLEDButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks made while a test is still awaiting are ignored rather than queued, so two
            // sequences never drive the reader at the same time.
            if (!_testLEDInProgress)
            {
                _testLEDInProgress = true;

                using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
                {
                    // The warning starts with the initial signal, and the continuation is awaited
                    // before the pause so the test steps run one after another without
                    // overlapping.
                    ledAndBuzzerController.InitialLEDAndBuzzerWarning();
                    await ledAndBuzzerController.ContinueLEDAndBuzzerWarning(false, false);

                    //Add a little pause before continuing
                    await Task.Delay(1000).ConfigureAwait(false);

                    await ledAndBuzzerController.FlashLED(false, true, 200, 3, false, false);

                    //Add a little pause before continuing
                    await Task.Delay(1000).ConfigureAwait(false);

                    await ledAndBuzzerController.FlashLED(true, true, 200, 3, false, false);
                }

                // Cleared only after the using block has disposed the controller, so a new test
                // cannot start while the previous controller is still open.
                _testLEDInProgress = false;
            }
        }

        private void DisplayLEDsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            //Only fire if have an ACR1252 reader, LED control is enabled and LEDs have expected default behaviour
            //(i.e. convert a human command into the enforcement of the corresponding LED state in practice - not just store it in a setting)
            //but don't do anything when setting default vaue when screen loaded
            if (!_ignoreDisplayLEDStatusChange && DisplayLEDsCheckBox.Visibility == Visibility.Visible)
            {
                // The visibility test means a direct LED command is sent only while the reader's
                // behaviour has been customised and the check box is shown.
                using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
                {
                    ledAndBuzzerController.DirectLEDControl(false, true);
                }
            }
        }

        private void DisplayLEDsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            //Only fire if have an ACR1252 reader, LED control is enabled and LEDs have expected default behaviour
            //(i.e. convert a human command into the enforcement of the corresponding LED state in practice - not just store it in a setting)
            //but don't do anything when setting default vaue when screen loaded
            if (!_ignoreDisplayLEDStatusChange && DisplayLEDsCheckBox.Visibility == Visibility.Visible)
            {
                // The visibility test means a direct LED command is sent only while the reader's
                // behaviour has been customised and the check box is shown.
                using (LEDAndBuzzerController ledAndBuzzerController = new LEDAndBuzzerController(true, ControllerData.SelectedReader))
                {
                    ledAndBuzzerController.DirectLEDControl(false, false);
                }
            }
        }
    }
}
