/*
 * Builds a PC/SC Read Binary command and sends it through an IsoReader. The command uses class
 * byte 0xFF and puts the page offset in P2. The response data is returned only when the status
 * word is 90 00. Any other SW1 is mapped to an SW1Code value, or NotDefined, and thrown as an
 * APDUCommandResponseError carrying that code's name.
 */
using System;
using NdefLibrary.Ndef;
using PCSC.Iso7816;
using System.Linq;
using RenreZo.Controller;

namespace RenreZo.NFCReader
{
    public class APDUCommandController
    {

        public byte[] GetReadResponse(IsoReader isoReader, int offsetPage, int size)
        {
            var apduCommand = GetReadCommand(offsetPage, size);
            var response = isoReader.Transmit(apduCommand);
            if (CommandSuccess(response))
            {
                return response.GetData();
            }

            var sw1List = GetSW1ErrorCode(response);
            var errorstring = sw1List.ToString();
            throw new APDUCommandResponseError("APDU Command Reponse error :" + errorstring, errorstring);

        }

        public CommandApdu GetReadCommand(int offsetPage, int size)
        {
            // P2 is a single byte, so the offset must be 0–255; without this check 256 would be
            // cast to 0 and silently read page 0.
            if (offsetPage < 0 || offsetPage > 255) {
                throw new NotSupportedException("Offset page parameter outside the size of a byte");
            }
            var apdu = new CommandApdu(IsoCase.Case2Short, PCSC.SCardProtocol.Any)
            {
                CLA = 0xFF,
                Instruction = InstructionCode.ReadBinary,
                P1 = 0x00,
                P2 = (byte)offsetPage, // OFFSET PAGE
                Le = size, 
            };

            return apdu;
        }


        private bool CommandSuccess(Response response)
        {
            // 144 is 0x90, so this accepts only the ISO 7816 success word 90 00.
            if (response.SW1 == 144 && response.SW2 == 0)
            {
                return true;
            }

            return false;
        }

        private SW1Code GetSW1ErrorCode(Response response)
        {
            var result = response.SW1;
            // An SW1 byte with no matching enum member becomes NotDefined instead of an unnamed
            // enum value.
            if (Enum.IsDefined(typeof(SW1Code), result))
            {
                return (SW1Code)result;
            }
            else
            {
                return SW1Code.NotDefined;
            }
        }
    }
}
