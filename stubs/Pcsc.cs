// Stand-in for the PC/SC service and the reader device (the PCSC package, which the package
// registry does not serve), here an ACS ACR1252 or ACR122 reader with an NFC Forum Type 2 tag.
// The device is the folder named by the environment variable PCSC_READERS_DIR. Each file in it is
// one reader, named by the file's name. An empty file is a reader with no card; otherwise its first
// line is the card's ATR in hex and the rest is the card's memory in hex from page 0, four bytes a
// page. Writing or emptying the file places or lifts a card; deleting it unplugs the reader. With
// the variable unset there is no PC/SC service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope { System }

    public enum SCardShareMode { Shared, Direct }

    public enum SCardProtocol { Unset, T0, Any }

    public enum SCardReaderDisposition { Unpower }

    public enum SCardError { Success, NoService, UnknownReader, NoSmartcard, SharingViolation, NotSupported }

    [Flags]
    public enum SCRState { Empty = 0x10, Present = 0x20, InUse = 0x100, Unpowered = 0x400 }

    /// <summary>
    /// Reads a reader's file: false when the reader is unplugged; a null ATR when it holds no card.
    /// </summary>
    internal static class ReaderFile
    {
        internal static bool TryRead(string folder, string readerName, out byte[] atr, out byte[] memory)
        {
            atr = memory = null;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(Path.Combine(folder, readerName)).Where(line => line.Trim().Length > 0).ToArray();
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            if (lines.Length > 0)
            {
                atr = FromHex(lines[0]);
                memory = FromHex(string.Concat(lines.Skip(1)));
            }
            return true;
        }

        private static byte[] FromHex(string hex)
        {
            string digits = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
        }
    }

    public class SCardContext : IDisposable
    {
        internal string Folder { get; private set; }

        public void Establish(SCardScope scope)
        {
            string folder = Environment.GetEnvironmentVariable("PCSC_READERS_DIR");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new PCSCException(SCardError.NoService);
            }
            Folder = folder;
        }

        public string[] GetReaders()
        {
            return Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        public void Release()
        {
            Folder = null;
        }

        public void Dispose()
        {
            Release();
        }
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        internal SCardContext Establish(SCardScope scope)
        {
            var context = new SCardContext();
            context.Establish(scope);
            return context;
        }
    }

    public class SCardReader : IDisposable
    {
        private const byte FactoryBehaviour = 0x7F;

        /// <summary>
        /// The ACR1252 LED/buzzer behaviour byte last set on each reader; the reader keeps it.
        /// </summary>
        private static readonly Dictionary<string, byte> Behaviours = new Dictionary<string, byte>();

        private readonly SCardContext _context;
        private string _readerName;

        public SCardReader(SCardContext context)
        {
            _context = context;
        }

        public bool IsConnected => _readerName != null;

        /// <summary>
        /// Direct mode talks to the reader itself; the shared mode needs a card on it.
        /// </summary>
        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            if (!ReaderFile.TryRead(_context.Folder, readerName, out byte[] atr, out _))
            {
                return SCardError.UnknownReader;
            }
            if (mode != SCardShareMode.Direct && atr == null)
            {
                return SCardError.NoSmartcard;
            }
            _readerName = readerName;
            return SCardError.Success;
        }

        public SCardError Disconnect(SCardReaderDisposition disposition)
        {
            ThrowIfNotConnected();
            _readerName = null;
            return SCardError.Success;
        }

        /// <summary>
        /// The reader's own commands: the ACR1252 escape commands E0 00 00 21 (read, or with a data
        /// byte set, the LED/buzzer behaviour), 28 (buzzer) and 29 (LED), and the ACR122's FF 00 40
        /// (LED and buzzer).
        /// </summary>
        public SCardError Control(IntPtr controlCode, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            ThrowIfNotConnected();
            if (sendBuffer.Length >= 4 && sendBuffer[0] == 0xE0 && sendBuffer[1] == 0x00 && sendBuffer[2] == 0x00)
            {
                bool hasData = sendBuffer.Length > 5;
                byte value = hasData ? sendBuffer[5] : (byte)0;
                switch (sendBuffer[3])
                {
                    case 0x21:
                        lock (Behaviours)
                        {
                            if (hasData)
                            {
                                Behaviours[_readerName] = value;
                            }
                            else if (!Behaviours.TryGetValue(_readerName, out value))
                            {
                                value = FactoryBehaviour;
                            }
                        }
                        break;
                    case 0x28:
                    case 0x29:
                        break;
                    default:
                        return SCardError.NotSupported;
                }
                receiveBuffer = new byte[] { 0xE1, 0x00, 0x00, 0x00, 0x01, value };
                return SCardError.Success;
            }
            if (sendBuffer.Length >= 3 && sendBuffer[0] == 0xFF && sendBuffer[1] == 0x00 && sendBuffer[2] == 0x40)
            {
                receiveBuffer = new byte[] { 0x90, 0x00 };
                return SCardError.Success;
            }
            return SCardError.NotSupported;
        }

        /// <summary>
        /// Sends a command to the card: READ BINARY (FF B0 00 page Le) answers Le bytes of its
        /// memory from page * 4, and anything else, or a read past the memory's end, an error status.
        /// </summary>
        internal byte[] Transmit(byte[] command)
        {
            ThrowIfNotConnected();
            if (!ReaderFile.TryRead(_context.Folder, _readerName, out byte[] atr, out byte[] memory) || atr == null)
            {
                throw new RemovedCardException(SCardError.NoSmartcard);
            }
            if (command.Length == 5 && command[0] == 0xFF && command[1] == 0xB0 && command[2] == 0x00)
            {
                int start = command[3] * 4;
                int length = command[4] == 0 ? 256 : command[4];
                if (start + length <= memory.Length)
                {
                    return memory.Skip(start).Take(length).Concat(new byte[] { 0x90, 0x00 }).ToArray();
                }
            }
            return new byte[] { (byte)Iso7816.SW1Code.WrongParameters, 0x00 };
        }

        private void ThrowIfNotConnected()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("The reader is not connected");
            }
        }

        public void Dispose()
        {
            _readerName = null;
        }
    }
}
