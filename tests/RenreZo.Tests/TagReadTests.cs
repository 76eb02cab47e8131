/*
 * Writes NFC Forum Type 2 tag memory images through StandInReader and reads them back along the
 * same path used on a scan: NFCReaderWrapper, then NFCCardReader, then NDEFTranslator. Each test
 * replaces the reader file with Place, and ReadAddress opens a new connection every time, so one
 * test can try several images in a row. Malformed capability containers, early terminators, lifted
 * cards and refused reads all surface as exceptions.
 */
using System;
using System.Linq;
using PCSC.Exceptions;
using RenreZo.Controller;
using RenreZo.NFCReader;
using Xunit;

namespace RenreZo.Tests
{
    public class TagReadTests : SettingsTest
    {
        /// <summary>
        /// Parsed once from the same hex string that Place writes, so the ATR given to
        /// NFCCardReader matches the one the reader reports.
        /// </summary>
        private static readonly byte[] Atr = StandInReader.Hex(StandInReader.UltralightAtr);

        /// <summary>
        /// Reads a keytag on a stand-in reader as ProgramController does on a scan, and gives the
        /// address it would open.
        /// </summary>
        private static string ReadAddress()
        {
            // The folder holds one reader file, named ReaderName, so index 0 is that reader.
            string reader = new NFCMonitor().GetReaders()[0];
            using (var readerWrapper = new NFCReaderWrapper(reader))
            using (var cardReader = new NFCCardReader(readerWrapper, Atr))
            {
                // The card's data is checked first. GetFirstNDEF returns null when the tag holds
                // no NDEF message, and that null is passed on unchanged instead of being
                // translated.
                cardReader.CheckCardHasData();
                byte[] ndef = cardReader.GetFirstNDEF();
                return ndef == null ? null : NDEFTranslator.GetWebsiteFromNDEF(ndef);
            }
        }

        /// <summary>
        /// For short addresses this gives the two-byte TLV form: 0x03, the message length, the
        /// message, then 0xFE.
        /// </summary>
        private static byte[] UriTlv(string address)
        {
            return StandInReader.NdefTlv(StandInReader.UriMessage(address));
        }

        [Fact]
        public void KeytagOnReaderGivesItsWebAddress()
        {
            using (var readers = new StandInReader())
            {
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(UriTlv("portal.vendor.example/keytag/5150")));

                var domain = new DomainNameController(ReadAddress());

                Assert.True(domain.RelevantURL());
                Assert.Equal("https://portal.vendor.example/keytag/5150", domain.RedirectedURL());
            }
        }

        [Fact]
        public void NdefMessageOf255BytesOrMoreIsReadWhole()
        {
            using (var readers = new StandInReader())
            {
                // The address is 29 + 300 = 329 characters and the payload 330 bytes, so
                // UriMessage uses the 7-byte long record header. That makes a 337-byte message,
                // which needs the three-byte TLV length 0xFF 0x01 0x51.
                string address = "portal.vendor.example/keytag/" + new string('7', 300);
                // NTAG216: 872 bytes of data.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(UriTlv(address), dataSize8: 0x6D));

                Assert.Equal("https://" + address, ReadAddress());
            }
        }

        [Fact]
        public void CardNotFormattedAsNfcForumType2Version1IsNotSupported()
        {
            using (var readers = new StandInReader())
            {
                // A capability container whose first byte is not 0xE1 is rejected as not following
                // the NFC Forum standards. A version byte of 0x20 instead of 0x10 is rejected as
                // not Type 2 version 1.0.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(UriTlv("portal.vendor.example/k"), ccMagic: 0x00));
                Assert.Contains("NFC Forum Standards", Assert.Throws<NotSupportedException>(() => ReadAddress()).Message);

                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(UriTlv("portal.vendor.example/k"), ccVersion: 0x20));
                Assert.Contains("Type 2 version 1.0", Assert.Throws<NotSupportedException>(() => ReadAddress()).Message);
            }
        }

        [Fact]
        public void BlankKeytagHasNoNdefMessage()
        {
            using (var readers = new StandInReader())
            {
                // An NDEF TLV whose length is zero counts as no message, so the address is null
                // rather than an error.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(new byte[] { 0x03, 0x00, 0xFE }));

                Assert.Null(ReadAddress());
            }
        }

        [Fact]
        public void OtherTlvsAreSteppedOverUntilATerminator()
        {
            using (var readers = new StandInReader())
            {
                // A Lock Control TLV (type 0x01, length 3) comes before the NDEF TLV. The reader
                // must skip it by its length to find the message.
                byte[] lockControl = { 0x01, 0x03, 0xA0, 0x10, 0x44 };
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(lockControl.Concat(UriTlv("portal.vendor.example/k")).ToArray()));
                Assert.Equal("https://portal.vendor.example/k", ReadAddress());

                // A terminator before any NDEF TLV ends the search, and this is reported as an
                // error rather than as a blank tag.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(new byte[] { 0xFE }.Concat(UriTlv("portal.vendor.example/k")).ToArray()));
                Assert.Contains("Terminator", Assert.Throws<NotSupportedException>(() => ReadAddress()).Message);
            }
        }

        [Fact]
        public void CardLiftedOrReadRefusedThrows()
        {
            using (var readers = new StandInReader())
            {
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(UriTlv("portal.vendor.example/k")));
                using (var readerWrapper = new NFCReaderWrapper(StandInReader.ReaderName))
                using (var cardReader = new NFCCardReader(readerWrapper, Atr))
                {
                    // The connection is opened while the card is present. Lifting the card
                    // afterwards makes the next data check throw RemovedCardException.
                    readers.Place(null);
                    Assert.Throws<RemovedCardException>(() => cardReader.CheckCardHasData());
                }

                // The memory ends at page 3, so the read of page 4 is refused.
                readers.Place(StandInReader.UltralightAtr, StandInReader.Ultralight(new byte[0], dataSize8: 0));
                // Ultralight sizes this memory at 16 + max(0, 0) = 16 bytes.
                Assert.Throws<APDUCommandResponseError>(() => ReadAddress());
            }
        }
    }
}
