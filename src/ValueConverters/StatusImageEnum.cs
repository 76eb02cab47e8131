/*
 * Enums used to pick status images. Every value is explicit, and zero is the default, so an unset
 * field reads as None or Default.
 */
namespace RenreZo.ValueConverters
{
    public enum KeytagStatusImageEnum
    {
        None = 0,
        Reader = 1,
        ReaderSmall = 2,
        Keyfob = 3,
        IDCard = 4
    }

    public enum ReaderTypeImageEnum
    {
        Default = 0,
        Black = 1,
        White = 2
    }

    public enum StatusImageEnum
    {
        None = 0,
        Success = 1,
        Warning = 2,
        Error = 3
    }
}
