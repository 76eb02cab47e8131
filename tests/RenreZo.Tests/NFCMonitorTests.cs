/*
 * Drives NFCMonitor against StandInReader, whose reader files stand for PC/SC readers through
 * PCSC_READERS_DIR. Callbacks run on the monitor's side and signal ManualResetEventSlim objects
 * that the test thread waits on, each for at most five seconds.
 */
using System;
using System.Threading;
using PCSC;
using RenreZo.NFCReader;
using Xunit;

namespace RenreZo.Tests
{
    public class NFCMonitorTests
    {
        [Fact]
        public void MonitoringNoReadersIsNotSupported()
        {
            // An empty list of readers to watch is rejected with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new NFCMonitor().StartMonitoring(new string[0], a => { }, a => { }, a => { }, e => { }));
        }

        [Fact]
        public void CardPlacedOnAWatchedReaderIsReportedWithItsAtr()
        {
            using (var readers = new StandInReader())
            {
                // A null ATR writes an empty reader file, so the reader exists but holds no card
                // before monitoring starts.
                readers.Place(null);
                var initialised = new ManualResetEventSlim();
                var inserted = new ManualResetEventSlim();
                byte[] insertedAtr = null;
                SCRState? newState = null;
                var monitor = new NFCMonitor();

                monitor.StartMonitoring(new[] { StandInReader.ReaderName },
                    args => initialised.Set(),
                    args => { insertedAtr = args.Atr; inserted.Set(); },
                    args => newState = args.NewState,
                    ex => { });
                try
                {
                    // The card is placed only after initialisation has been reported, so its
                    // arrival is seen as a change of state rather than as the starting state.
                    Assert.True(initialised.Wait(5000));
                    readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(new byte[0]));

                    Assert.True(inserted.Wait(5000));
                    // The monitor hands over the ATR as bytes, so the expected value is the parsed
                    // hex string.
                    Assert.Equal(StandInReader.Hex(StandInReader.UltralightAtr), insertedAtr);
                    Assert.Equal(SCRState.Present, newState);
                }
                finally
                {
                    // Stopping in finally ends monitoring even when an assertion fails, and it
                    // happens before the outer using deletes the reader folder.
                    monitor.StopMonitoring();
                }
            }
        }
    }
}
