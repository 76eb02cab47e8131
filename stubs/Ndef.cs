// Stand-in for NdefLibrary, which the package registry does not serve: NDEF messages and their
// records, and the URI record, as the NFC Forum's NDEF and URI record type definitions lay them out.
using System;
using System.Collections.Generic;
using System.Text;

namespace NdefLibrary.Ndef
{
    public class NdefRecord
    {
        /// <summary>The TNF field: 0x01 is an NFC Forum well-known type.</summary>
        public byte TypeNameFormat { get; set; }
        public byte[] Type { get; set; }
        public byte[] Id { get; set; }
        public byte[] Payload { get; set; }
    }

    public class NdefMessage : List<NdefRecord>
    {
        private const byte MessageEnd = 0x40;
        private const byte ShortRecord = 0x10;
        private const byte IdLengthPresent = 0x08;

        public static NdefMessage FromByteArray(byte[] bytes)
        {
            var message = new NdefMessage();
            int index = 0;
            while (index < bytes.Length)
            {
                byte header = bytes[index++];
                int typeLength = Take(bytes, ref index, 1)[0];
                byte[] length = Take(bytes, ref index, (header & ShortRecord) != 0 ? 1 : 4);
                int payloadLength = 0;
                foreach (byte b in length)
                {
                    payloadLength = (payloadLength << 8) | b;
                }
                int idLength = (header & IdLengthPresent) != 0 ? Take(bytes, ref index, 1)[0] : 0;

                message.Add(new NdefRecord
                {
                    TypeNameFormat = (byte)(header & 0x07),
                    Type = Take(bytes, ref index, typeLength),
                    Id = Take(bytes, ref index, idLength),
                    Payload = Take(bytes, ref index, payloadLength)
                });
                if ((header & MessageEnd) != 0)
                {
                    break;
                }
            }
            return message;
        }

        private static byte[] Take(byte[] bytes, ref int index, int count)
        {
            if (count < 0 || index + count > bytes.Length)
            {
                throw new ArgumentException("The NDEF record runs past the end of the message");
            }
            var part = new byte[count];
            Buffer.BlockCopy(bytes, index, part, 0, count);
            index += count;
            return part;
        }
    }

    public class NdefUriRecord : NdefRecord
    {
        /// <summary>
        /// The URI identifier codes: the payload's first byte picks the prefix of the rest.
        /// </summary>
        private static readonly string[] Prefixes =
        {
            "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:",
            "ftp://anonymous:anonymous@", "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://",
            "dav://", "news:", "telnet://", "imap:", "rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:",
            "btspp://", "btl2cap://", "btgoep://", "tcpobex://", "irdaobex://", "file://", "urn:epc:id:",
            "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:"
        };

        public NdefUriRecord(NdefRecord other)
        {
            if (other.TypeNameFormat != 0x01 || other.Type.Length != 1 || other.Type[0] != (byte)'U' || other.Payload.Length == 0)
            {
                throw new NotSupportedException("The NDEF record is not a URI record");
            }
            TypeNameFormat = other.TypeNameFormat;
            Type = other.Type;
            Id = other.Id;
            Payload = other.Payload;

            byte code = Payload[0];
            Uri = (code < Prefixes.Length ? Prefixes[code] : "") + Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
        }

        public string Uri { get; }
    }
}
