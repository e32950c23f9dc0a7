/*
 * Static helpers for a byte-stuffed serial link. Escape turns 0x00, 0xFF and 0x10 into two-byte
 * pairs led by 0x10, so escaped output never holds a raw 0x00 or 0xFF. TryUnescape reverses this
 * one byte at a time, with the caller keeping the flag between calls. Alongside these sit a
 * mode-byte check and a 16-byte buffer from the system cryptographic generator.
 */
using System;
using System.Security.Cryptography;

namespace AlteRel.Dbox
{
    public static class DboxUtils
    {
        public static bool IsValidMode(byte val)
        {
            // Casting any byte to the enum never fails, so unlisted values, None included, fall
            // through to false.
            return (DboxMode)val switch
            {
                DboxMode.NonEncrypted or DboxMode.Encrypted or DboxMode.Encrypted2 or
                DboxMode.V3_NonEncrypted or DboxMode.V3_Encrypted or DboxMode.V3_Encrypted2 => true,
                _ => false
            };
        }

        public static byte[] Escape(byte[] src)
        {
            if (src == null) return Array.Empty<byte>();

            // 最坏情况 2x
            var outBuf = new byte[src.Length * 2];
            int o = 0;

            foreach (var b in src)
            {
                if (b == 0x00) { outBuf[o++] = 0x10; outBuf[o++] = 0x30; continue; }
                if (b == 0xFF) { outBuf[o++] = 0x10; outBuf[o++] = 0x46; continue; }
                if (b == 0x10) { outBuf[o++] = 0x10; outBuf[o++] = 0x31; continue; }
                outBuf[o++] = b;
            }

            // Example: {0x41, 0x00} writes 0x41 0x10 0x30, so o ends at 3 and the 4-byte buffer is
            // trimmed to 3.
            Array.Resize(ref outBuf, o);
            return outBuf;
        }

        /// <summary>
        /// Utils.Unescape(byte&, bool&)
        /// 实现同样的状态机：遇到 0x10 置 gotFlag，下一字节返回 0x00/0xFF/0x10
        /// </summary>
        public static bool TryUnescape(byte raw, ref bool gotFlag, out byte value)
        {
            if (gotFlag)
            {
                gotFlag = false;
                switch (raw)
                {
                    case 0x30: value = 0x00; return true;
                    case 0x46: value = 0xFF; return true;
                    case 0x31: value = 0x10; return true;
                    // The flag is already cleared, so an unknown byte after 0x10 is dropped and
                    // the next byte decodes normally.
                    default: value = 0x00; return false; // 异常序列
                }
            }

            if (raw == 0x10)
            {
                gotFlag = true;
                value = 0x00;
                return false;
            }

            value = raw;
            return true;
        }

        public static byte[] GenerateRandom16()
        {
            // 对齐 Python：16 bytes
            var b = new byte[16];
            RandomNumberGenerator.Fill(b);
            return b;
        }
    }
}
