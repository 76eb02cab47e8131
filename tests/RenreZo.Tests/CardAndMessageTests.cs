/*
 * Pins down what the card and message layer refuses: an ATR too short to read, a known card family
 * that has no handler, an NDEF message with no records or with two, and a READ BINARY page that
 * does not fit in one byte.
 */
using System;
using System.Linq;
using RenreZo.NFCReader;
using Xunit;

namespace RenreZo.Tests
{
    public class CardAndMessageTests
    {
        [Fact]
        public void CardIdentifierRefusesShortAtrsAndCardsWithoutAHandler()
        {
            // Nine zero bytes are rejected as though the card had gone before its ATR was read.
            Assert.Throws<CardRemovedBeforeATRReadException>(() => new CardIdentifier(new byte[9]));

            var classic = new CardIdentifier(StandInReader.Hex("3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A"));
            // The family is named from the ATR even though GetCardInstance then throws, so naming
            // a card and handling it are separate steps.
            Assert.Equal("Mifare Standard 1K", classic.GetCardFamily());
            Assert.Throws<NotSupportedException>(() => classic.GetCardInstance());
        }

        [Fact]
        public void NdefTranslatorNeedsExactlyOneRecord()
        {
            Assert.Throws<NotSupportedException>(() => NDEFTranslator.GetWebsiteFromNDEF(new byte[0]));

            byte[] twoRecords = StandInReader.UriMessage("portal.vendor.example/a", "portal.vendor.example/b");
            Assert.Throws<NotSupportedException>(() => NDEFTranslator.GetWebsiteFromNDEF(twoRecords));
        }

        [Fact]
        public void ReadCommandPageMustFitOneByte()
        {
            var commands = new APDUCommandController();

            // Page 255 is the largest page that fits in P1's single byte and gives FF B0 00 FF,
            // with Le 16 sent as 0x10. Page 256 and page -1 lie outside 0 to 255 and throw.
            Assert.Equal(new byte[] { 0xFF, 0xB0, 0x00, 0xFF, 0x10 }, commands.GetReadCommand(255, 16).ToArray());
            Assert.Throws<NotSupportedException>(() => commands.GetReadCommand(256, 16));
            Assert.Throws<NotSupportedException>(() => commands.GetReadCommand(-1, 16));
        }
    }
}
