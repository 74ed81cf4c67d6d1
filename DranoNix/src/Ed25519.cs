/*
 * Checks Ed25519 signatures using BigInteger arithmetic modulo the field prime, with points in
 * extended twisted Edwards coordinates (X, Y, Z, T), where x = X/Z, y = Y/Z and T = XY/Z. The
 * static constructor derives D, the square root of -1 and the base point G, and it must run before
 * any other member is used. Verify decodes the key and the signature's R with Decompress, hashes
 * R, key and message with SHA-512, and then checks S·G = R + h·A using Mul, Add and Equal.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace DranoNix
{
    // Verifies a plain Ed25519 signature on BigInteger, no dependencies.
    internal static class Ed25519
    {
        /// <summary>
        /// P is the field prime 2^255 - 19 and Q is the prime order of the base point's subgroup.
        /// </summary>
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        private static readonly BigInteger Q = BigInteger.Pow(2, 252)
            + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D;
        private static readonly BigInteger SqrtM1;
        private static readonly BigInteger[] G;

        static Ed25519()
        {
            // D is the curve constant -121665/121666 taken mod P. It has to be set before RecoverX
            // runs below, because RecoverX reads it.
            D = Mod((-121665) * Inv(121666));
            // Because P ≡ 5 (mod 8), 2 is a non-residue, so 2^((P-1)/4) squares to -1.
            SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
            // The base point has y = 4/5 and the even x, which is why sign 0 is passed to
            // RecoverX.
            BigInteger gy = Mod((BigInteger)4 * Inv(5));
            BigInteger gx = RecoverX(gy, 0).Value;
            G = new BigInteger[] { gx, gy, BigInteger.One, Mod(gx * gy) };
        }

        private static BigInteger Mod(BigInteger a)
        {
            // BigInteger.Remainder keeps the sign of the dividend, so a negative result is shifted
            // up into [0, P).
            BigInteger r = BigInteger.Remainder(a, P);
            return r.Sign < 0 ? r + P : r;
        }

        /// <summary>
        /// Uses Fermat's little theorem: a^(P-2) is the inverse of a mod P. Zero maps to zero.
        /// </summary>
        private static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        private static BigInteger FromLE(byte[] b, int off, int len)
        {
            // The extra trailing zero byte is the most significant byte, so the value is always
            // read as non-negative.
            byte[] tmp = new byte[len + 1];   // sign byte 0 keeps it positive
            Array.Copy(b, off, tmp, 0, len);
            return new BigInteger(tmp);       // little-endian
        }

        /// <summary>
        /// Unified addition formula for a = -1. The same formula also doubles a point, which Mul
        /// relies on when it calls Add(pt, pt).
        /// </summary>
        private static BigInteger[] Add(BigInteger[] p1, BigInteger[] p2)
        {
            BigInteger A = Mod((p1[1] - p1[0]) * (p2[1] - p2[0]));
            BigInteger B = Mod((p1[1] + p1[0]) * (p2[1] + p2[0]));
            BigInteger C = Mod(2 * p1[3] * p2[3] * D);
            BigInteger E = Mod(2 * p1[2] * p2[2]);
            BigInteger F = B - A, H = E - C, Gg = E + C, I = B + A;
            return new BigInteger[] { Mod(F * H), Mod(Gg * I), Mod(H * Gg), Mod(F * I) };
        }

        /// <summary>
        /// Double-and-add from the lowest bit of s upward. The accumulator starts as the identity
        /// (0, 1, 1, 0), so s = 0 returns the identity. For example, s = 5 (binary 101) adds pt and
        /// then 4·pt.
        /// </summary>
        private static BigInteger[] Mul(BigInteger s, BigInteger[] pt)
        {
            BigInteger[] q = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            while (s.Sign > 0)
            {
                if (!s.IsEven) q = Add(q, pt);
                pt = Add(pt, pt);
                s >>= 1;
            }
            return q;
        }

        private static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // Compares the projective points by cross-multiplying, X1·Z2 = X2·Z1 and Y1·Z2 =
            // Y2·Z1, so no inversion is needed. T is not compared.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        private static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return null;
            // Solves the curve equation for x² = (y² - 1)/(D·y² + 1).
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            // x = 0 only has the even form, so a request for an odd x is rejected.
            if (x2.IsZero) return sign != 0 ? (BigInteger?)null : BigInteger.Zero;
            // x2^((P+3)/8) is a square root of either x2 or -x2. In the second case, multiplying
            // by the square root of -1 corrects it, and if neither works, x2 is not a square and
            // there is no point.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return null;
            // Picks whichever of x and P - x has the low bit equal to the requested sign.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        private static BigInteger[] Decompress(byte[] s, int off)
        {
            BigInteger y = FromLE(s, off, 32);
            // Bit 255 of the 32-byte little-endian encoding holds the parity of x, and the low 255
            // bits hold y.
            int sign = (int)(y >> 255);
            y = y & ((BigInteger.One << 255) - 1);
            BigInteger? x = RecoverX(y, sign);
            if (x == null) return null;
            return new BigInteger[] { x.Value, y, BigInteger.One, Mod(x.Value * y) };
        }

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey.Length != 32 || signature.Length != 64) return false;
            BigInteger[] A = Decompress(publicKey, 0);
            if (A == null) return false;
            BigInteger[] R = Decompress(signature, 0);
            if (R == null) return false;
            BigInteger S = FromLE(signature, 32, 32);
            // S must be reduced below Q, so a non-canonical S is rejected.
            if (S >= Q) return false;

            byte[] h;
            using (SHA512 sha = SHA512.Create())
            {
                // The hash input is the signature's R (32 bytes), then the public key (32 bytes),
                // then the message.
                byte[] data = new byte[64 + message.Length];
                Array.Copy(signature, 0, data, 0, 32);
                Array.Copy(publicKey, 0, data, 32, 32);
                Array.Copy(message, 0, data, 64, message.Length);
                h = sha.ComputeHash(data);
            }
            BigInteger hv = BigInteger.Remainder(FromLE(h, 0, 64), Q);  // 64-byte little-endian

            // Accepts only when S·G equals R + h·A, with h being the SHA-512 digest read
            // little-endian and reduced mod Q.
            return Equal(Mul(S, G), Add(R, Mul(hv, A)));
        }
    }
}
