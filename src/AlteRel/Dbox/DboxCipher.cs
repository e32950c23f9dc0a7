using System;
using System.Security.Cryptography;

namespace AlteRel.Dbox
{
    /// <summary>
    /// AES-128 in 8-bit cipher feedback (CFB-8), one byte at a time. One feedback register serves
    /// both directions, so EncryptByte and DecryptByte move the same state.
    /// </summary>
    public sealed class DboxCipher
    {
        private readonly Aes aes = Aes.Create();
        private readonly byte[] register = new byte[16];
        private readonly byte[] block = new byte[16];

        public void Initialize(byte[] key)
        {
            aes.Key = key;
        }

        public void Seed(byte[] seed)
        {
            Buffer.BlockCopy(seed, 0, register, 0, register.Length);
        }

        public byte EncryptByte(byte plain) => Step(plain, encrypting: true);

        public byte DecryptByte(byte encrypted) => Step(encrypted, encrypting: false);

        // The ciphertext byte, sent or received, is shifted into the end of the register.
        private byte Step(byte input, bool encrypting)
        {
            aes.EncryptEcb(register, block, PaddingMode.None);
            byte output = (byte)(input ^ block[0]);
            Buffer.BlockCopy(register, 1, register, 0, register.Length - 1);
            register[^1] = encrypting ? output : input;
            return output;
        }
    }
}
