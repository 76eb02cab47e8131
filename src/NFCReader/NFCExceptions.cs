/*
 * Defines the reader exceptions; all share one abstract base, so callers can catch every
 * reader-specific error in one clause.
 */
using System;

namespace RenreZo.NFCReader
{
    public abstract class CustomNFCReaderException : Exception
    {
        public CustomNFCReaderException(String message) : base(message) { }
    }
    public class CardRemovedBeforeATRReadException : CustomNFCReaderException
    {
        public CardRemovedBeforeATRReadException(String message) : base(message) { }
    }
    public class APDUCommandResponseError : CustomNFCReaderException
    {
        /// <summary>
        /// Keeps the SW1 status code passed in with the message, as text.
        /// </summary>
        public String APDUSW1ErrorCode { get; set; }
        public APDUCommandResponseError(String message, String SW1ErrorCode) : base(message)
        {
            this.APDUSW1ErrorCode = SW1ErrorCode;
        }
    }
}
