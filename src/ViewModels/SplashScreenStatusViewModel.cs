/*
 * Carries what the splash screen shows: a startup text line, whether the app is minimizing to the
 * tray, and, for the reader, service-disable and internet checks, a flag that the check has run
 * and a StatusImageEnum with its outcome. CustomSplashScreen creates one and makes it its
 * DataContext. Changes reach the window through ViewModelBase.Set.
 */
using RenreZo.ValueConverters;

namespace RenreZo.ViewModels
{
    /// <summary>
    /// What the splash screen shows while StartupController runs its checks.
    /// </summary>
    public class SplashScreenStatusViewModel : ViewModelBase
    {
        private string _startupText;
        private bool _minimizingToTray;
        /// <summary>
        /// A bool starts false and each StatusImageEnum at its zero value, so until a check sets
        /// them it reads as not run, with the default image.
        /// </summary>
        private bool _readerChecked;
        private bool _serviceDisableChecked;
        private bool _internetChecked;
        private StatusImageEnum _readerStatus;
        private StatusImageEnum _serviceDisableStatus;
        private StatusImageEnum _internetStatus;
        private ReaderTypeImageEnum _readerTypeImage;

        public string StartupText { get => _startupText; set => Set(ref _startupText, value); }
        public bool MinimizingToTray { get => _minimizingToTray; set => Set(ref _minimizingToTray, value); }
        public bool ReaderChecked { get => _readerChecked; set => Set(ref _readerChecked, value); }
        public bool ServiceDisableChecked { get => _serviceDisableChecked; set => Set(ref _serviceDisableChecked, value); }
        public bool InternetChecked { get => _internetChecked; set => Set(ref _internetChecked, value); }
        public StatusImageEnum ReaderStatus { get => _readerStatus; set => Set(ref _readerStatus, value); }
        public StatusImageEnum ServiceDisableStatus { get => _serviceDisableStatus; set => Set(ref _serviceDisableStatus, value); }
        public StatusImageEnum InternetStatus { get => _internetStatus; set => Set(ref _internetStatus, value); }
        public ReaderTypeImageEnum ReaderTypeImage { get => _readerTypeImage; set => Set(ref _readerTypeImage, value); }
    }
}
