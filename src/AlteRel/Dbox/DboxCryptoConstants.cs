// Stand-in: the device's own legacy key is not part of this project. These 16 zero bytes only let
// the engine run; replace them with the device's key to talk to a real device.
namespace AlteRel.Dbox
{
    public static class DboxCryptoConstants
    {
        public static readonly byte[] LegacyRijndaelKey16 = new byte[16];
    }
}
