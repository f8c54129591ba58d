using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolneNix
{
    // The sealing protocol, client half.
    //
    //   Seal v1: key = HKDF(link key, helper salt || server salt, info v1 :s2s), AAD v1.
    //   Seal v2: key = HKDF(link key || X25519 shared secret,
    //                       helper salt || server salt || helper epk || server epk,
    //                       info v2 :s2s), AAD v2.
    //
    // AES-256-GCM comes from Windows' own bcrypt.dll.
    internal class SealException : Exception { public SealException(string m) : base(m) { } }

    /// <summary>
    /// Stateless helpers for the sealing protocol. Every key and ephemeral must be exactly 32 bytes
    /// and every salt exactly 16, or a SealException is thrown.
    /// </summary>
    internal static class Seal
    {
        public const int Version = 1;      // legacy: key from the link key alone
        public const int BestVersion = 2;  // link key + an ephemeral X25519 exchange
        public const byte C2S = 1;
        public const byte S2C = 2;
        /// <summary>
        /// 4 MiB cap on plaintext, checked only on the encrypt side.
        /// </summary>
        public const int MaxFrame = 4 * 1024 * 1024;

        // ---------- bcrypt (AES-GCM) ----------

        [StructLayout(LayoutKind.Sequential)]
        private struct AuthInfo
        {
            /// <summary>
            /// Field order and widths must match the native authenticated-cipher info layout.
            /// cbData is 64-bit, and cbSize is taken from this struct.
            /// </summary>
            public int cbSize, dwInfoVersion;
            public IntPtr pbNonce; public int cbNonce;
            public IntPtr pbAuthData; public int cbAuthData;
            public IntPtr pbTag; public int cbTag;
            public IntPtr pbMacContext; public int cbMacContext;
            public int cbAAD; public long cbData; public int dwFlags;
        }

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr h, string alg, string impl, int flags);
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptSetProperty(IntPtr h, string prop, byte[] input, int size, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptGenerateSymmetricKey(IntPtr alg, out IntPtr key, IntPtr obj,
            int objLen, byte[] secret, int secretLen, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptEncrypt(IntPtr key, byte[] input, int inLen, ref AuthInfo info,
            IntPtr iv, int ivLen, byte[] output, int outLen, out int result, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptDecrypt(IntPtr key, byte[] input, int inLen, ref AuthInfo info,
            IntPtr iv, int ivLen, byte[] output, int outLen, out int result, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyKey(IntPtr key);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr h, int flags);

        // ---------- key derivation (RFC 5869, SHA-256) ----------

        public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int length = 32)
        {
            // Extract, then expand. Length 32 takes one SHA-256 block with counter 1. Length 40
            // takes two blocks, keeping 32 + 8 bytes. The counter is one byte, so length must stay
            // at or below 255 * 32 = 8160.
            byte[] prk;
            using (var h = new HMACSHA256(salt)) prk = h.ComputeHash(ikm);
            var infoBytes = Encoding.UTF8.GetBytes(info);
            var okm = new byte[length];
            byte[] block = new byte[0];
            int pos = 0;
            byte counter = 1;
            while (pos < length)
            {
                // Each block is HMAC(PRK, previous block || info || counter), and the first
                // previous block is empty.
                var input = new byte[block.Length + infoBytes.Length + 1];
                Buffer.BlockCopy(block, 0, input, 0, block.Length);
                Buffer.BlockCopy(infoBytes, 0, input, block.Length, infoBytes.Length);
                input[input.Length - 1] = counter;
                using (var h = new HMACSHA256(prk)) block = h.ComputeHash(input);
                int n = Math.Min(block.Length, length - pos);
                Buffer.BlockCopy(block, 0, okm, pos, n);
                pos += n;
                counter++;
            }
            return okm;
        }

        // version selects both the derivation info string and the frame AAD below, so a v1 peer
        // and a v2 peer always disagree about keys and the handshake aborts rather than
        // downgrading.
        public static string Info(byte dir, int version = Version)
        {
            // Info(C2S, 2) gives "pelnevio-desk/1 seal v2 helper->server". Any direction other
            // than C2S yields the server->helper string.
            return "pelnevio-desk/1 seal v" + version + (dir == C2S ? " helper->server" : " server->helper");
        }

        private static byte[] Concat(params byte[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n += p.Length;
            var b = new byte[n];
            int pos = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, b, pos, p.Length); pos += p.Length; }
            return b;
        }

        /// <summary>
        /// Salt is the helper salt followed by the server salt, 32 bytes. The server must
        /// concatenate in the same order or the keys differ.
        /// </summary>
        public static byte[] Derive(byte[] linkKey, byte[] saltHelper, byte[] saltServer, byte dir)
        {
            if (linkKey.Length != 32 || saltHelper.Length != 16 || saltServer.Length != 16)
                throw new SealException("bad key or salt length");
            return Hkdf(linkKey, Concat(saltHelper, saltServer), Info(dir), 32);
        }

        // v2: the link key still gates everything, but the live key now also holds a fresh
        // X25519 exchange. Nothing stored can recreate past sessions - forward secrecy.
        public static byte[] DeriveV2(byte[] linkKey, byte[] saltHelper, byte[] saltServer, byte dir,
                                      byte[] shared, byte[] epkHelper, byte[] epkServer)
        {
            if (linkKey.Length != 32 || saltHelper.Length != 16 || saltServer.Length != 16)
                throw new SealException("bad key or salt length");
            if (shared.Length != 32 || epkHelper.Length != 32 || epkServer.Length != 32)
                throw new SealException("bad ephemeral key");
            // Input key material is the link key then the shared secret, 64 bytes. Salt is 16 + 16
            // + 32 + 32 = 64 bytes, so the ephemerals are bound into the key.
            var ikm = Concat(linkKey, shared);
            var salt = Concat(saltHelper, saltServer, epkHelper, epkServer);
            return Hkdf(ikm, salt, Info(dir, BestVersion), 32);
        }

        // ---------- X25519 (RFC 7748) ----------
        //
        // Field arithmetic uses BigInteger, which is not constant-time. It runs once per
        // session handshake, not on the per-frame path.

        private static readonly System.Numerics.BigInteger P = System.Numerics.BigInteger.Pow(2, 255) - 19;

        /// <summary>
        /// The C# % operator keeps the dividend's sign, so results of subtractions such as x2 - z2
        /// are lifted back into [0, P).
        /// </summary>
        private static System.Numerics.BigInteger M(System.Numerics.BigInteger a)
        {
            var r = a % P;
            return r.Sign < 0 ? r + P : r;
        }

        private static System.Numerics.BigInteger FromLe(byte[] b)
        {
            // A trailing zero pins the value non-negative (BigInteger reads little-endian,
            // two's complement).
            var x = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, x, 0, b.Length);
            return new System.Numerics.BigInteger(x);
        }

        // 32 bytes, little-endian, zero-padded; callers reduce mod P first.
        private static byte[] ToLe32(System.Numerics.BigInteger v)
        {
            // Callers pass a value below P < 2^255, so ToByteArray yields at most 32 bytes with no
            // extra sign byte. Shorter arrays are zero-padded on the high end.
            var b = v.ToByteArray();
            var r = new byte[32];
            Buffer.BlockCopy(b, 0, r, 0, Math.Min(32, b.Length));
            return r;
        }

        // The RFC 7748 scalar multiplication: scalar multiplication on the Montgomery curve
        // y^2 = x^3 + 486662x^2 + x, x-coordinate only.
        public static byte[] X25519(byte[] scalar, byte[] u)
        {
            if (scalar.Length != 32 || u.Length != 32) throw new SealException("bad ephemeral key");
            var k = (byte[])scalar.Clone();
            // Clamping per RFC 7748 clears the low 3 bits (a multiple of the cofactor 8), clears
            // bit 255 and sets bit 254.
            k[0] &= 248; k[31] &= 127; k[31] |= 64;
            var uu = (byte[])u.Clone();
            // The top bit of u is ignored per RFC 7748, so the field element has at most 255 bits.
            uu[31] &= 127;
            var kn = FromLe(k);
            var x1 = M(FromLe(uu));
            System.Numerics.BigInteger x2 = 1, z2 = 0, x3 = x1, z3 = 1;
            int swap = 0;
            var a24 = new System.Numerics.BigInteger(121665);
            // The ladder starts at bit 254, the highest bit clamping can leave set.
            for (int t = 254; t >= 0; t--)
            {
                int kt = (int)((kn >> t) & 1);
                // swap holds the previous bit, so the pairs are exchanged only when the current
                // bit differs from it.
                swap ^= kt;
                if (swap == 1)
                {
                    var at = x2; x2 = x3; x3 = at;
                    var bt = z2; z2 = z3; z3 = bt;
                }
                swap = kt;

                var A = M(x2 + z2);
                var AA = M(A * A);
                var B = M(x2 - z2);
                var BB = M(B * B);
                var E = M(AA - BB);
                var C = M(x3 + z3);
                var D = M(x3 - z3);
                var DA = M(D * A);
                var CB = M(C * B);
                // Differential addition of the two ladder points, using x1 as the known
                // difference.
                x3 = M(System.Numerics.BigInteger.Pow(DA + CB, 2));
                z3 = M(x1 * System.Numerics.BigInteger.Pow(DA - CB, 2));
                x2 = M(AA * BB);
                // Doubling step. 121665 = (486662 - 2) / 4 for this curve.
                z2 = M(E * (AA + a24 * E));
            }
            if (swap == 1)
            {
                var at = x2; x2 = x3; x3 = at;
                var bt = z2; z2 = z3; z3 = bt;
            }
            // Affine x = x2 / z2, with the inverse taken as z2^(P-2) mod P. When z2 is 0 the
            // result is 0 and is rejected below.
            var o = ToLe32(M(x2 * System.Numerics.BigInteger.ModPow(z2, P - 2, P)));
            bool zero = true;
            // An all-zero output comes from a low-order input point. It is refused so the shared
            // secret is never all zero.
            foreach (var x in o) if (x != 0) { zero = false; break; }
            if (zero) throw new SealException("bad ephemeral key");
            return o;
        }

        // The public half from a private scalar: the base point u = 9, little-endian.
        public static byte[] X25519Public(byte[] scalar)
        {
            var bp = new byte[32];
            bp[0] = 9;
            // X25519 with the base point u = 9 gives the public key.
            return X25519(scalar, bp);
        }

        // Fresh ephemeral private scalar.
        public static byte[] NewEphemeral()
        {
            var b = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        // nonce: 1 byte direction, 3 bytes zero, 8 bytes counter, big-endian.
        public static byte[] Nonce(byte dir, long counter)
        {
            // Nonce(C2S, 5) is 01 00 00 00 00 00 00 00 00 00 00 05. A nonce must not repeat under
            // one key, which the per-direction counters provide.
            var n = new byte[12];
            n[0] = dir;
            for (int i = 0; i < 8; i++) n[11 - i] = (byte)(counter >> (8 * i));
            return n;
        }

        // AAD v1: "pelnevio-desk/1|seal-v1|c2s|<deviceId>|<counter>". v2 swaps in seal-v2.
        public static byte[] Aad(byte dir, string deviceId, long counter, int version = Version)
        {
            // Aad(S2C, "d1", 3, 2) is "pelnevio-desk/1|seal-v2|s2c|d1|3". This binds each frame to
            // its device, direction and position.
            return Encoding.UTF8.GetBytes("pelnevio-desk/1|seal-v" + version + "|"
                + (dir == C2S ? "c2s" : "s2c") + "|" + deviceId + "|" + counter);
        }

        // ---------- AES-256-GCM ----------

        private static byte[] Gcm(bool encrypt, byte[] key, byte[] nonce, byte[] aad, byte[] input)
        {
            IntPtr alg, hKey = IntPtr.Zero;
            if (BCryptOpenAlgorithmProvider(out alg, "AES", null, 0) != 0)
                throw new SealException("AES unavailable");
            var handles = new List<GCHandle>();
            try
            {
                // The chaining-mode value must be a null-terminated UTF-16 string.
                var modeBytes = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
                if (BCryptSetProperty(alg, "ChainingMode", modeBytes, modeBytes.Length, 0) != 0)
                    throw new SealException("GCM unavailable");
                if (BCryptGenerateSymmetricKey(alg, out hKey, IntPtr.Zero, 0, key, key.Length, 0) != 0)
                    throw new SealException("bad key");

                // A sealed input is ciphertext || 16-byte tag, so a 100-byte frame opens to 84
                // bytes. Inputs under 16 bytes are rejected.
                int ctLen = encrypt ? input.Length : input.Length - 16;
                if (ctLen < 0) throw new SealException("frame too short");
                var ct = new byte[ctLen];
                var tag = new byte[16];
                if (encrypt) Buffer.BlockCopy(input, 0, ct, 0, ctLen);
                else { Buffer.BlockCopy(input, 0, ct, 0, ctLen); Buffer.BlockCopy(input, ctLen, tag, 0, 16); }

                // The buffers are pinned so the raw pointers in AuthInfo stay valid during the
                // native call. They are released in the finally block.
                Func<byte[], IntPtr> pin = (b) => { var g = GCHandle.Alloc(b, GCHandleType.Pinned); handles.Add(g); return g.AddrOfPinnedObject(); };
                var info = new AuthInfo
                {
                    cbSize = Marshal.SizeOf(typeof(AuthInfo)), dwInfoVersion = 1,
                    pbNonce = pin(nonce), cbNonce = nonce.Length,
                    pbAuthData = pin(aad), cbAuthData = aad.Length,
                    pbTag = pin(tag), cbTag = tag.Length,
                };
                var output = new byte[ctLen];
                int rc, res;
                if (encrypt)
                    rc = BCryptEncrypt(hKey, ct, ct.Length, ref info, IntPtr.Zero, 0, output, output.Length, out res, 0);
                else
                    rc = BCryptDecrypt(hKey, ct, ct.Length, ref info, IntPtr.Zero, 0, output, output.Length, out res, 0);
                // On decrypt, a nonzero status covers a tag mismatch, and no plaintext is
                // returned.
                if (rc != 0) throw new SealException(encrypt ? "encrypt failed" : "frame did not authenticate");
                if (!encrypt) return output;
                // Output layout is ciphertext || tag, the same layout Gcm expects when decrypting.
                var sealed_ = new byte[ctLen + 16];
                Buffer.BlockCopy(output, 0, sealed_, 0, ctLen);
                Buffer.BlockCopy(tag, 0, sealed_, ctLen, 16);
                return sealed_;
            }
            finally
            {
                // hKey stays zero when key creation failed, so only a key that was created is
                // destroyed.
                foreach (var h in handles) h.Free();
                if (hKey != IntPtr.Zero) BCryptDestroyKey(hKey);
                BCryptCloseAlgorithmProvider(alg, 0);
            }
        }

        public static byte[] Encrypt(byte[] key, byte dir, string deviceId, long counter, byte[] plaintext, int version = Version)
        {
            if (plaintext.Length > MaxFrame) throw new SealException("frame too large");
            // Counters start at 1, and 0 or a negative value is refused.
            if (counter < 1) throw new SealException("counter out of range");
            return Gcm(true, key, Nonce(dir, counter), Aad(dir, deviceId, counter, version), plaintext);
        }

        public static byte[] Decrypt(byte[] key, byte dir, string deviceId, long counter, byte[] sealedFrame, int version = Version)
        {
            // No counter checks here. Ordering is enforced by the caller.
            return Gcm(false, key, Nonce(dir, counter), Aad(dir, deviceId, counter, version), sealedFrame);
        }

        public static byte[] NewSalt()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
    }

    // One live sealing state. Counters are per direction, start at 1, and must arrive in order:
    // this is what stops a replay and a cloud that re-sends frames.
    internal class SealChannel
    {
        /// <summary>
        /// The helper is the client: it sends under C2S keys and receives under S2C keys.
        /// </summary>
        private readonly byte[] sendKey, recvKey;
        private readonly string deviceId;
        private long sent = 0, received = 0;
        private readonly int version;   // Seal.Version, or Seal.BestVersion with a v2 exchange
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        // Legacy v1: key from the link key alone.
        public SealChannel(byte[] linkKey, string deviceId, byte[] saltHelper, byte[] saltServer)
        {
            this.deviceId = deviceId;
            this.version = Seal.Version;
            sendKey = Seal.Derive(linkKey, saltHelper, saltServer, Seal.C2S);
            recvKey = Seal.Derive(linkKey, saltHelper, saltServer, Seal.S2C);
        }

        // v2: link key + the X25519 shared secret, both salts and both ephemerals in the salt.
        public SealChannel(byte[] linkKey, string deviceId, byte[] saltHelper, byte[] saltServer,
                           byte[] shared, byte[] epkHelper, byte[] epkServer)
        {
            this.deviceId = deviceId;
            this.version = Seal.BestVersion;
            sendKey = Seal.DeriveV2(linkKey, saltHelper, saltServer, Seal.C2S, shared, epkHelper, epkServer);
            recvKey = Seal.DeriveV2(linkKey, saltHelper, saltServer, Seal.S2C, shared, epkHelper, epkServer);
        }

        // Plaintext frame (with its "type") -> the sealed envelope that goes up the wire.
        public Dictionary<string, object> SealFrame(Dictionary<string, object> frame)
        {
            // Incremented before sealing, so the first frame carries counter 1.
            sent++;
            var ct = Seal.Encrypt(sendKey, Seal.C2S, deviceId, sent, Encoding.UTF8.GetBytes(json.Serialize(frame)), version);
            // The envelope is {"type":"sealed","c":counter,"d":base64 of ciphertext || tag}.
            return new Dictionary<string, object> { { "type", "sealed" }, { "c", sent }, { "d", Convert.ToBase64String(ct) } };
        }

        // Sealed envelope off the wire -> the plaintext frame inside it.
        public Dictionary<string, object> OpenFrame(Dictionary<string, object> outer)
        {
            object t;
            if (outer == null || !outer.TryGetValue("type", out t) || (string)t != "sealed")
                throw new SealException("plaintext frame on a sealed link");
            object cObj, dObj;
            // The counter must be exactly one past the last accepted frame. Whole JSON numbers
            // deserialize as int or long, and any other type is rejected.
            if (!outer.TryGetValue("c", out cObj) || !(cObj is int || cObj is long) || Convert.ToInt64(cObj) != received + 1)
                throw new SealException("replayed, dropped or reordered frame");
            if (!outer.TryGetValue("d", out dObj) || !(dObj is string))
                throw new SealException("no frame body");
            long c = Convert.ToInt64(cObj);
            var plain = Seal.Decrypt(recvKey, Seal.S2C, deviceId, c, Convert.FromBase64String((string)dObj), version);
            // Advanced only after the frame authenticates, so a forged or corrupted frame does not
            // consume a counter.
            received = c;
            // The decrypted JSON must be an object. Arrays and scalars are rejected.
            var obj = json.DeserializeObject(Encoding.UTF8.GetString(plain)) as Dictionary<string, object>;
            if (obj == null) throw new SealException("frame is not an object");
            return obj;
        }
    }
}
