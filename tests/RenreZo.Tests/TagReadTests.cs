using RenreZo.Controller;
using RenreZo.NFCReader;
using Xunit;

namespace RenreZo.Tests
{
    public class TagReadTests : SettingsTest
    {
        /// <summary>
        /// Reads a keytag on a stand-in reader as ProgramController does on a scan, and gives the
        /// address it would open.
        /// </summary>
        private static string ReadAddress(byte[] atr)
        {
            string reader = new NFCMonitor().GetReaders()[0];
            using (var readerWrapper = new NFCReaderWrapper(reader))
            using (var cardReader = new NFCCardReader(readerWrapper, atr))
            {
                cardReader.CheckCardHasData();
                byte[] ndef = cardReader.GetFirstNDEF();
                return ndef == null ? null : NDEFTranslator.GetWebsiteFromNDEF(ndef);
            }
        }

        [Fact]
        public void KeytagOnReaderGivesItsWebAddress()
        {
            using (var readers = new StandInReader())
            {
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(
                    StandInReader.NdefTlv(StandInReader.UriMessage("portal.vendor.example/keytag/5150"))));

                var domain = new DomainNameController(ReadAddress(StandInReader.Hex(StandInReader.UltralightAtr)));

                Assert.True(domain.RelevantURL());
                Assert.Equal("https://portal.vendor.example/keytag/5150", domain.RedirectedURL());
            }
        }

        [Fact]
        public void NdefMessageOf255BytesOrMoreIsReadWhole()
        {
            using (var readers = new StandInReader())
            {
                string address = "portal.vendor.example/keytag/" + new string('7', 300);
                // NTAG216: 872 bytes of data.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(
                    StandInReader.NdefTlv(StandInReader.UriMessage(address)), dataSize8: 0x6D));

                Assert.Equal("https://" + address, ReadAddress(StandInReader.Hex(StandInReader.UltralightAtr)));
            }
        }
    }
}
