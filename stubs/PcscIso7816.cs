// Stand-in for the PCSC.Iso7816 package, which the package registry does not serve: commands to a
// card and its answers, through the stand-in reader of Pcsc.cs.
using System.Linq;
using PCSC.Exceptions;

namespace PCSC.Iso7816
{
    public enum IsoCase { Case2Short, Case3Short }

    public enum InstructionCode : byte { ReadBinary = 0xB0 }

    /// <summary>
    /// The first status byte of a card's answer.
    /// </summary>
    public enum SW1Code : byte
    {
        NotDefined = 0x00,
        WarningNVDataChanged = 0x63,
        WrongParameters = 0x6B
    }

    public class CommandApdu
    {
        private readonly IsoCase _case;

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            _case = isoCase;
        }

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public InstructionCode Instruction { get => (InstructionCode)INS; set => INS = (byte)value; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[] Data { get; set; } = new byte[0];
        /// <summary>The number of bytes expected in the answer; 256 is sent as 0.</summary>
        public int Le { get; set; }

        /// <summary>
        /// Case 2 is the header and Le; case 3 is the header, the data's length and the data.
        /// </summary>
        public byte[] ToArray()
        {
            var header = new byte[] { CLA, INS, P1, P2 };
            if (_case == IsoCase.Case2Short)
            {
                return header.Concat(new[] { (byte)Le }).ToArray();
            }
            return header.Concat(new[] { (byte)Data.Length }).Concat(Data).ToArray();
        }
    }

    public class Response
    {
        private readonly byte[] _answer;

        internal Response(byte[] answer)
        {
            _answer = answer;
        }

        public byte SW1 => _answer[_answer.Length - 2];
        public byte SW2 => _answer[_answer.Length - 1];

        public byte[] GetData()
        {
            return _answer.Take(_answer.Length - 2).ToArray();
        }
    }

    public class IsoReader
    {
        private readonly SCardReader _reader;

        /// <summary>
        /// Connects to the card on the reader; throws RemovedCardException when there is none.
        /// </summary>
        public IsoReader(SCardReader reader, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            _reader = reader;
            SCardError error = reader.Connect(readerName, mode, protocol);
            if (error == SCardError.NoSmartcard)
            {
                throw new RemovedCardException(error);
            }
            if (error != SCardError.Success)
            {
                throw new PCSCException(error);
            }
        }

        public Response Transmit(CommandApdu command)
        {
            return new Response(_reader.Transmit(command.ToArray()));
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            _reader.Disconnect(disposition);
        }
    }
}
