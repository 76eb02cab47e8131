/*
 * Opens a shared ISO 7816 connection to one reader for the card whose ATR was given, and passes
 * NDEF reads and data checks to the card handler chosen from that ATR. The caller keeps the
 * NFCReaderWrapper that supplies the reader; disposing this object only unpowers the card and
 * disconnects.
 */
using PCSC.Iso7816;
using System;

namespace RenreZo.NFCReader
{
    public class NFCCardReader : IDisposable
    {
        private NFCReaderWrapper _sharedReader;
        private IsoReader _isoReader;
        private APDUCommandController _commandBuilder;
        private INFCCard _card;

        public NFCCardReader(NFCReaderWrapper readerWrapper, byte[] atr)
        {
            this._sharedReader = readerWrapper;
            // Shared mode lets other applications use the reader at the same time, and any
            // protocol is accepted.
            _isoReader = new PCSC.Iso7816.IsoReader(_sharedReader.Reader, _sharedReader.ReaderName, PCSC.SCardShareMode.Shared,
                PCSC.SCardProtocol.Any /* Some people have nothing but T1 locally */, false);
            _commandBuilder = new APDUCommandController();

            var cardIdentifier = new CardIdentifier(atr);

            // For any card other than the Ultralight family this throws, and by then the
            // connection above is already open.
            _card = cardIdentifier.GetCardInstance();
        }

        /// <summary>
        /// Opens a new connection with the same reader, mode and protocol as the constructor; later
        /// calls use it.
        /// </summary>
        public void ReConnectReader()
        {
            _isoReader = new PCSC.Iso7816.IsoReader(_sharedReader.Reader, _sharedReader.ReaderName, PCSC.SCardShareMode.Shared,
                PCSC.SCardProtocol.Any /* Some people have nothing but T1 locally */, false);
        }

        public byte[] GetFirstNDEF()
        {
            return _card.GetFirstNDEF(_isoReader, _commandBuilder);
        }

        public string CheckCardHasData()
        {
            return _card.CheckCardHasData(_isoReader, _commandBuilder);
        }

        public void Dispose()
        {
            this._isoReader.Disconnect(PCSC.SCardReaderDisposition.Unpower);
        }
    }
}
