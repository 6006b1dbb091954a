/*
 * Encrypts documents under a random 32-byte envelope key and passes that key to recipients by
 * wrapping it to their P-256 public keys. Wrap pairs a fresh ephemeral key with the recipient's
 * point and derives a wrapping key from the ECDH secret through WrappingKey, then seals the
 * envelope key with it. Unwrap rebuilds the same wrapping key from the account's private scalar
 * and the stored ephemeral point. AccountKey holds a scalar and its 65-byte public point, and P256
 * recomputes that point whenever only the scalar is at hand. Envelope keys can also travel as a
 * base64url "k=" link fragment.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelveLio.Envelope;

/// <summary>
/// Raised here when a wrap, public key, scalar or unwrapped key has the wrong shape or length.
/// </summary>
public sealed class EnvelopeCryptoException : Exception
{
    public EnvelopeCryptoException(string message) : base(message)
    {
    }
}

/// <summary>
/// Document encryption.
///
/// Wire formats: EC P-256 keys; a wrapping key is the HKDF-SHA256 of the ECDH
/// secret, salted by nothing and informed by
/// <c>welvelio-envelope-v1:&lt;envelope-id&gt;</c>, which binds a wrapped key to
/// its envelope.
/// </summary>
public static class EnvelopeCrypto
{
    public const string WrapInfoPrefix = "welvelio-envelope-v1:";

    /// <summary>
    /// One tag byte plus two 32-byte coordinates; PublicKey, DecodePoint and the split in Unwrap
    /// all rely on this length.
    /// </summary>
    public const int PublicKeyBytes = 65; // 04 || X || Y

    /// <summary>
    /// Fresh random bytes on each call; Unwrap and KeyFromFragment accept only this 32-byte length.
    /// </summary>
    public static byte[] NewEnvelopeKey() => RandomNumberGenerator.GetBytes(32);

    public static byte[] Seal(byte[] plaintext, byte[] key) => VaultCrypto.Seal(plaintext, key);

    public static byte[] Open(byte[] sealedData, byte[] key) => VaultCrypto.Open(sealedData, key);

    /// <summary>
    /// The output is the 65-byte ephemeral public point followed by the sealed envelope key, the
    /// layout Unwrap splits at PublicKeyBytes. A new ephemeral key per call means wrapping the same
    /// key twice gives different bytes.
    /// </summary>
    public static byte[] Wrap(byte[] envelopeKey, byte[] recipientPublicKey, string envelopeId)
    {
        using var recipient = PublicKey(recipientPublicKey);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        var wrapping = WrappingKey(ephemeral, recipient, envelopeId);
        var ephemeralPublic = EncodePoint(ephemeral.ExportParameters(false).Q);
        var sealedKey = VaultCrypto.Seal(envelopeKey, wrapping);

        var output = new byte[ephemeralPublic.Length + sealedKey.Length];
        ephemeralPublic.CopyTo(output, 0);
        sealedKey.CopyTo(output, ephemeralPublic.Length);
        return output;
    }

    public static byte[] Unwrap(byte[] wrap, AccountKey account, string envelopeId)
    {
        // The wrap must be longer than the point plus 28 bytes: 65 + 12 + 16 = 93, so at least 94
        // bytes are needed before it is split.
        if (wrap.Length <= PublicKeyBytes + 12 + 16)
        {
            throw new EnvelopeCryptoException(L10n.Get("envelope_error_badWrap"));
        }

        using var ephemeral = PublicKey(wrap[..PublicKeyBytes]);
        using var own = account.Private();
        // ECDH is symmetric. The account's scalar with the ephemeral point gives the same secret
        // that the ephemeral private key and the account's point gave in Wrap, so the same
        // envelope id reproduces the wrapping key.
        var wrapping = WrappingKey(own, ephemeral, envelopeId);

        var key = VaultCrypto.Open(wrap[PublicKeyBytes..], wrapping);
        // Keeps the result to the length NewEnvelopeKey produces.
        if (key.Length != 32)
        {
            throw new EnvelopeCryptoException("An envelope key is 32 bytes.");
        }

        return key;
    }

    public static byte[] WrappingKey(ECDiffieHellman privateKey, ECDiffieHellman publicKey, string envelopeId)
    {
        var secret = privateKey.DeriveRawSecretAgreement(publicKey.PublicKey);
        // The id is lower-cased with the invariant culture, so "ABC-1" and "abc-1" bind to the
        // same info, while any other id yields a different wrapping key.
        var info = Encoding.UTF8.GetBytes(WrapInfoPrefix + envelopeId.ToLowerInvariant());
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Array.Empty<byte>(), info);
    }

    /// <summary>
    /// Q is computed from the scalar by P256.Multiply, so the parameters carry both halves of the
    /// pair; a zero scalar throws there.
    /// </summary>
    public static ECDiffieHellman PrivateKey(byte[] scalar) => ECDiffieHellman.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        D = scalar,
        Q = DecodePoint(PublicFromScalar(scalar))
    });

    public static ECDiffieHellman PublicKey(byte[] raw)
    {
        // Only the uncompressed form with a leading 4 is accepted; a 33-byte compressed point is
        // refused.
        if (raw.Length != PublicKeyBytes || raw[0] != 4)
        {
            throw new EnvelopeCryptoException("Not a P-256 public key.");
        }

        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = DecodePoint(raw)
        });
    }

    public static byte[] PublicFromScalar(byte[] scalar) => P256.Multiply(scalar);

    /// <summary>
    /// Fixed32 left-pads shorter coordinates, so the result is always PublicKeyBytes long.
    /// </summary>
    public static byte[] EncodePoint(ECPoint point)
    {
        var x = Fixed32(point.X!);
        var y = Fixed32(point.Y!);
        var raw = new byte[1 + x.Length + y.Length];
        raw[0] = 4;
        x.CopyTo(raw, 1);
        y.CopyTo(raw, 1 + x.Length);
        return raw;
    }

    /// <summary>
    /// Expects the already checked 65-byte layout: X is bytes 1 to 32 and Y is bytes 33 to 64.
    /// </summary>
    private static ECPoint DecodePoint(byte[] raw) => new()
    {
        X = raw[1..33],
        Y = raw[33..PublicKeyBytes]
    };

    /// <summary>
    /// Normalizes a big-endian number to 32 bytes. Longer input keeps its last 32 bytes, and
    /// shorter input gets leading zeros; a 31-byte value, for example, lands at offset 1 behind one
    /// zero byte.
    /// </summary>
    private static byte[] Fixed32(byte[] value)
    {
        if (value.Length == 32)
        {
            return value;
        }

        if (value.Length > 32)
        {
            return value[^32..];
        }

        var padded = new byte[32];
        value.CopyTo(padded, 32 - value.Length);
        return padded;
    }

    // MARK: Link fragments
    //
    // base64url, so the key survives being pasted into a chat app and quoted
    // into an email without mangling.

    public static string LinkFragment(byte[] key) => "k=" + Base64Url(key);

    public static byte[]? KeyFromFragment(string fragment)
    {
        if (string.IsNullOrEmpty(fragment))
        {
            return null;
        }

        // A leading '#' is dropped and parts are split on '&', so "#x=1&k=..." still finds the
        // key. The first k= part that decodes to exactly 32 bytes wins.
        foreach (var part in fragment.TrimStart('#').Split('&'))
        {
            if (!part.StartsWith("k=", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                var text = part[2..].Replace('-', '+').Replace('_', '/');
                // Restores the padding stripped by Base64Url. A 32-byte key encodes to 43
                // characters; 43 % 4 = 3 and (4 - 3) % 4 = 1, so one '=' brings it to 44.
                text = text.PadRight(text.Length + ((4 - text.Length % 4) % 4), '=');

                var data = Convert.FromBase64String(text);
                // A value of another length falls through to the next part instead of failing.
                if (data.Length == 32)
                {
                    return data;
                }
            }
            catch
            {
                // Malformed; a fragment that isn't a key is simply not a key.
            }
        }

        return null;
    }

    /// <summary>
    /// Inverse of the decoding in KeyFromFragment: padding is stripped and '+' and '/' become '-'
    /// and '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');

    public static string B64(byte[] data) => Convert.ToBase64String(data);

    public static byte[] UnB64(string text) => Convert.FromBase64String(text);

    /// <summary>
    /// An account's key pair. Both halves: the private scalar, which can be
    /// sealed under a master key, and the public point that keys are wrapped to.
    /// </summary>
    public sealed class AccountKey
    {
        public byte[] Scalar { get; }
        public byte[] PublicKey { get; }

        private AccountKey(byte[] scalar, byte[] publicKey)
        {
            Scalar = scalar;
            PublicKey = publicKey;
        }

        /// <summary>
        /// Seals only the scalar; the public point is stored separately and passed back to Open.
        /// </summary>
        public byte[] Sealed(byte[] masterKey) => VaultCrypto.Seal(Scalar, masterKey);

        public static AccountKey Generate()
        {
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var parameters = ecdh.ExportParameters(includePrivateParameters: true);
            // Fixed32 keeps D at 32 bytes so that FromScalar's length check later accepts the
            // stored scalar.
            return new AccountKey(Fixed32(parameters.D!), EncodePoint(parameters.Q));
        }

        public static AccountKey Open(byte[] sealedScalar, byte[] masterKey, byte[] publicKey)
            => FromScalar(VaultCrypto.Open(sealedScalar, masterKey), publicKey);

        public static AccountKey FromScalar(byte[] scalar, byte[]? publicKey = null)
        {
            if (scalar.Length != 32)
            {
                throw new EnvelopeCryptoException("An account key is 32 bytes.");
            }

            // The point is derived even when one is supplied, so a zero scalar still throws from
            // Multiply; a supplied key is kept in place of the derived one.
            var derivedPublic = EnvelopeCrypto.PublicFromScalar(scalar);
            return new AccountKey(scalar, publicKey ?? derivedPublic);
        }

        /// <summary>
        /// Returns a new ECDiffieHellman on each call; the caller disposes it, as Unwrap does with
        /// using.
        /// </summary>
        internal ECDiffieHellman Private() => EnvelopeCrypto.PrivateKey(Scalar);
    }
}

/// <summary>
/// NIST P-256 by double-and-add. Exists for one job: deriving a public key from
/// a stored scalar.
/// </summary>
internal static class P256
{
    private static readonly System.Numerics.BigInteger Prime = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
    private static readonly System.Numerics.BigInteger A = Prime - 3;
    private static readonly System.Numerics.BigInteger Gx = Parse("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
    private static readonly System.Numerics.BigInteger Gy = Parse("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

    private static System.Numerics.BigInteger Parse(string hex) => new(Convert.FromHexString(hex), isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Double-and-add from the lowest bit. For k = 6 (binary 110), bit 0 only doubles the addend to
    /// 2G, bit 1 adds 2G to the result and doubles to 4G, and bit 2 adds 4G, leaving 6G.
    /// </summary>
    public static byte[] Multiply(byte[] scalar)
    {
        var k = new System.Numerics.BigInteger(scalar, isUnsigned: true, isBigEndian: true);

        (System.Numerics.BigInteger, System.Numerics.BigInteger)? result = null;
        (System.Numerics.BigInteger, System.Numerics.BigInteger)? addend = (Gx, Gy);

        while (k > 0)
        {
            if (!k.IsEven)
            {
                result = Add(result, addend);
            }

            addend = Add(addend, addend);
            k >>= 1;
        }

        // The result stays null when k is 0 and is then reported as a bad private key.
        if (result is not { } point)
        {
            throw new EnvelopeCryptoException("Not a P-256 private key.");
        }

        // Same 04 || X || Y layout that EncodePoint writes.
        var raw = new byte[1 + 32 + 32];
        raw[0] = 4;
        Bytes(point.Item1).CopyTo(raw, 1);
        Bytes(point.Item2).CopyTo(raw, 33);
        return raw;
    }

    /// <summary>
    /// Null stands for the point at infinity, the identity, so adding it returns the other operand.
    /// </summary>
    private static (System.Numerics.BigInteger, System.Numerics.BigInteger)? Add(
        (System.Numerics.BigInteger, System.Numerics.BigInteger)? p, (System.Numerics.BigInteger, System.Numerics.BigInteger)? q)
    {
        if (p is not { } left)
        {
            return q;
        }

        if (q is not { } right)
        {
            return p;
        }

        System.Numerics.BigInteger slope;
        if (left.Item1 == right.Item1)
        {
            // The same x with y values summing to zero mod Prime are a point and its negation,
            // including doubling a point with y = 0. Their sum is infinity, and this check also
            // keeps Inverse from seeing zero.
            if (Mod(left.Item2 + right.Item2) == 0)
            {
                return null;
            }

            // Tangent slope (3x² + A) / 2y for doubling; the else branch uses the chord slope for
            // distinct x.
            slope = Mod((3 * left.Item1 * left.Item1 + A) * Inverse(2 * left.Item2));
        }
        else
        {
            slope = Mod((right.Item2 - left.Item2) * Inverse(right.Item1 - left.Item1));
        }

        var x = Mod(slope * slope - left.Item1 - right.Item1);
        var y = Mod(slope * (left.Item1 - x) - left.Item2);
        return (x, y);
    }

    private static System.Numerics.BigInteger Mod(System.Numerics.BigInteger v)
    {
        // BigInteger % keeps the dividend's sign, so -5 % Prime is -5, and adding Prime brings it
        // into 0 to Prime - 1.
        var r = v % Prime;
        return r < 0 ? r + Prime : r;
    }

    /// <summary>
    /// Modular inverse by Fermat's little theorem.
    /// </summary>
    private static System.Numerics.BigInteger Inverse(System.Numerics.BigInteger v)
        => System.Numerics.BigInteger.ModPow(Mod(v), Prime - 2, Prime);

    private static byte[] Bytes(System.Numerics.BigInteger v)
    {
        // Left-pads to 32 big-endian bytes; values reduced mod Prime never need more than 32.
        var data = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (data.Length < 32)
        {
            var padded = new byte[32];
            data.CopyTo(padded, 32 - data.Length);
            return padded;
        }

        return data[^32..];
    }
}
