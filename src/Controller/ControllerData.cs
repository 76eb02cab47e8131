/*
 * Holds process-wide shared state as static properties: the tray icon, the reader list and
 * selected reader, the monitoring and support flags, the reader status view model, the logger, the
 * main controller, the plug-in monitor and the two windows. Nothing here sets them, so each stays
 * null or false until other code assigns it.
 */
using RenreZo.ViewModels;
using RenreZo.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace RenreZo.Controller
{
    public static class ControllerData
    {
        public static TaskbarIcon NotifyIcon { get; set; }

        public static string[] ConnectedReaders { get; set; }
        public static string SelectedReader { get; set; }
        public static bool MonitoringReader { get; set; }
        public static bool SupportedReader { get; set; }
        public static ReaderStatusViewModel ReaderStatus { get; set; }
        public static Logger Logger { get; set; }
        public static ProgramController MainController { get; set; }
        public static WMIReaderPluggedInMonitor ReaderPluggedInMonitor { get; set; }
        public static MainWindow MainWindow { get; set; }
        public static SupportWindow SupportWindow { get; set; }
    }
}
