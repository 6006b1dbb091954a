/*
 * Builds DER encodings of ASN.1 values and reads them back as tag, body and raw nodes. Every
 * encoder ends in Wrap, which puts a tag and an encoded length before the body. Nested structures
 * are built from the inside out: children that are already encoded are passed to Sequence, Set or
 * Explicit. DerParser.Next reads one TLV and moves the caller's Memory past it, so a node's
 * children are read by calling it again and again on the node's Body. Indefinite-length
 * constructed input comes back with a definite length in Raw.
 */
using System.Globalization;
using System.Text;

namespace WelveLio.Crypto;

/// <summary>DER encoder.</summary>
public static class Der
{
    public static byte[] Sequence(params byte[][] parts) => Sequence((IEnumerable<byte[]>)parts);

    public static byte[] Sequence(IEnumerable<byte[]> parts)
    {
        var body = Concat(parts);
        return Wrap(0x30, body); // SEQUENCE
    }

    public static byte[] Set(IEnumerable<byte[]> parts)
    {
        // DER requires SET OF members to be sorted by their encodings.
        var sorted = parts.OrderBy(p => p, ByteArrayComparer.Instance).ToArray();
        // The members are sorted by ByteArrayComparer before they are joined, so callers may pass
        // them in any order.
        return Wrap(0x31, Concat(sorted));
    }

    public static byte[] Set(params byte[][] parts) => Set((IEnumerable<byte[]>)parts);

    public static byte[] Oid(string dotted)
    {
        // Each dot-separated arc is parsed with int.Parse, so an arc that is not numeric throws
        // instead of returning null.
        var arcs = dotted.Split('.').Select(int.Parse).ToArray();
        if (arcs.Length < 2) throw new ArgumentException("OID needs two arcs.", nameof(dotted));

        // The first two arcs share one byte as 40*first+second; for example, "1.2.840" starts with
        // 40*1+2 = 42 = 0x2A.
        var body = new List<byte> { (byte)(40 * arcs[0] + arcs[1]) };
        foreach (var arc in arcs.Skip(2))
        {
            // base-128, continuation bit 0x80, big-endian groups.
            var v = arc;
            // Each later arc becomes base-128 groups, lowest group first. For example, 840 gives
            // 840 & 0x7F = 0x48, then 840 >> 7 = 6 gives 0x86, with the continuation bit set.
            var group = new List<byte> { (byte)(v & 0x7F) };
            v >>= 7;
            while (v > 0)
            {
                group.Add((byte)((v & 0x7F) | 0x80));
                v >>= 7;
            }
            // Reversing puts the most significant group first, so only the last byte lacks 0x80;
            // 840 is written as 86 48.
            group.Reverse();
            body.AddRange(group);
        }
        return Wrap(0x06, body.ToArray()); // OBJECT IDENTIFIER
    }

    public static byte[] OctetString(byte[] data) => Wrap(0x04, data);

    /// <summary>
    /// The leading 0x00 is the unused-bits count, so the data must be whole bytes.
    /// </summary>
    public static byte[] BitString(byte[] data) =>
        Wrap(0x03, new byte[] { 0x00 }.Concat(data).ToArray()); // 0 unused bits

    public static byte[] Utf8String(string value) =>
        Wrap(0x0C, Encoding.UTF8.GetBytes(value));

    /// <summary>NULL — the parameters field of an algorithm identifier.</summary>
    public static byte[] Null() => new byte[] { 0x05, 0x00 };

    /// <summary>Explicit context-specific tag [n] constructed, e.g. Explicit(0, inner) → a0.</summary>
    public static byte[] Explicit(byte tagged, byte[] inner) => Wrap((byte)(0xA0 | tagged), inner);

    /// <summary>Implicit context [n] constructed, e.g. ImplicitConstructed(0, inner) → a0 with inner's contents.</summary>
    public static byte[] ImplicitConstructed(byte tagged, byte[] inner) => Wrap((byte)(0xA0 | tagged), inner);

    /// <summary>INTEGER from unsigned big-endian magnitude bytes (leading zero added if the top bit is set).</summary>
    public static byte[] Integer(byte[] data)
    {
        // Leading zero bytes are stripped to the minimal form, but at least one byte is kept.
        var body = data.ToArray();
        while (body.Length > 1 && body[0] == 0) body = body[1..];
        // An empty magnitude becomes a single zero byte, so zero is encoded as 02 01 00.
        if (body.Length == 0) body = new byte[1];
        // A set top bit would read as negative, so 0x80 is encoded as 02 02 00 80.
        if ((body[0] & 0x80) != 0) body = new byte[] { 0x00 }.Concat(body).ToArray();
        return Wrap(0x02, body);
    }

