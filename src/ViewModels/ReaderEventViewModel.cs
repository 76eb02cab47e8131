using System;

namespace RenreZo.ViewModels
{
    /// <summary>
    /// One entry of the event log that Logger keeps.
    /// </summary>
    public class ReaderEventViewModel : ViewModelBase
    {
        private DateTime _eventTime;
        private string _eventType;
        private string _eventDetails;

        public DateTime EventTime { get => _eventTime; set => Set(ref _eventTime, value); }
        public string EventType { get => _eventType; set => Set(ref _eventType, value); }
        public string EventDetails { get => _eventDetails; set => Set(ref _eventDetails, value); }
    }
}
