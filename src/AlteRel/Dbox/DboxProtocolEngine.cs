using System;
using System.Security.Cryptography;

namespace AlteRel.Dbox
{
    /// <summary>
    /// 纯协议引擎：
    /// - 负责模式推断（仅由上层 PrimeMode 设置，自动决定由上层管理）
    /// - 负责把“单串口字节流”解包成 DNCP 帧并输出
    /// - 负责把业务 payload 打包成串口字节流（模式/握手逻辑在此）
    ///
    /// - 选模式后：若是加密模式（比如 0x16/0x26），会先发一个“随机 seed 包”，随后才发正常包
    /// - 旧模式 unmess() 逻辑：AA AA <TOTAL:2> [<LEN:0..2> <DATA:LEN>]*，其中 DATA 经过 cipher.Decrypt(b)
    /// </summary>
    public sealed class DboxProtocolEngine
    {
        /// <summary>
        /// Raised once per byte that leaves the unescape step in plain, V3 or None modes, after V3
        /// decryption where it applies.
        /// </summary>
        public event Action<byte>? OnPlainByte;
        /// <summary>
        /// Raised only in the older encrypted modes, once per completed frame, with a copy of the
        /// decrypted data bytes.
        /// </summary>
        public event Action<byte[]>? OnFrame;
        public event Action<DboxMode>? OnModeDetected;

        /// <summary>
        /// Changes only through PrimeMode, and only when a valid mode byte differs from the current
        /// one.
        /// </summary>
        public DboxMode Mode { get; private set; } = DboxMode.None;

        /// <summary>
        /// A single cipher serves both directions, so every EncryptByte and DecryptByte call moves
        /// the same shared state.
        /// </summary>
        private readonly DboxCipher cipher = new(); // 全局 cipher，生命周期与模式同步

        // unescape 状态（单串口全程共用）
        private bool gotEscapeFlag = false;

        // 加密 seed 包：发送一次
        private bool seedSent = false;
        /// <summary>
        /// Stays set after sending; seedSent alone stops a second send until the next encrypted
        /// mode is chosen. Choosing a plain mode clears it.
        /// </summary>
        private byte[]? pendingSeed = null;

        // ==========================================================
        // 旧模式 Encrypted 的内部帧拆解状态机（对标 Python unmess）
        // ==========================================================
        private readonly OldFrameState old = new();

        // 只服务旧模式的内部状态（命名等价 Python）
        // 用 class 承载可变状态比 ref struct/ref readonly 局部变量更好写得多
        private sealed class OldFrameState
        {
            /// <summary>
            /// Counts consecutive 0xAA bytes; any other byte before the second one resets it to
            /// zero.
            /// </summary>
            public int SyncCount;
            /// <summary>
            /// Set from the big-endian total field and decreased for each length and data byte.
            /// </summary>
            public int TotalCountRemaining;
            public int TotalCountBytesRead;

            public int DataCountRemaining;
            public int DataCountBytesRead;

            private byte[]? payload;
            private int payloadIndex;

            /// <summary>
            /// A zero or negative length gives an empty buffer, and the frame then gets no data
            /// bytes.
            /// </summary>
            public void AllocPayload()
            {
                if (DataCountRemaining < 0) DataCountRemaining = 0;
                payload = new byte[DataCountRemaining];
                payloadIndex = 0;
            }

            public void StorePayload(byte b)
            {
                // Bytes arriving before a buffer exists are dropped instead of throwing.
                if (payload == null) return;
                if (payloadIndex < payload.Length)
                    payload[payloadIndex++] = b;
            }

            /// <summary>
            /// Returns only the bytes filled so far, so a short buffer yields a shorter copy rather
            /// than trailing zeros.
            /// </summary>
            public byte[] GetPayloadCopy()
            {
                if (payload == null || payloadIndex <= 0) return Array.Empty<byte>();
                var p = new byte[payloadIndex];
                Buffer.BlockCopy(payload, 0, p, 0, payloadIndex);
                return p;
            }

            public void ClearPayload()
            {
                payload = null;
                payloadIndex = 0;
            }

            public void Reset()
            {
                SyncCount = 0;
                TotalCountRemaining = 0;
                TotalCountBytesRead = 0;
                DataCountRemaining = 0;
                DataCountBytesRead = 0;
                payload = null;
                payloadIndex = 0;
            }
        }

        private const byte OldSyncFlag = 0xAA;

        // ==========================================================
        // 旧模式加密：Rijndael(AES) Key 固定 16 bytes（对齐 Python LEGACY_AES_KEY）
        // ==========================================================
        private static readonly byte[] LegacyKey16 = DboxCryptoConstants.LegacyRijndaelKey16;

