/*
 * Keeps an in-memory, observable list of reader events, each holding a description, an event type
 * and the local time it was added. AddReaderEvent drops events while the EnableLogging setting is
 * off. Otherwise it adds the event directly, or, when syncToUIThread is set, through the
 * application dispatcher at Background priority.
 */
using RenreZo.Properties;
using RenreZo.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace RenreZo.Controller
{

    public class Logger
    {

        private ObservableCollection<ReaderEventViewModel> _readerEvents;
        public ObservableCollection<ReaderEventViewModel> ReaderEvents
        {
            get
            {
                // Reading this property while logging is off adds an entry to the list, unless the
                // last entry already says so, so the getter is not free of side effects.
                if(!Settings.Default.EnableLogging && _readerEvents.LastOrDefault()?.EventType != "Logging disabled")
                {
                    // This goes straight to LogReaderEvent because AddReaderEvent would discard it
                    // while logging is off; its "Logging disabled" type is what the check above
                    // matches to avoid adding it twice in a row.
                    LogReaderEvent("Logging is disabled, please enable in settings", "Logging disabled");
                }
                return _readerEvents;
            }
            private set
            {
                _readerEvents = value;
            }
        }

        public Logger() : base()
        {
            // The getter calls LastOrDefault on the backing field, so the field must be set here
            // before anything reads ReaderEvents.
            ReaderEvents = new ObservableCollection<ReaderEventViewModel>();
        }


        public void AddReaderEvent(string description, string eventType, bool syncToUIThread = false)
        {
            if (Settings.Default.EnableLogging)
            {
                // Dispatcher.Invoke is synchronous, so the calling thread waits until the UI
                // thread has added the event.
                if (syncToUIThread)
                {
                    // Create on UI thread
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                   {
                       LogReaderEvent(description, eventType);
                   }));
                }
                else
                {
                    LogReaderEvent(description, eventType);
                }
            }
        }


        private void LogReaderEvent(string description, string eventType)
        {
            ReaderEventViewModel viewModel = new ReaderEventViewModel();
            viewModel.EventDetails = description;
            viewModel.EventType = eventType;
            // DateTime.Now gives local time, not UTC.
            viewModel.EventTime = DateTime.Now;
            _readerEvents.Add(viewModel);
        }
    }
}
