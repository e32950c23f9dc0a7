/*
 * Tests the protocol engine's mode priming, transmit framing and receive decoding against
 * independent references. Unescape replays wire bytes one at a time with a carried escape flag.
 * Cfb8 builds expected ciphertext from a given seed. Device seeds a fresh DboxCipher from the
 * engine's first frame so a test can decrypt what was sent and encrypt a reply in step with it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AlteRel.Dbox;
using Xunit;

namespace AlteRel.Tests
{
    public class DboxProtocolEngineTests
    {
        // 00, FF and 10 are escaped on the wire; AA is the older modes' sync byte.
        private static readonly byte[] Payload = { 0x01, 0x00, 0xFF, 0x10, 0xAA };

        [Fact]
        public void PrimeMode_RaisesOnceForANewValidMode()
        {
            var engine = new DboxProtocolEngine();
            var seen = new List<DboxMode>();
            engine.OnModeDetected += seen.Add;

            engine.PrimeMode(0x16);
            engine.PrimeMode(0x07);
            engine.PrimeMode(0x16);

            // 0x07 is expected to leave the mode unchanged, and the repeated 0x16 to raise
            // nothing, so only one event is seen.
            Assert.Equal(DboxMode.Encrypted, engine.Mode);
            Assert.Equal(new[] { DboxMode.Encrypted }, seen);
        }

        [Fact]
        public void BuildTxFrame_PlainModeSendsThePayloadEscaped()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x06);

            // Worked: 01 stays, 00 becomes 10 30, FF becomes 10 46, 10 becomes 10 31 and AA passes
            // through, giving eight bytes with no seed or header.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x30, 0x10, 0x46, 0x10, 0x31, 0xAA }, engine.BuildTxFrame(Payload));

            // A seed made for an encrypted mode that was left before sending does not go out.
            var switched = new DboxProtocolEngine();
            switched.PrimeMode(0x16);
            switched.PrimeMode(0x06);
            Assert.Equal(engine.BuildTxFrame(Payload), switched.BuildTxFrame(Payload));
        }

        [Fact]
        public void BuildTxFrame_V3EncryptedSendsARandomSeedOnceThenCfb8()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x46);

            var first = Unescape(engine.BuildTxFrame(Payload));
            var second = Unescape(engine.BuildTxFrame(Payload));

            var seed = first[..16];
            // The second frame carries no new seed and continues the cipher stream where the first
            // left off, so both bodies joined equal one CFB-8 run over the payload twice.
            Assert.Equal(Cfb8(Payload.Concat(Payload).ToArray(), seed), first[16..].Concat(second));

            var other = new DboxProtocolEngine();
            other.PrimeMode(0x46);
            Assert.NotEqual(seed, Unescape(other.BuildTxFrame(Payload))[..16]);
        }

        [Fact]
        public void BuildTxFrame_OlderEncryptedFramesTheEncryptedLengthAndData()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x26);

            var raw = Unescape(engine.BuildTxFrame(Payload));

            var lengthAndData = new byte[] { 0x00, 0x05 }.Concat(Payload).ToArray();
            // Worked: the total 00 07 is 2 length bytes plus 5 data bytes and stays plain after AA
            // AA, while the length 00 05 and the payload are encrypted as one stream from the
            // seed.
            Assert.Equal(new byte[] { 0xAA, 0xAA, 0x00, 0x07 }.Concat(Cfb8(lengthAndData, raw[..16])), raw[16..]);
        }

        [Fact]
        public void FeedByte_PlainModeGivesTheUnescapedBytes()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x36);
            var got = new List<byte>();
            engine.OnPlainByte += got.Add;

            foreach (var b in DboxUtils.Escape(Payload)) engine.FeedByte(b);

            Assert.Equal(Payload, got);
        }

        [Fact]
        public void FeedByte_V3EncryptedDecryptsTheDevicesReply()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x56);
            var got = new List<byte>();
            engine.OnPlainByte += got.Add;

            var device = Device(engine.BuildTxFrame(Payload), out var body);
            // Decrypting the body shifts the same ciphertext the engine sent into the device
            // register, which keeps the reply below in step with the engine's cipher.
            Assert.Equal(Payload, body.Select(device.DecryptByte));

            var reply = new byte[] { 0x10, 0xFF, 0x00, 0x42 };
            foreach (var b in DboxUtils.Escape(reply.Select(device.EncryptByte).ToArray())) engine.FeedByte(b);

            Assert.Equal(reply, got);
        }

        [Fact]
        public void FeedByte_OlderEncryptedGivesADecryptedFrameAfterEachSync()
        {
            var engine = new DboxProtocolEngine();
            engine.PrimeMode(0x16);
            var frames = new List<byte[]>();
            engine.OnFrame += frames.Add;

            var device = Device(engine.BuildTxFrame(Payload), out var body);
            // body[4..] skips the plain AA AA 00 07 header, and the rest decrypts to the length 00
            // 05 followed by the payload.
            Assert.Equal(new byte[] { 0x00, 0x05 }.Concat(Payload), body[4..].Select(device.DecryptByte));

            var reply = new byte[] { 0x10, 0xFF, 0x00 };
            // An empty frame (length 0) comes first; it must not take the next frame's sync.
            var emptyLength = new byte[] { 0x00, 0x00 }.Select(device.EncryptByte).ToArray();
            var lengthAndData = new byte[] { 0x00, 0x03 }.Concat(reply).Select(device.EncryptByte);
            // A lone AA followed by another byte is not a sync.
            var wire = new byte[] { 0xAA, 0x01, 0xAA, 0xAA, 0x00, 0x02 }.Concat(emptyLength)
                .Concat(new byte[] { 0xAA, 0xAA, 0x00, 0x05 }).Concat(lengthAndData).ToArray();
            // Worked: AA 01 is skipped, then AA AA 00 02 with two encrypted zeros gives an empty
            // frame, then AA AA 00 05 with the encrypted 00 03 and the reply gives the second
            // frame.
            foreach (var b in DboxUtils.Escape(wire)) engine.FeedByte(b);

            Assert.Equal(new[] { new byte[0], reply }, frames);
        }

        [Fact]
        public void EscapeRules_RoundTripTheReservedBytesAndDropAnUnknownCode()
        {
            var wire = DboxUtils.Escape(new byte[] { 0x00, 0xFF, 0x10, 0x41 });

            Assert.Equal(new byte[] { 0x10, 0x30, 0x10, 0x46, 0x10, 0x31, 0x41 }, wire);
            Assert.Equal(new byte[] { 0x00, 0xFF, 0x10, 0x41 }, Unescape(wire));
            // 10 99 is not a known escape code, so both bytes are dropped and only 41 comes out.
            Assert.Equal(new byte[] { 0x41 }, Unescape(new byte[] { 0x10, 0x99, 0x41 }));
            Assert.Empty(DboxUtils.Escape(null!));
        }

        // One call a byte, with the escape flag kept between calls, as a serial reader does.
        private static byte[] Unescape(byte[] wire)
        {
            // Each call starts with the flag clear, so an escape byte left pending at the end of
            // one frame does not carry into the next.
            bool gotFlag = false;
            var raw = new List<byte>();
            foreach (var b in wire)
                if (DboxUtils.TryUnescape(b, ref gotFlag, out var value)) raw.Add(value);
            return raw.ToArray();
        }

        private static byte[] Cfb8(byte[] plain, byte[] seed)
        {
            using var aes = Aes.Create();
            aes.Key = DboxCryptoConstants.LegacyRijndaelKey16;
            // A feedback size of 8 bits makes the framework's CFB mode a CFB-8 reference that does
            // not depend on DboxCipher.
            return aes.EncryptCfb(plain, seed, PaddingMode.None, 8);
        }

        // Plays the device: seeds a cipher of its own with the seed that leads the engine's first frame.
        private static DboxCipher Device(byte[] firstFrame, out byte[] body)
        {
            var raw = Unescape(firstFrame);
            var cipher = new DboxCipher();
            cipher.Initialize(DboxCryptoConstants.LegacyRijndaelKey16);
            // The first frame's leading 16 bytes are the seed, and everything after them is
            // ciphertext returned as body.
            cipher.Seed(raw[..16]);
            body = raw[16..];
            return cipher;
        }
    }
}