        public DboxProtocolEngine()
        {
            // The fixed legacy key is loaded once here; choosing a mode later reseeds the cipher
            // but never reloads the key.
            cipher.Initialize(LegacyKey16);
        }

        /// <summary>
        /// 由上层注入模式（DboxClient 或 Python 侧决定）
        /// </summary>
        public void PrimeMode(byte modeByte)
        {
            // Invalid bytes are ignored and the current mode is kept.
            if (!DboxUtils.IsValidMode(modeByte)) return;
            var m = (DboxMode)modeByte;
            // Priming the same mode again does nothing, so no new seed is made and the framing
            // state is not reset.
            if (Mode == m) return;

            Mode = m;
            ModeSelected();
        }

        public void FeedByte(byte raw)
        {
            // A 0x10 escape prefix and a bad escape pair both produce no output byte.
            if (!DboxUtils.TryUnescape(raw, ref gotEscapeFlag, out var b))
                return;

            switch (Mode)
            {
                case DboxMode.NonEncrypted:
                case DboxMode.V3_NonEncrypted:
                    EmitByte(b);
                    return;

                case DboxMode.Encrypted:
                case DboxMode.Encrypted2:
                    ProcessOldMode(b);
                    return;

                case DboxMode.V3_Encrypted:
                case DboxMode.V3_Encrypted2:
                    EmitByte(cipher.DecryptByte(b));
                    return;

                // None and any other value pass bytes through unchanged.
                default:
                    // None：按原字节吐出
                    EmitByte(b);
                    return;
            }
        }

        private void ModeSelected()
        {
            // Raised before the seed is made, so handlers still see the cipher in its earlier
            // state.
            OnModeDetected?.Invoke(Mode);

            // 加密模式触发 seed 包
            if (Mode == DboxMode.Encrypted || Mode == DboxMode.Encrypted2 ||
                Mode == DboxMode.V3_Encrypted || Mode == DboxMode.V3_Encrypted2)
            {
                // A new random seed goes into the cipher right away, so the peer must get it
                // before any encrypted byte.
                pendingSeed = DboxUtils.GenerateRandom16();
                cipher.Seed(pendingSeed);
                seedSent = false;

                // 旧模式状态复位
                old.Reset();
            }
            else
            {
                // A plain mode sends no seed, so one left from an earlier encrypted mode is dropped.
                pendingSeed = null;
            }
        }

        private void EmitByte(byte b)
        {
            OnPlainByte?.Invoke(b);
        }

        // ==========================================================
        // 发送路径：协议引擎负责把 payload 打包成“串口字节流”
        // ==========================================================
        /// <summary>
        /// 产出要写进串口的“完整帧字节数组”（可能包含 escape 后的 0x10 0x30 等序列）
        /// 已经包含（必要时）seed 包 + payload
        /// 调用方（上层）只需要把返回值直接 Write 到 SerialPort 即可。
        /// </summary>
        public byte[] BuildTxFrame(byte[] payload)
        {
            // A null payload is sent as an empty body, which can still go out with a pending seed.
            payload ??= Array.Empty<byte>();

            byte[] bodyRaw;

            switch (Mode)
            {
                case DboxMode.NonEncrypted:
                case DboxMode.V3_NonEncrypted:
                    bodyRaw = payload;
                    break;

                case DboxMode.Encrypted:
                case DboxMode.Encrypted2:
                    bodyRaw = BuildOldEncrypted(payload);
                    break;

                case DboxMode.V3_Encrypted:
                case DboxMode.V3_Encrypted2:
                    bodyRaw = BuildEncryptedSimple(payload);
                    break;

                default:
                    bodyRaw = payload;
                    break;
            }

            // 加密模式首次发送：先发 seed 包
            if (!seedSent && pendingSeed != null)
            {
                // Marked before the bytes are written, so a failed serial write will not send the
                // seed again.
                seedSent = true;
                // Seed and body are escaped apart and joined, seed first, into one write.
                var seedEsc = DboxUtils.Escape(pendingSeed);
                var bodyEsc = DboxUtils.Escape(bodyRaw);

                var wire = new byte[seedEsc.Length + bodyEsc.Length];
                Buffer.BlockCopy(seedEsc, 0, wire, 0, seedEsc.Length);
                Buffer.BlockCopy(bodyEsc, 0, wire, seedEsc.Length, bodyEsc.Length);
                return wire;
            }

            return DboxUtils.Escape(bodyRaw);
        }

        // 新模式：直接 Encrypt 每个 byte（但 escape 在外部做）
        private byte[] BuildEncryptedSimple(byte[] payload)
        {
            var enc = new byte[payload.Length];
            for (int i = 0; i < payload.Length; i++)
                enc[i] = cipher.EncryptByte(payload[i]);
            return enc;
        }

