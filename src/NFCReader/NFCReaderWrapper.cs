/*
 * Owns a system-scope PC/SC context and a reader bound to it, and keeps the reader name that
 * NFCCardReader needs to connect. Dispose releases the reader before the context it depends on.
 */
using System;

namespace RenreZo.NFCReader
{
    public class NFCReaderWrapper : IDisposable
    {
        private PCSC.SCardContext _context;

        public PCSC.SCardReader Reader { get; }
        public string ReaderName { get; }

        public NFCReaderWrapper(string readerName)
        {
            _context = new PCSC.SCardContext();

            _context.Establish(PCSC.SCardScope.System);

            this.Reader = new PCSC.SCardReader(_context);

            this.ReaderName = readerName;
        }

        public void Dispose() 
        {
            this.Reader.Dispose();
            _context.Dispose();
        }
    }
}
