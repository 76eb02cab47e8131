/*
 * Holds the reader's state and the result of each startup check as bindable properties, most
 * checks given both a StatusImageEnum image and a text. Every setter goes through
 * ViewModelBase.Set, which stores the value and raises PropertyChanged only when the new value
 * differs from the old, so setting the same value twice raises nothing.
 */
using RenreZo.ValueConverters;
using System;

namespace RenreZo.ViewModels
{
    /// <summary>
    /// The reader's state and the startup check results, shown by the tray popup, the main window
    /// and the support window.
    /// </summary>
    public class ReaderStatusViewModel : ViewModelBase
    {
        private string _summary;
        private KeytagStatusImageEnum _readerStatusImage;
        private ReaderTypeImageEnum _readerTypeImage;
        private StatusImageEnum _readerSelectionStatus;
        private StatusImageEnum _serviceDisableStatus;
        private StatusImageEnum _internetStatus;
        private string _readerSelectionStatusText;
        private string _serviceDisableStatusText;
        private string _internetStatusText;
        /// <summary>
        /// Null means no reader check has been recorded yet. Because Set compares with default
        /// equality, setting it back to null after a time does raise PropertyChanged.
        /// </summary>
        private DateTime? _lastReaderStatusCheck;
        private DateTime? _lastScanTime;
        private string _lastScanSummary;

        public string Summary { get => _summary; set => Set(ref _summary, value); }
        public KeytagStatusImageEnum ReaderStatusImage { get => _readerStatusImage; set => Set(ref _readerStatusImage, value); }
        public ReaderTypeImageEnum ReaderTypeImage { get => _readerTypeImage; set => Set(ref _readerTypeImage, value); }
        /// <summary>
        /// Each StatusImageEnum here pairs with the Text property of the same check, such as
        /// InternetStatus with InternetStatusText. Setting one raises no change for the other, so a
        /// controller that updates a check sets both.
        /// </summary>
        public StatusImageEnum ReaderSelectionStatus { get => _readerSelectionStatus; set => Set(ref _readerSelectionStatus, value); }
        public StatusImageEnum ServiceDisableStatus { get => _serviceDisableStatus; set => Set(ref _serviceDisableStatus, value); }
        public StatusImageEnum InternetStatus { get => _internetStatus; set => Set(ref _internetStatus, value); }
        public string ReaderSelectionStatusText { get => _readerSelectionStatusText; set => Set(ref _readerSelectionStatusText, value); }
        public string ServiceDisableStatusText { get => _serviceDisableStatusText; set => Set(ref _serviceDisableStatusText, value); }
        public string InternetStatusText { get => _internetStatusText; set => Set(ref _internetStatusText, value); }
        public DateTime? LastReaderStatusCheck { get => _lastReaderStatusCheck; set => Set(ref _lastReaderStatusCheck, value); }
        /// <summary>
        /// LastScanTime and LastScanSummary are separate properties with no link between them, so
        /// each one a scan changes must be set on its own.
        /// </summary>
        public DateTime? LastScanTime { get => _lastScanTime; set => Set(ref _lastScanTime, value); }
        public string LastScanSummary { get => _lastScanSummary; set => Set(ref _lastScanSummary, value); }
    }
}
