// Stand-in for PCSC.Monitoring (the PCSC package, which the package registry does not serve): it
// watches the stand-in readers' files of Pcsc.cs and raises the events on its own thread.
using System;
using System.Linq;
using System.Threading;
using PCSC.Exceptions;

namespace PCSC.Monitoring
{
    public class CardStatusEventArgs : EventArgs
    {
        public CardStatusEventArgs(string readerName, byte[] atr)
        {
            ReaderName = readerName;
            Atr = atr;
        }

        public string ReaderName { get; }
        public byte[] Atr { get; }
    }

    public class StatusChangeEventArgs : EventArgs
    {
        public StatusChangeEventArgs(string readerName, SCRState newState)
        {
            ReaderName = readerName;
            NewState = newState;
        }

        public string ReaderName { get; }
        public SCRState NewState { get; }
    }

    public class SCardMonitor : IDisposable
    {
        private const int PollMilliseconds = 50;

        private readonly ContextFactory _contextFactory;
        private readonly SCardScope _scope;
        private Thread _thread;
        private volatile bool _cancelled;

        public SCardMonitor(ContextFactory contextFactory, SCardScope scope)
        {
            _contextFactory = contextFactory;
            _scope = scope;
        }

        public event EventHandler<CardStatusEventArgs> Initialized;
        public event EventHandler<CardStatusEventArgs> CardInserted;
        public event EventHandler<StatusChangeEventArgs> StatusChanged;
        public event EventHandler<PCSCException> MonitorException;

        public void Start(string[] readerNames)
        {
            string folder = _contextFactory.Establish(_scope).Folder;
            _cancelled = false;
            _thread = new Thread(() => Watch(folder, readerNames)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Raises Initialized for each reader, then StatusChanged, and CardInserted with the ATR, as
        /// cards come and go; a reader's file that goes ends the watch with MonitorException.
        /// </summary>
        private void Watch(string folder, string[] readerNames)
        {
            var atrs = new byte[readerNames.Length][];
            for (bool initialised = false; !_cancelled; initialised = true)
            {
                for (int r = 0; r < readerNames.Length && !_cancelled; r++)
                {
                    if (!ReaderFile.TryRead(folder, readerNames[r], out byte[] atr, out _))
                    {
                        MonitorException?.Invoke(this, new PCSCException(SCardError.UnknownReader));
                        return;
                    }
                    if (!initialised)
                    {
                        Initialized?.Invoke(this, new CardStatusEventArgs(readerNames[r], atr));
                    }
                    else if (atr == null ? atrs[r] != null : atrs[r] == null || !atr.SequenceEqual(atrs[r]))
                    {
                        // The stub only ever passes Empty or Present. The real monitor passes the
                        // reader's full state flags, which can carry further bits such as InUse or
                        // Unpowered alongside these.
                        StatusChanged?.Invoke(this, new StatusChangeEventArgs(readerNames[r], atr == null ? SCRState.Empty : SCRState.Present));
                        if (atr != null)
                        {
                            CardInserted?.Invoke(this, new CardStatusEventArgs(readerNames[r], atr));
                        }
                    }
                    atrs[r] = atr;
                }
                // The stub polls the reader files every 50 ms, where the real monitor blocks on
                // the smart card service's status-change call. So here a card placed and lifted
                // within one poll is never seen.
                Thread.Sleep(PollMilliseconds);
            }
        }

        public void Cancel()
        {
            _cancelled = true;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
