/*
 * Classifies a contactless card from the ATR bytes returned by the reader and maps that class to a
 * handler. The constructor parses the ATR once into CardType. GetCardInstance then returns a
 * handler only for the Ultralight family, and GetCardFamily gives a display name. Parsing reads
 * fixed byte positions: for ATRs longer than 14 bytes, a standard byte at index 12 and a card name
 * at indexes 13 and 14; for ATRs exactly 11 bytes long, a six-byte pattern.
 */
using System;

namespace RenreZo.NFCReader
{
    public class CardIdentifier
    {
        /// <summary>
        /// Unknown is the result when no rule in ParseATR matches.
        /// </summary>
        public enum TagType
        {
            Unknown,

            Felica212K,
            Felica424K,
            Topaz,
            MifareUltralightFamily,
            MifareDESFire,
            MifareMini,
            MifareStandard1K,
            MifareStandard4K,
            MifarePlus2K,
            MifarePlus4K,
            ISO14443A,
            ISO14443A_part1,
            ISO14443A_part2,
            ISO14443A_part3,
            ISO14443B,
            ISO14443B_part1,
            ISO14443B_part2,
            ISO14443B_part3,
            ISO15693,
            ISO15693_part1,
            ISO15693_part2,
            ISO15693_part3,
            ISO15693_part4,
            ContactCard7816_10_IIC,
            ContactCard7816_10_ExtendedIIC,
            ContactCard7816_10_2WBP,
            ContactCard7816_10_3WBP
        }
        public TagType CardType { get; private set; }

        public CardIdentifier(byte[] bATR)
        {
            // An ATR shorter than 10 bytes is taken to mean the card left the field during the
            // read, and it raises CardRemovedBeforeATRReadException instead of being classified.
            if(bATR.Length < 10) 
	            throw new CardRemovedBeforeATRReadException("Card probably removed too soon - ATR length only " + bATR.Length + " bytes long");

            CardType = ParseATR(bATR);
        }

        /// <summary>
        /// Only MifareUltralightFamily yields a handler; for every other type, callers such as
        /// NFCCardReader get NotSupportedException with a message naming the type.
        /// </summary>
        public INFCCard GetCardInstance()
        {
            switch (CardType)
            {
                case TagType.MifareUltralightFamily:
                    return new UltralightCard();
                case TagType.MifareStandard1K:
                    throw new NotSupportedException("Mifare Standard 1K cards not yet supported");
                case TagType.Unknown:
                    throw new NotSupportedException("Unknown card type");
                default:
                    throw new NotSupportedException("Unsupported card type " + CardType);
            }
        }

