namespace WelveLio.Crypto;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


/// <summary>
/// ASN.1 DER construction. Every function returns a complete TLV (tag + length + body)
/// as a byte array; assembly is just concatenation.
/// </summary>
public static class Der
{
    public static byte[] Sequence(params byte[][] parts) => Sequence((IEnumerable<byte[]>)parts);
    public static byte[] Sequence(IEnumerable<byte[]> parts) => Wrap(0x30, Concat(parts));

    /// <summary>
    /// SET OF — elements are sorted by DER encoding to keep the output canonical (CMS signed
    /// attributes per X.690 must be sorted for the signature to verify).
    /// </summary>
    public static byte[] Set(IEnumerable<byte[]> parts)
    {
        // Sorting by whole encoded element gives the X.690 SET OF order; tags are compared first,
        // then length bytes, then body.
        var sorted = parts.Order(ByteArrayComparer.Instance).ToArray();
        return Wrap(0x31, Concat(sorted));
    }

    public static byte[] Oid(string dotted)
    {
        // int.Parse throws on an empty arc or non-digit text, so a malformed dotted string fails
        // here rather than producing bytes.
        var arcs = dotted.Split('.').Select(int.Parse).ToArray();
        if (arcs.Length < 2)
        {
            throw new ArgumentException("OID needs two arcs.", nameof(dotted));
        }

        // The first two arcs share one byte: 2.16 gives 40*2+16 = 96 (0x60). The cast keeps only
        // the low byte if the sum passes 255.
        var body = new List<byte> { (byte)(40 * arcs[0] + arcs[1]) };
        foreach (var arc in arcs.Skip(2))
        {
            var value = arc;
            // Base-128 digits are built least significant first; every digit but the last gets the
            // 0x80 continuation bit, then the list is reversed. 840 gives 0x86 0x48.
            var bytes = new List<byte> { (byte)(value & 0x7f) };
            value >>= 7;
            while (value > 0)
            {
                bytes.Add((byte)((value & 0x7f) | 0x80));
                value >>= 7;
            }
            bytes.Reverse();
            body.AddRange(bytes);
        }

        return Wrap(0x06, body.ToArray());
    }

    public static byte[] OctetString(byte[] data) => Wrap(0x04, data);

    /// <summary>BIT STRING with a zero unused-bits byte prepended (the only variant we emit).</summary>
    public static byte[] BitString(byte[] data) => Wrap(0x03, new byte[] { 0 }.Concat(data).ToArray());

    public static byte[] Utf8String(string value) => Wrap(0x0c, Encoding.UTF8.GetBytes(value));

    public static byte[] Null() => new byte[] { 0x05, 0x00 };

    /// <summary>Explicit context tag [n], constructed: tag = 0xa0 | n.</summary>
    public static byte[] Explicit(byte tagged, byte[] inner) => Wrap((byte)(0xa0 | tagged), inner);

    /// <summary>
    /// Implicit context tag [n] replacing a constructed tag — SignerInfo's [0] signed
    /// attributes. The inner body is the raw concatenation of elements; we don't store it
    /// separately so callers pass the serialized set.
    /// </summary>
    public static byte[] ImplicitConstructed(byte tagged, byte[] inner) => Wrap((byte)(0xa0 | tagged), inner);

    public static byte[] Integer(byte[] data)
    {
        var bytes = data.ToArray();
        // Leading zero bytes are dropped down to a single byte, since DER requires the minimal
        // encoding.
        while (bytes.Length > 1 && bytes[0] == 0)
        {
            bytes = bytes[1..];
        }

        if (bytes.Length == 0)
        {
            bytes = new byte[] { 0 };
        }

        // A set high bit would read as negative, so a zero byte is prepended to keep the value
        // positive: 0x80 becomes 02 02 00 80.
        if ((bytes[0] & 0x80) != 0)
        {
            bytes = new byte[] { 0 }.Concat(bytes).ToArray();
        }

        return Wrap(0x02, bytes);
    }

    public static byte[] Integer(int value)
    {
        // For a negative value the loop runs once and the shift stops it, so only the low byte is
        // kept.
        var remaining = value;
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)(remaining & 0xff));
            remaining >>= 8;
        }
        while (remaining > 0);

        return Integer(bytes.ToArray());
    }

    /// <summary>
    /// UTCTime holds a two-digit year, so the century is lost; the date is converted to UTC first
    /// so the trailing Z is accurate.
    /// </summary>
    public static byte[] UtcTime(DateTime date)
    {
        var utc = date.ToUniversalTime();
        var text = utc.ToString("yyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        return Wrap(0x17, Encoding.ASCII.GetBytes(text));
    }

    /// <summary>AlgorithmIdentifier — parameters omitted for ECDSA, NULL for RSA/SHA.</summary>
    public static byte[] Algorithm(byte[] oid, bool nullParams = true)
    {
        // With nullParams false the SEQUENCE holds only the OID, as the ECDSA forms expect.
        return nullParams ? Sequence(oid, Null()) : Sequence(oid);
    }

    public static byte[] Wrap(byte tag, byte[] body)
    {
        var result = new List<byte> { tag };
        result.AddRange(Length(body.Length));
        result.AddRange(body);
        return result.ToArray();
    }

    public static byte[] Length(int count)
    {
        // Lengths below 128 take the short form of one byte. Longer ones take 0x80 | byte count
        // followed by big-endian bytes: 300 gives 82 01 2C.
        if (count < 0x80)
        {
            return new[] { (byte)count };
        }

        var tmp = new List<byte>();
        for (var remaining = count; remaining > 0; remaining >>= 8)
        {
            tmp.Insert(0, (byte)(remaining & 0xff));
        }

        return new byte[] { (byte)(0x80 | tmp.Count) }.Concat(tmp).ToArray();
    }

    /// <summary>
    /// IEEE P1363 signatures are bare r||s. X.509 and CAdES want the DER Ecdsa-Sig-Value
    /// SEQUENCE { r, s } instead, so CMS callers route signatures through here.
    /// </summary>
    public static byte[] EcdsaDer(byte[] raw)
    {
        // r and s are taken as equal halves. Odd or empty input is returned unchanged and is not
        // DER.
        var half = raw.Length / 2;
        if (half <= 0 || raw.Length != half * 2)
        {
            return raw; // not an even r||s split — pass through rather than guess.
        }

        // Integer strips the fixed-width zero padding and adds a sign byte where needed.
        return Sequence(Integer(raw[..half]), Integer(raw[half..]));
    }

    private static byte[] Concat(IEnumerable<byte[]> parts)
    {
        var result = new List<byte>();
        foreach (var part in parts)
        {
            result.AddRange(part);
        }
        return result.ToArray();
    }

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
}
