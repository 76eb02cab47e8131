/*
 * Lists PC/SC readers and watches the chosen ones for card and status events, passing each event
 * to the caller's delegates. StartMonitoring attaches the four handlers and then starts a new
 * monitor each time it is called; StopMonitoring cancels and disposes the current one.
 */
using PCSC.Monitoring;
using System;

namespace RenreZo.NFCReader
{
    public class NFCMonitor
    {
        public delegate void ReaderInitialised(CardStatusEventArgs args);
        public delegate void CardInserted(CardStatusEventArgs args);
        public delegate void StatusChanged(StatusChangeEventArgs args);
        public delegate void ReaderException(PCSC.Exceptions.PCSCException ex);

        private SCardMonitor monitor;

        public String[] GetReaders()
        {
            string[] readers;

            // Uses a short-lived system-scope context only to list readers; it is released before
            // the method returns.
            using (var context = new PCSC.SCardContext())
            {
                context.Establish(PCSC.SCardScope.System);
                readers = context.GetReaders();
                context.Release();
            }

            return readers;
        }

        public void StartMonitoring(string[] readerNames, ReaderInitialised readerInitialised, CardInserted cardInserted, StatusChanged statusChanged, ReaderException readerException)
        {
            this.monitor = new SCardMonitor(PCSC.ContextFactory.Instance, PCSC.SCardScope.System);
            this.monitor.Initialized += (sender, args) =>
            {
                readerInitialised(args);
            };

            this.monitor.CardInserted += (sender, args) =>
            {
                cardInserted(args);
            };

            this.monitor.StatusChanged += (sender, args) =>
            {
                statusChanged(args);
            };

            this.monitor.MonitorException += (sender, args) =>
            {
                readerException(args);
            };

            // This check runs after the handlers are attached, so a null or empty list throws with
            // a monitor already created and subscribed but not started.
            if (readerNames == null || readerNames.Length == 0)
            {
                throw new NotSupportedException("Trying to start monitoring readers despite no readers being detected");
            }
            
            monitor.Start(readerNames);
        }

        public void StopMonitoring()
        {
            // Does nothing if StartMonitoring was never called.
            if(monitor != null)
            {
                monitor.Cancel();
                monitor.Dispose();
                
            }
        }
    }
}
