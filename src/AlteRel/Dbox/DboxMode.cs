/*
 * Mode byte values; every nonzero one has low nibble 6 and a distinct high nibble.
 */
namespace AlteRel.Dbox
{
    public enum DboxMode : byte
    {
        None = 0x00,

        NonEncrypted = 0x06,
        Encrypted = 0x16,
        Encrypted2 = 0x26,

        V3_NonEncrypted = 0x36,
        V3_Encrypted = 0x46,
        V3_Encrypted2 = 0x56,
    }
}