        /// <summary>
        /// Two types get spaced display names; the rest use the enum member name, for example
        /// Felica212K.
        /// </summary>
        public String GetCardFamily()
        {
            switch (CardType)
            {
                case TagType.MifareUltralightFamily:
                    return "Mifare Ultralight Family";
                case TagType.MifareStandard1K:
                    return "Mifare Standard 1K";
                default:
                    return CardType.ToString();
            }
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so their order matters: byte 12 sets the standard
        /// first, then bytes 13 and 14 refine it when byte 12 is 3. For example, bytes 12 to 14 of
        /// 03 00 03 first give ISO14443A_part3 and then MifareUltralightFamily.
        /// </summary>
        private TagType ParseATR(byte[] bATR)
        {
            TagType tagCardType = TagType.Unknown;

            string sTempValue, sAtr, sHex;
            int i;
            
            // Only ATRs of 15 or more bytes reach the checks on bytes 12 to 14; shorter ones stay
            // Unknown unless the 11-byte rule below applies.
            if (bATR.Length > 14)
            {
                sHex = "";
                sAtr = "";
                sTempValue = "";
                // Builds a hex string from bytes 7 to 11, each preceded by a space.
                for (i = 7; i <= 11; i++)
                {
                    sHex = sHex + " " + string.Format("{0:X2}", bATR[i]);
                }
                for (i = 0; i <= 4; i++)
                {
                    sTempValue = bATR[i].ToString();
                    for (int j = 1; j <= 4; j++)
                    {
                        sTempValue = Convert.ToString(Convert.ToInt32(sTempValue) / 2);
                    }
                    if (i == 49 & sTempValue == "8")
                    {
                        sAtr = sAtr + "8X";
                        sTempValue = sTempValue + "8X";
                    }
                    else if (i == 4)
                    {
                        sAtr = sAtr + " " + string.Format("{0:X2}", bATR[i]);
                    }
                    else
                    {
                        sAtr = sAtr + " " + string.Format("{0:X2}", bATR[i]);
                        sTempValue = sTempValue + " " + string.Format("{0:X2}", bATR[i]);
                    }
                }
                if (sHex != "A0 00 00 03 06")
                {
                    // Byte 12 selects the standard; values not listed, such as 4 or 8, leave the
                    // type as it was.
                    switch (bATR[12])
                    {
                        case 0x0:
                            tagCardType = TagType.Unknown;
                            break;
                        case 0x1:
                            tagCardType = TagType.ISO14443A_part1;
                            break;
                        case 0x2:
                            tagCardType = TagType.ISO14443A_part2;
                            break;
                        case 0x3:
                            tagCardType = TagType.ISO14443A_part3;
                            break;
                        case 0x5:
                            tagCardType = TagType.ISO14443B_part1;
                            break;
                        case 0x6:
                            tagCardType = TagType.ISO14443B_part2;
                            break;
                        case 0x7:
                            tagCardType = TagType.ISO14443B_part3;
                            break;
                        case 0x9:
                            tagCardType = TagType.ISO15693_part1;
                            break;
                        case 0xA:
                            tagCardType = TagType.ISO15693_part2;
                            break;
                        case 0xB:
                            tagCardType = TagType.ISO15693_part3;
                            break;
                        case 0xC:
                            tagCardType = TagType.ISO15693_part4;
                            break;
                        case 0xD:
                            tagCardType = TagType.ContactCard7816_10_IIC;
                            break;
                        case 0xE:
                            tagCardType = TagType.ContactCard7816_10_ExtendedIIC;
                            break;
                        case 0xF:
                            tagCardType = TagType.ContactCard7816_10_2WBP;
                            break;
                        case 0x10:
                            tagCardType = TagType.ContactCard7816_10_3WBP;
                            break;
                    }
                }
                // When byte 12 is 3 and byte 13 is 0xF0, byte 14 selects Topaz or one of the two
                // Felica speeds.
                if (bATR[12] == 0x3 && bATR[13] == 0xF0)
                {
                    switch (bATR[14])
                    {
                        case 0x4:
                            tagCardType = TagType.Topaz;
                            break;
                        case 0x11:
                            tagCardType = TagType.Felica212K;
                            break;
                        case 0x12:
                            tagCardType = TagType.Felica424K;
                            break;
                    }
                }
                // When byte 13 is 0, byte 14 picks a Mifare name; byte 13 of 0xFF with byte 14 of
                // 9 is also read as MifareMini.
                if (bATR[12] == 0x3)
                {
                    if (bATR[13] == 0)
                    {
                        switch (bATR[14])
                        {
                            case 0x1:
                                tagCardType = TagType.MifareStandard1K;
                                break;
                            case 0x2:
                                tagCardType = TagType.MifareStandard4K;
                                break;
                            case 0x3:
                                tagCardType = TagType.MifareUltralightFamily;
                                break;
                            case 0x26:
                                tagCardType = TagType.MifareMini;
                                break;
                        }
                    }
                    else
                        if (bATR[13] == 0xff && bATR[14] == 0x9)
                        tagCardType = TagType.MifareMini;
                }
            }
            // An 11-byte ATR never passes the length test above, so only this rule can set its
            // type: if the hex of bytes 4 to 9 equals the fixed pattern, the card is
            // MifareDESFire.
            if (bATR.Length == 11)
            {
                sTempValue = "";
                for (i = 4; i <= 9; i++)
                {
                    sTempValue = sTempValue + " " + string.Format("{0:X2}", bATR[i]);
                }
                if (sTempValue == " 06 75 77 81 02 80")
                {
                    tagCardType = TagType.MifareDESFire;
                }
            }
            return tagCardType;
        }
    }
}
