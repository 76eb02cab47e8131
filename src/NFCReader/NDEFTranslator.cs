/*
 * Turns raw NDEF bytes read from a tag into the URI of the single record they contain, using
 * NdefLibrary to parse them.
 */
using NdefLibrary.Ndef;
using System;
using System.Linq;

namespace RenreZo.NFCReader
{ 
    public static class NDEFTranslator
    {
        public static string GetWebsiteFromNDEF(byte[] ndef)
        {
            // Null or empty input, zero records and more than one record all raise
            // NotSupportedException, so a return means exactly one record was parsed.
            if(ndef == null || ndef.Length == 0)
            {
                throw new NotSupportedException("Empty NDEF message, cannot convert to web address");
            }

            var messages = NdefLibrary.Ndef.NdefMessage.FromByteArray(ndef);

            if (messages.Count == 0)
            {
                throw new NotSupportedException("There are no NDEF records contained on the tag");
            }

            if (messages.Count > 1)
            {
                throw new NotSupportedException("There are " + messages.Count + " NDEF messages contained on the tag, not sure which one to use");
            }
            
            // Single cannot fail here, because the count was just checked to be exactly one.
            var message = messages.Single();

            NdefUriRecord uriRecord  = new NdefUriRecord(message);
            return uriRecord.Uri;
        }
    }
}