    public static byte[] Integer(int value)
    {
        // The do-while always emits at least one byte, so 0 gives {00}; 300 gives 01 2C, encoded
        // as 02 02 01 2C.
        var bytes = new List<byte>();
        var v = value;
        do
        {
            bytes.Insert(0, (byte)(v & 0xFF));
            v >>= 8;
        } while (v > 0);
        return Integer(bytes.ToArray());
    }

    /// <summary>UTCTime in GMT: yyMMddHHmmssZ.</summary>
    public static byte[] UtcTime(DateTime date)
    {
        // The date is converted to UTC before formatting, and only two year digits are kept.
        var utc = date.ToUniversalTime();
        var text = utc.ToString("yyMMddHHmmss'Z'", CultureInfo.InvariantCulture);
        return Wrap(0x17, Encoding.ASCII.GetBytes(text));
    }

    /// <summary>An AlgorithmIdentifier: SEQUENCE containing the OID and NULL parameters.</summary>
    public static byte[] Algorithm(byte[] oid, bool withNull = true) =>
        withNull ? Sequence(oid, Null()) : Sequence(oid);

    public static byte[] Wrap(byte tag, byte[] body)
    {
        var result = new List<byte> { tag };
        result.AddRange(Length(body.Length));
        result.AddRange(body);
        return result.ToArray();
    }

    /// <summary>
    /// Short form for counts below 128. Above that, one byte 0x80|n is followed by n big-endian
    /// bytes; for example, 300 gives 82 01 2C.
    /// </summary>
    public static byte[] Length(int count)
    {
        if (count < 0x80) return new[] { (byte)count };

        var bytes = new List<byte>();
        for (var v = count; v > 0; v >>= 8) bytes.Insert(0, (byte)(v & 0xFF));
        return new byte[] { (byte)(0x80 | bytes.Count) }.Concat(bytes).ToArray();
    }

    /// <summary>Converts an IEEE P1363 (raw r||s) ECDSA signature to a DER SEQUENCE.</summary>
    public static byte[] EcdsaDer(byte[] raw)
    {
        // The raw signature is split into equal halves r and s. Empty or odd-length input is
        // returned unchanged.
        var half = raw.Length / 2;
        if (half <= 0 || raw.Length != half * 2) return raw;
        // Integer strips padding zeros from each half and adds a sign byte where needed.
        return Sequence(Integer(raw[..half]), Integer(raw[half..]));
    }

    private static byte[] Concat(IEnumerable<byte[]> parts)
    {
        var all = new List<byte>();
        foreach (var p in parts) all.AddRange(p);
        return all.ToArray();
    }

    // Common OIDs.
    public static readonly byte[] Sha1 = Oid("1.3.14.3.2.26");
    public static readonly byte[] Sha256 = Oid("2.16.840.1.101.3.4.2.1");
    public static readonly byte[] Sha384 = Oid("2.16.840.1.101.3.4.2.2");
    public static readonly byte[] RsaEncryption = Oid("1.2.840.113549.1.1.1");
    public static readonly byte[] Sha256WithRsa = Oid("1.2.840.113549.1.1.11");
    public static readonly byte[] EcdsaWithSha256 = Oid("1.2.840.10045.4.3.2");
    public static readonly byte[] EcdsaWithSha384 = Oid("1.2.840.10045.4.3.3");
    public static readonly byte[] EcPublicKey = Oid("1.2.840.10045.2.1");
    public static readonly byte[] Prime256v1 = Oid("1.2.840.10045.3.1.7");
    public static readonly byte[] Secp384r1 = Oid("1.3.132.0.34");
    public static readonly byte[] CommonName = Oid("2.5.4.3");
    public static readonly byte[] DataOid = Oid("1.2.840.113549.1.7.1");
    public static readonly byte[] SignedData = Oid("1.2.840.113549.1.7.2");
    public static readonly byte[] ContentType = Oid("1.2.840.113549.1.9.3");
    public static readonly byte[] MessageDigest = Oid("1.2.840.113549.1.9.4");
    public static readonly byte[] SigningTime = Oid("1.2.840.113549.1.9.5");
    public static readonly byte[] SigningCertificateV2 = Oid("1.2.840.113549.1.9.16.2.47");

    // Universal tags.
    public const byte TInteger = 0x02;
    public const byte TOid = 0x06;
    public const byte TUtf8 = 0x0C;
    public const byte TNumeric = 0x12;
    public const byte TPrintable = 0x13;
    public const byte TIa5 = 0x16;
    public const byte TUtcTime = 0x17;
    public const byte TGeneralized = 0x18;
    public const byte TBmp = 0x1E;
    public const byte TSequence = 0x30;
    public const byte TSet = 0x31;
}

