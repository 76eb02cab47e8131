using System;
using System.IO;
using System.Linq;
using System.Text;
using RenreZo.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenreZo.Tests
{
    /// <summary>
    /// Each test starts from the default settings, which the tests share, and none runs in parallel.
    /// </summary>
    public abstract class SettingsTest
    {
        protected SettingsTest()
        {
            Settings.Default.Reload();
        }
    }

    /// <summary>
    /// A folder of stand-in readers for the PC/SC stand-in, named by PCSC_READERS_DIR while it lives.
    /// </summary>
    public sealed class StandInReader : IDisposable
    {
        public const string ReaderName = "ACS ACR1252 CL Reader PICC 0";
        public const string UltralightAtr = "3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 03 00 00 00 00 68";

        public static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "readers-" + Guid.NewGuid().ToString("N"));

        public StandInReader()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("PCSC_READERS_DIR", Folder);
        }

        /// <summary>
        /// Places a card, or lifts it with a null ATR; the file is replaced whole, as a reader changes state.
        /// </summary>
        public void Place(string atr, byte[] memory = null, string reader = ReaderName)
        {
            string text = atr == null ? "" : atr + "\n" + BitConverter.ToString(memory ?? new byte[0]).Replace("-", " ");
            string temporary = Path.GetTempFileName();
            File.WriteAllText(temporary, text);
            string path = Path.Combine(Folder, reader);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// An NFC Forum Type 2 tag's memory: the capability container at page 3, then the TLVs from page 4.
        /// </summary>
        public static byte[] Ultralight(byte[] tlvs, byte ccMagic = 0xE1, byte ccVersion = 0x10, byte dataSize8 = 0x12)
        {
            var memory = new byte[16 + Math.Max(dataSize8 * 8, tlvs.Length)];
            new byte[] { ccMagic, ccVersion, dataSize8, 0x00 }.CopyTo(memory, 12);
            tlvs.CopyTo(memory, 16);
            return memory;
        }

        /// <summary>An NDEF message of well-known URI records, "https://" (code 4) before each address.</summary>
        public static byte[] UriMessage(params string[] addresses)
        {
            return addresses.SelectMany((address, i) =>
            {
                byte[] payload = new byte[] { 0x04 }.Concat(Encoding.UTF8.GetBytes(address)).ToArray();
                byte flags = (byte)((i == 0 ? 0x80 : 0) | (i == addresses.Length - 1 ? 0x40 : 0) | 0x01);
                byte[] header = payload.Length < 256
                    ? new byte[] { (byte)(flags | 0x10), 0x01, (byte)payload.Length, (byte)'U' }
                    : new byte[] { flags, 0x01, 0, 0, (byte)(payload.Length >> 8), (byte)payload.Length, (byte)'U' };
                return header.Concat(payload);
            }).ToArray();
        }

        /// <summary>The NDEF TLV holding a message, in the short or the three-byte length form, and the terminator.</summary>
        public static byte[] NdefTlv(byte[] message)
        {
            byte[] header = message.Length < 255
                ? new byte[] { 0x03, (byte)message.Length }
                : new byte[] { 0x03, 0xFF, (byte)(message.Length >> 8), (byte)message.Length };
            return header.Concat(message).Concat(new byte[] { 0xFE }).ToArray();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PCSC_READERS_DIR", null);
            Directory.Delete(Folder, true);
        }
    }
}
