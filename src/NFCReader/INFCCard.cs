/*
 * Contract for a card handler: a type name, a data check, and reading a first NDEF value, each
 * through IsoReader and APDUCommandController.
 */
using PCSC;
using PCSC.Iso7816;

using NdefLibrary.Ndef;

namespace RenreZo.NFCReader
{
    public interface INFCCard
    {
        string GetCardType();

        string CheckCardHasData(IsoReader isoReader, APDUCommandController commandBuilder);

        byte[] GetFirstNDEF(IsoReader isoReader, APDUCommandController commandBuilder);
    }

}
