// Stand-in for the serial device on the other end of the line, which can't be had here. It reads
// one frame from the engine and answers with the payload it decoded, encoded the same way.
using System;
using System.Collections.Generic;
using System.Linq;
using AlteRel.Dbox;

namespace AlteRel.Stubs
{
    public sealed class DboxDevice
    {
        private readonly DboxMode mode;
        private readonly DboxCipher cipher = new();
        private bool gotEscapeFlag = false;
        private bool seeded = false;

        /// <summary>
        /// The payload decoded from the last frame.
        /// </summary>
        public byte[] Received { get; private set; } = Array.Empty<byte>();

        public DboxDevice(DboxMode mode)
        {
            this.mode = mode;
            cipher.Initialize(DboxCryptoConstants.LegacyRijndaelKey16);
        }

        public byte[] Answer(byte[] wire)
        {
            var raw = new List<byte>();
            foreach (var b in wire)
                if (DboxUtils.TryUnescape(b, ref gotEscapeFlag, out var value)) raw.Add(value);

            bool older = mode is DboxMode.Encrypted or DboxMode.Encrypted2;
            bool v3 = mode is DboxMode.V3_Encrypted or DboxMode.V3_Encrypted2;
            // In an encrypted mode the first 16 bytes ever received are the seed.
            if ((older || v3) && !seeded)
            {
                cipher.Seed(raw.GetRange(0, 16).ToArray());
                raw.RemoveRange(0, 16);
                seeded = true;
            }

            if (older)
            {
                // AA AA and the 2-byte total are plain; the 2-byte length and the data are encrypted.
                int length = cipher.DecryptByte(raw[4]) << 8 | cipher.DecryptByte(raw[5]);
                Received = raw.GetRange(6, length).Select(cipher.DecryptByte).ToArray();
                var frame = new List<byte> { 0xAA, 0xAA, (byte)((length + 2) >> 8), (byte)(length + 2) };
                frame.AddRange(new[] { (byte)(length >> 8), (byte)length }.Concat(Received).Select(cipher.EncryptByte));
                return DboxUtils.Escape(frame.ToArray());
            }

            Received = v3 ? raw.Select(cipher.DecryptByte).ToArray() : raw.ToArray();
            return DboxUtils.Escape(v3 ? Received.Select(cipher.EncryptByte).ToArray() : Received);
        }
    }
}
