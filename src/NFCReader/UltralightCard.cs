/*
 * Reads the first NDEF message from a Mifare Ultralight family tag laid out as NFC Forum Type 2
 * memory. CheckCardHasData reads and validates the capability bytes at page 3. GetFirstNDEF runs
 * that check if it has not been done yet, then walks the TLV blocks from page 4 until it finds an
 * NDEF message TLV. It then reads that message's value in 16-byte reads, each covering four 4-byte
 * pages.
 */
using PCSC.Iso7816;
using System;

namespace RenreZo.NFCReader
{
    public class UltralightCard : INFCCard
    {
        private const String TAGFORMATERROR = "The card has not been formatted to NFC Forum Standards";
        private const String TAGTYPEERROR = "The card has not been formatted to NFC Forum Type 2 version 1.0 standard";

        private enum TLVType { Null, LockControl, MemoryControl, NDEFMessage, Proprietary, Terminator, Unrecognised }

        /// <summary>
        /// Set by CheckCardHasData once the capability bytes pass, so GetFirstNDEF checks them only
        /// once per instance.
        /// </summary>
        private bool _CardHasData;
        private int _MaxData;

        public String GetCardType()
        {
            return "Mifare Ultralight Family (exact version not detected)";
        }

        public String CheckCardHasData(IsoReader isoReader, APDUCommandController commandBuilder)
        {
            _CardHasData = false;
            // Reads 4 bytes from page 3; byte 0 must be 0xE1 and byte 1 must be 0x10, otherwise
            // the format or version error is thrown.
            var resp = commandBuilder.GetReadResponse(isoReader, 3, 4);
            if(resp[0] != 0xe1)
        	{
                throw new NotSupportedException(TAGFORMATERROR);
            }
            if(resp[1] != 0x10)
        	{
                throw new NotSupportedException(TAGTYPEERROR);
            }

            // Byte 2 counts 8-byte units; for example, 0x12 (18) gives 144 bytes.
            var maxBytes = resp[2]*8;
            var editable = "";
            // Only 0x0F in byte 3 is reported as read-only; any other value is reported as
            // editable.
            if(resp[3] == 0x0f)
                editable = "read-only";
            else
                editable = "editable";

            _CardHasData = true;
            _MaxData = maxBytes;

            return "NFC formatted " + editable + " tag with max " + _MaxData + " bytes of data";
        }

        public byte[] GetFirstNDEF(IsoReader isoReader, APDUCommandController commandBuilder)
        {
            if (!_CardHasData)
                CheckCardHasData(isoReader, commandBuilder);

            return ParseUntilNDEF(isoReader, commandBuilder, null, 4, 0);
        }