/// <summary>The tags CMS reading compares against.</summary>
public static class DerTags
{
    public const byte Oid = Der.TOid;
    public const byte OctetString = 0x04;
    /// <summary>
    /// 0x24 is OCTET STRING (0x04) with the constructed bit 0x20 set.
    /// </summary>
    public const byte ConstructedOctetString = 0x24;
    public const byte UtcTime = Der.TUtcTime;
    public const byte GeneralizedTime = Der.TGeneralized;
    public const byte Sequence = Der.TSequence;
    public const byte Set = Der.TSet;
    /// <summary>
    /// 0xA0 and 0xA1 are context-specific, constructed [0] and [1].
    /// </summary>
    public const byte ContextSpecificConstructedTag0 = 0xA0;
    public const byte ContextSpecificConstructedTag1 = 0xA1;
}

/// <summary>A parsed DER TLV.</summary>
public readonly record struct DerNode(byte Tag, byte[] Body, byte[] Raw);

/// <summary>Minimal DER reader.</summary>
public static class DerParser
{
    /// <summary>Parses one TLV. The body of a constructed node is its child TLVs concatenated.</summary>
    public static DerNode? Sequence(byte[] data)
    {
        // Reads only the first TLV; bytes after it are ignored, because the advanced span is
        // discarded.
        var span = data.AsMemory();
        return Next(ref span);
    }

    public static DerNode? Sequence(Memory<byte> data) => Next(ref data);

    /// <summary>
    /// Returns the tag byte without consuming it, or null when no bytes remain.
    /// </summary>
    public static byte? PeekTag(ReadOnlyMemory<byte> data) => data.Length == 0 ? null : data.Span[0];

    /// <summary>Reads the next TLV, advancing <paramref name="data"/> past it.</summary>
    public static DerNode? Next(ref Memory<byte> data)
    {
        // On failure, returns null, and data may already have been advanced partway.
        if (data.Length == 0) return null;
        var tag = data.Span[0];
        data = data[1..];

        // Indefinite length (0x80), constructed only.
        if (data.Length > 0 && data.Span[0] == 0x80 && (tag & 0x20) != 0)
        {
            // Skips the 0x80 length byte, then reads child TLVs until the two-byte 00 00
            // end-of-contents marker.
            var rest = data[1..];
            var buf = new List<byte>();
            while (!(rest.Length >= 2 && rest.Span[0] == 0x00 && rest.Span[1] == 0x00))
            {
                // If the input ends before the marker, Next returns null and the whole node fails.
                var child = Next(ref rest);
                if (child is null) return null;
                buf.AddRange(child.Value.Raw);
            }
            // Drops the end-of-contents marker, so data continues after this node.
            data = rest[2..];
            var indefBody = buf.ToArray();
            // Raw is rebuilt with a definite length, so it is not the same bytes as the input.
            return new DerNode(tag, indefBody,
                new[] { tag }.Concat(Der.Length(indefBody.Length)).Concat(indefBody).ToArray());
        }

        var length = ReadLength(ref data);
        // Fails on a bad length or on a length longer than the bytes left.
        if (length is null || length < 0 || data.Length < length) return null;

        var body = data[..length.Value].ToArray();
        data = data[length.Value..];

        // Raw is rebuilt from tag, minimal length and body, so a non-minimal input length does not
        // survive in it.
        var raw = new[] { tag }.Concat(Der.Length(length.Value)).Concat(body).ToArray();
        return new DerNode(tag, body, raw);
    }

    private static int? ReadLength(ref Memory<byte> data)
    {
        if (data.Length == 0) return null;
        var first = data.Span[0];
        data = data[1..];
        // Short form: the byte itself is the length.
        if ((first & 0x80) == 0) return first;

        var n = first & 0x7F;
        // Long form takes one to four length bytes. 0x80 (n = 0) is rejected here, so indefinite
        // length works only on the constructed path above.
        if (n <= 0 || n > 4 || data.Length < n) return null;

        long length = 0;
        for (var i = 0; i < n; i++)
        {
            length = (length << 8) | data.Span[0];
            data = data[1..];
        }
        // Lengths above int.MaxValue are rejected; for example, 84 80 00 00 00 is rejected.
        if (length < 0 || length > int.MaxValue) return null;
        return (int)length;
    }
}

/// <summary>Byte-by-byte unsigned comparison, used for DER SET OF ordering.</summary>
internal sealed class ByteArrayComparer : IComparer<byte[]>
{
    public static readonly ByteArrayComparer Instance = new();

    public int Compare(byte[]? x, byte[]? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // A null array sorts before any array.
        if (x is null) return -1;
        if (y is null) return 1;
        var min = Math.Min(x.Length, y.Length);
        for (var i = 0; i < min; i++)
        {
            var c = x[i].CompareTo(y[i]);
            if (c != 0) return c;
        }
        // When one array is a prefix of the other, the shorter sorts first; for example, {01}
        // comes before {01 00}.
        return x.Length.CompareTo(y.Length);
    }
}