        // 旧模式：对齐 Python 的 send()
        // AA AA <TOTAL:2> <LEN_hi> <LEN_lo> <cipher.Enc(payload...)>
        // 说明：
        //  - Python 里 I = len(bytes) + 2
        //  - bytes[0] 会改写为 len+2 的高位，bytes[1] 改写为低位
        private byte[] BuildOldEncrypted(byte[] payload)
        {
            int dataLen = payload.Length;
            // The total counts the two length bytes as well; with 3 data bytes the total is 5,
            // written as 00 05.
            int total = dataLen + 2;

            var frame = new byte[2 + 2 + 2 + dataLen]; // AA AA + total(2) + lenField(2) + data(dataLen)

            int idx = 0;
            frame[idx++] = OldSyncFlag;
            frame[idx++] = OldSyncFlag;

            // The sync bytes and the total go out unencrypted; only the length and data bytes pass
            // through the cipher.
            frame[idx++] = (byte)((total >> 8) & 0xFF);
            frame[idx++] = (byte)(total & 0xFF);

            // The length bytes are encrypted before the data so the cipher stays in step with a
            // receiver that decrypts in the same order.
            frame[idx++] = cipher.EncryptByte((byte)((dataLen >> 8) & 0xFF));
            frame[idx++] = cipher.EncryptByte((byte)(dataLen & 0xFF));

            for (int i = 0; i < payload.Length; i++)
                frame[idx++] = cipher.EncryptByte(payload[i]);

            return frame;
        }

        // ==========================================================
        // 旧模式：读一个 unescaped 字节并推进状态机
        // ==========================================================
        private void ProcessOldMode(byte unescaped)
        {
            // 1) AA AA sync
            if (old.SyncCount < 2)
            {
                if (unescaped == OldSyncFlag) old.SyncCount++;
                else old.SyncCount = 0;

                // The counters reset only once the second sync byte arrives, so a frame never
                // starts from leftover state.
                if (old.SyncCount == 2)
                {
                    old.TotalCountRemaining = 0;
                    old.TotalCountBytesRead = 0;
                    old.DataCountRemaining = 0;
                    old.DataCountBytesRead = 0;
                    old.ClearPayload();
                }
                return;
            }

            // 2) 读 2 字节 TOTAL
            if (old.TotalCountBytesRead < 2)
            {
                // The total is read big-endian: high byte first, then OR'd with the low byte.
                if (old.TotalCountBytesRead == 0)
                    old.TotalCountRemaining = unescaped << 8;
                else
                    old.TotalCountRemaining |= unescaped;

                old.TotalCountBytesRead++;

                if (old.TotalCountBytesRead == 2)
                {
                    // reqGetMessage 末尾会把 byteDataCountRemaining 清零（对齐 Python）
                    old.DataCountBytesRead = 0;
                    old.DataCountRemaining = 0;
                }
                return;
            }

            // 3) 读 DATA LEN（2 字节），每一字节都要 cipher.Decrypt
            if (old.DataCountBytesRead < 2)
            {
                // The length bytes are decrypted here, so the cipher moves forward even for frames
                // that carry no data.
                byte d = cipher.DecryptByte(unescaped);

                if (old.DataCountBytesRead == 0)
                    old.DataCountRemaining = d << 8;
                else
                    old.DataCountRemaining |= d;

                old.DataCountBytesRead++;
                old.TotalCountRemaining--; // 对齐 Python：读取 LEN 的时候也会 --

                if (old.DataCountBytesRead == 2)
                {
                    // A decoded length of 0 gives an empty frame at once; bytes the total still
                    // counts go to the drain step below until it runs out.
                    old.AllocPayload();
                    if (old.DataCountRemaining == 0)
                    {
                        EmitFrame(old.GetPayloadCopy());
                        if (old.TotalCountRemaining <= 0) old.Reset();
                    }
                }
                return;
            }

            // 4) 读 DATA
            if (old.DataCountRemaining > 0)
            {
                old.StorePayload(cipher.DecryptByte(unescaped));

                old.DataCountRemaining--;
                old.TotalCountRemaining--;

                // Each frame is emitted once its length is used up, whatever total was given.
                if (old.DataCountRemaining == 0)
                {
                    EmitFrame(old.GetPayloadCopy());

                    // 对齐 Python：本帧完成后清理并 GetDBoxResponse 再次调用 GetMessage 进入下一帧
                    old.Reset();
                }
                return;
            }

            // 5) 理论上不会到这里（除非 LEN=0）
            old.TotalCountRemaining--;
            // A total of 0 or below ends the drain at once.
            if (old.TotalCountRemaining <= 0)
                old.Reset();
        }

        private void EmitFrame(byte[] frame)
        {
            OnFrame?.Invoke(frame);
        }
    }
}
