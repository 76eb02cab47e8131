using System;
using System.Management;

namespace RenreZo.Controller
{
    /// <summary>
    /// Attempts to monitor for USB plug-in events and identify if it is a smartcard reader being attached.
    /// </summary>
    public class WMIReaderPluggedInMonitor
    {
        /// <summary>
        /// Holds the WMI subscription. It is null whenever monitoring is stopped, so StopMonitoring
        /// can be called more than once.
        /// </summary>
        private ManagementEventWatcher _readerWatcher;
        
        // GUID corresponding to the smartcard USB device class as registered in device manager
        private const string SmartcardReaderClassGuid = "{50DD5230-BA8A-11D1-BF5D-0000F805F530}";

        Logger _logger;
        Action _runReaderCheckCallback;

        /// <param name="runReaderCheckCallback">Callback function to run if a reader is attached</param>
        public WMIReaderPluggedInMonitor(Action runReaderCheckCallback)
        {
            _logger = ControllerData.Logger;
            _runReaderCheckCallback = runReaderCheckCallback;
        }

        /// <summary>
        /// Starts monitoring for USB device connection events via WMI and identifies smartcard readers;
        /// smartcard reader events attract a call to the callback function set in the constructor
        /// </summary>
        public void StartMonitoring()
        {
            try
            {
                // WQL query for USB device creation events
                string deviceQuery = "SELECT * FROM __InstanceCreationEvent WITHIN 2 " +
                                     "WHERE TargetInstance ISA 'Win32_PnPEntity'";

                _readerWatcher = new ManagementEventWatcher(deviceQuery);
                _readerWatcher.EventArrived += ReaderPluggedIn;
                _readerWatcher.Start();

                _logger.AddReaderEvent("Started listening for USB smartcard reader plug-in events", "USB Monitoring", true);
            }
            catch (ManagementException ex)
            {
                _logger.AddReaderEvent(
                    $"WMI Error when listening for USB smartcard reader plug-in events - {ex.Message} (error code: {ex.ErrorCode})", 
                    "USB Monitoring", true);
            }
            catch (Exception ex)
            {
                _logger.AddReaderEvent(
                    $"General Error when listening for USB smartcard reader plug-in events - {ex.Message}", 
                    "USB Monitoring", true);
                _logger.AddReaderEvent(
                    $"Stack trace for listener error - {ex.ToString()}", 
                    "USB Monitoring", true);
            }
        }

        /// <summary>
        /// Stops the monitoring for smartcard reader plugin events.
        /// Call this to stop resource usage when we are monitoring this way and want to stop.
        /// </summary>
        public void StopMonitoring()
        {
            if (_readerWatcher != null)
            {
                try
                {
                    _readerWatcher.Stop();
                    _readerWatcher.Dispose();
                    _readerWatcher = null;

                    _logger.AddReaderEvent("Stopped listening for USB smartcard reader plug-in events", "USB Monitoring", true);
                }
                catch (Exception ex)
                {
                    _logger.AddReaderEvent(
                        $"WMI Error when stopping listening for USB smartcard reader plug-in events - {ex.Message}",
                        "USB Monitoring", true);
                }
            }
        }

        /// <summary>
        /// Event handler called when a device event is seen, and device is a smartcard reader
        /// </summary>
        private void ReaderPluggedIn(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject device = (ManagementBaseObject) e.NewEvent["TargetInstance"];
                
                string description = device["Description"]?.ToString();
                string deviceClassGuid = device["ClassGuid"]?.ToString();
                string friendlyName = device["Name"]?.ToString();

                // The ClassGuid comparison ignores case because WMI may report the GUID in either
                // case.
                if (!string.IsNullOrEmpty(deviceClassGuid) && 
                    string.Equals(deviceClassGuid, SmartcardReaderClassGuid, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.AddReaderEvent($"Smartcard reader device plugged in (device is {description ?? friendlyName ?? "Unknown name"})", "USB Monitoring", true);
                    // WMI raises events on a thread-pool thread, so the callback is marshalled to
                    // the UI dispatcher, which the WPF balloon and status objects need.
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            _runReaderCheckCallback.Invoke();
                        }));
                }
                else
                {
                    _logger.AddReaderEvent($"USB device plugged in but ClassGuid suggests it is not a smartcard reader (device is {description ?? friendlyName ?? "Unknown name"})", "USB Monitoring", true);
                }
            }
            catch (Exception ex)
            {
                _logger.AddReaderEvent(
                    $"WMI Error in event handler for USB smartcard reader plug-in events - {ex.Message}", 
                    "USB Monitoring", true);
            }
        }
    }
}