        private byte[] ParseUntilNDEF(IsoReader isoReader, APDUCommandController commandBuilder, byte[] currentReadData, int startPage, int currentByte)
        {
            // A new 16-byte read is made when nothing is buffered or the position is past byte 11,
            // which keeps the 4-byte copy below inside the buffer. The position folds into whole
            // pages; for example, page 4 byte 13 becomes page 7 byte 1.
            if(currentReadData == null || currentByte > 11)
            {
                startPage += (currentByte / 4);
                // Pages past 255 would need the SECTOR SELECT command, which is not sent, so they
                // throw.
                if (startPage > 255)
                    throw new NotSupportedException("A tag with more than 1K memory in use has been scanned, the necessary SECTOR SELECT APDU command is not supported by this program");
                currentByte %= 4;
                currentReadData = commandBuilder.GetReadResponse(isoReader, startPage, 16);
            }
            byte[] TagLength = new byte[4];
            Buffer.BlockCopy(currentReadData, currentByte, TagLength, 0, 4);
            var tagType = GetTLVType(TagLength[0]);
            switch (tagType)
            {
                // A Null TLV is a single padding byte, so the scan moves on by one.
                case TLVType.Null:
                    return ParseUntilNDEF(isoReader, commandBuilder, currentReadData, startPage, ++currentByte);
                case TLVType.Terminator:
                    throw new NotSupportedException("Terminator record found before any NDEF record");
                default:
                    var vLength = GetVLength(TagLength);
                    var tlLength = GetTLLength(vLength);

                    if (tagType == TLVType.NDEFMessage)
                    {
                        // An NDEF TLV of zero length is an empty message, returned as null.
                        if (vLength == 0)
                            return null;

                        // Counts the buffered bytes after the TL header; for example, a header at
                        // byte 2 with a 2-byte TL leaves 12, capped at the message length.
                        var remainingBytes = 16 - (currentByte + tlLength);

                        if(remainingBytes > 0)
                        {
                            if (vLength < remainingBytes) remainingBytes = vLength;
                            byte[] NDEFMessage = new byte[remainingBytes];
                            Buffer.BlockCopy(currentReadData, (currentByte + tlLength), NDEFMessage, 0, remainingBytes);
                            // The buffer covered pages startPage to startPage+3, so reading
                            // resumes four pages later.
                            return ReadRemainingNDEF(isoReader, commandBuilder, NDEFMessage, startPage + 4, vLength);
                        }
                        else
                        {
                            return ReadRemainingNDEF(isoReader, commandBuilder, null, startPage + 4, vLength);
                        }

                    }
                    else
                    {
                        // Other TLVs are skipped by their full size; for example, a lock control
                        // TLV at byte 0 with length 3 moves the scan to byte 5.
                        return ParseUntilNDEF(isoReader, commandBuilder, currentReadData, startPage, (currentByte + tlLength + vLength));
                    }
            }
        }
        /// <summary>
        /// Fills the rest of the message in reads of up to 16 bytes, each written after the bytes
        /// already filled; for example, a 30-byte message with 12 bytes buffered reads 16 bytes,
        /// then 2.
        /// </summary>
        private byte[] ReadRemainingNDEF(IsoReader isoReader, APDUCommandController commandBuilder, byte[] currentReadData, int startPage, int NDEFLength)
        {
            int bytesLeft = NDEFLength - currentReadData.Length;

            byte[] NDEFMessage = new byte[NDEFLength];
            Buffer.BlockCopy(currentReadData, 0, NDEFMessage, 0, currentReadData.Length);

            while (bytesLeft > 0)
            {
                if (startPage > 255)
                    throw new NotSupportedException("A tag with more than 1K memory in use has been scanned, the necessary SECTOR SELECT APDU command is not supported by this program");
                int bytesThisTime = 16;
                if (bytesLeft < 16)
                    bytesThisTime = bytesLeft;
                Buffer.BlockCopy(commandBuilder.GetReadResponse(isoReader, startPage, bytesThisTime), 0, NDEFMessage, NDEFLength - bytesLeft, bytesThisTime);
                // Subtracting a full 16 even on a short last read only takes the count below zero,
                // which ends the loop.
                bytesLeft -= 16;
                startPage += 4;
            }
            return NDEFMessage;
        }

        private TLVType GetTLVType(byte tagField)
        {
            switch (tagField)
            {
                case 0x00:
                    return TLVType.Null;
                case 0x01:
                    return TLVType.LockControl;
                case 0x02:
                    return TLVType.MemoryControl;
                case 0x03:
                    return TLVType.NDEFMessage;
                case 0xFD:
                    return TLVType.Proprietary;
                case 0xFE:
                    return TLVType.Terminator;
                default:
                    throw new NotSupportedException("Tag field in TLV is not a recognised TLV type, unable to parse");
            }
        }
        /// <summary>
        /// 0xFF marks the three-byte length form; its two length bytes are big-endian.
        /// </summary>
        private ushort GetVLength(byte[] tl)
        {
            if (tl[1] == 255)
                return (ushort)((tl[2] << 8) | tl[3]);

            return tl[1];
        }
        private int GetTLLength(ushort vLength)
        {
            if (vLength < 255)
                return 2;
            // Tag, 0xFF and the two length bytes.
            return 4;
        }
    }
}
