/*
 * Reads text attributes and validity dates out of DER-encoded X.509 structures without a full
 * certificate parser. Parse walks a Name's SETs of attribute SEQUENCEs, compares each attribute's
 * encoded OID with four precomputed encodings, and decodes the value through DirectoryString; a
 * later match for the same OID replaces an earlier one. Validity steps through the certificate and
 * its tbs fields in a fixed order to reach the validity SEQUENCE, then turns both times into UTC
 * through Asn1UtcDate and ParseAsn1Date. A structural mismatch yields default fields or null.
 */
using System.Text;

namespace WelveLio.Crypto;

/// <summary>
/// Citire minimala Subject/Issuer X.501 DER:
/// CN / SN / GN / serialNumber out of an X.509 Name, and the
/// certificate window out of a whole certificate.
/// </summary>
internal static class X509Name
{
    /// <summary>
    /// These are kept encoded so Parse can compare them byte for byte with each attribute's raw
    /// OID.
    /// </summary>
    private static readonly byte[] OidCn = Der.Oid("2.5.4.3");
    private static readonly byte[] OidSn = Der.Oid("2.5.4.4");
    private static readonly byte[] OidGn = Der.Oid("2.5.4.42");
    private static readonly byte[] OidSerial = Der.Oid("2.5.4.5");

    /// <summary>
    /// A malformed Name returns default, whose strings are null, while a parsed Name fills absent
    /// attributes with empty strings.
    /// </summary>
    public readonly record struct Fields(string CommonName, string Surname,
                                         string GivenName, string SerialNumber);

    /// <summary>CN / SN / GN / serialNumber out of an X.509 Name.</summary>
    public static Fields Parse(byte[] nameDer)
    {
        var root = DerParser.Sequence(nameDer);
        if (root == null || root.Value.Tag != Der.TSequence) return default;

        string? cn = null, sn = null, gn = null, serial = null;

        var set = root.Value.Body.AsMemory();
        while (true)
        {
            var rdn = DerParser.Next(ref set);
            if (rdn == null) break;
            if (rdn.Value.Tag != Der.TSet) continue;        // one RDN per set
            var rdnBody = rdn.Value.Body.AsMemory();
            while (true)
            {
                var attr = DerParser.Next(ref rdnBody);
                if (attr == null) break;
                if (attr.Value.Tag != Der.TSequence) continue;
                var attrBody = attr.Value.Body.AsMemory();

                var oid = DerParser.Next(ref attrBody);
                var value = DerParser.Next(ref attrBody);
                // An attribute needs both an OID and a value; anything after the value is ignored.
                if (oid == null || value == null ||
                    oid.Value.Tag != Der.TOid) continue;

                var txt = DirectoryString(value.Value.Tag, value.Value.Body);
                // Unsupported string tags and empty text are skipped, so they never overwrite an
                // earlier match for the same OID.
                if (string.IsNullOrEmpty(txt)) continue;

                var oidDer = oid.Value.Raw;
                if (oidDer.SequenceEqual(OidCn)) cn = txt;
                else if (oidDer.SequenceEqual(OidSn)) sn = txt;
                else if (oidDer.SequenceEqual(OidGn)) gn = txt;
                else if (oidDer.SequenceEqual(OidSerial)) serial = txt;
            }
        }

        return new Fields(cn ?? "", sn ?? "", gn ?? "", serial ?? "");
    }

    /// <summary>
    /// The notBefore/notAfter validity window. UtcTime (23) years below 50
    /// are read as 20YY, the others as 19YY.
    /// </summary>
    public static (DateTime? NotBefore, DateTime? NotAfter)? Validity(byte[] der)
    {
        var cert = DerParser.Sequence(der);
        if (cert == null || cert.Value.Tag != Der.TSequence) return null;

        // Only the leading tbs SEQUENCE is read; the signature algorithm and value after it are
        // not examined.
        var tbs = DerParser.Sequence(cert.Value.Body);
        if (tbs == null || tbs.Value.Tag != Der.TSequence) return null;

        var tbsBody = tbs.Value.Body.AsMemory();

        // tbs ::= (version[0])? serial sigAlg issuer validity subject …
        // The version is present only when it is <> v1; skip it if present
        if (DerParser.PeekTag(tbsBody) == 0xa0) DerParser.Next(ref tbsBody);
        // Serial, signature algorithm and issuer are skipped in order, and a wrong tag at any step
        // returns null.
        if (DerParser.Next(ref tbsBody)?.Tag != Der.TInteger) return null;
        if (DerParser.Next(ref tbsBody)?.Tag != Der.TSequence) return null;
        if (DerParser.Next(ref tbsBody)?.Tag != Der.TSequence) return null;
        var validity = DerParser.Next(ref tbsBody);
        if (validity?.Tag != Der.TSequence) return null;

        var vBody = validity.Value.Body.AsMemory();
        var notBeforeN = DerParser.Next(ref vBody);
        var notAfterN = DerParser.Next(ref vBody);
        // Either date in the tuple can still be null when its tag or text does not parse; the
        // whole result is null only for a structural mismatch.
        if (notBeforeN == null || notAfterN == null) return null;

        return (Asn1UtcDate(notBeforeN.Value.Tag, notBeforeN.Value.Body),
                Asn1UtcDate(notAfterN.Value.Tag, notAfterN.Value.Body));
    }

    /// <summary>
    /// The DirectoryString contents. UTF8, Numeric, Printable, Teletex and
    /// IA5 strings are read as UTF-8; BMPString is UTF-16 big-endian.
    /// </summary>
    private static string? DirectoryString(byte tag, byte[] body) => tag switch
    {
        Der.TUtf8 or Der.TNumeric or Der.TPrintable or 0x14 or Der.TIa5
            => Encoding.UTF8.GetString(body),
        Der.TBmp => Encoding.BigEndianUnicode.GetString(body),
        _ => null,
    };

    private static DateTime? Asn1UtcDate(byte tag, byte[] body)
    {
        // Non-ASCII bytes decode to '?', which the digit filter drops later.
        var text = Encoding.ASCII.GetString(body);
        return tag == Der.TUtcTime ? ParseAsn1Date(text, twoDigitYear: true)
             : tag == Der.TGeneralized ? ParseAsn1Date(text, twoDigitYear: false)
             : null;
    }

    private static DateTime? ParseAsn1Date(string input, bool twoDigitYear)
    {
        var s = input.ToList();
        var offset = 0;
        if (s.Count > 0 && (s[^1] == 'Z' || s[^1] == 'z'))
        {
            s.RemoveAt(s.Count - 1);
        }
        else
        {
            // With no trailing Z, the last '+' or '-' starts an offset, e.g. "2405311200+0130"
            // gives tz "0130", hh 1, mm 30, offset 5400 seconds.
            var signIndex = s.FindLastIndex(c => c is '+' or '-');
            if (signIndex >= 0)
            {
                var sgn = s[signIndex] == '-' ? -1 : 1;
                var tz = new string(s.Skip(signIndex + 1)
                                      .Where(char.IsAsciiDigit).ToArray());
                if (tz.Length >= 2)
                {
                    int hh = int.Parse(tz[..2],
                        System.Globalization.CultureInfo.InvariantCulture);
                    int mm = tz.Length >= 4
                        ? int.Parse(tz.AsSpan(2, 2),
                                    System.Globalization.CultureInfo.InvariantCulture)
                        : 0;
                    offset = sgn * (hh * 3600 + mm * 60);
                }
                // The offset text is cut off so its digits never reach the date digits.
                s.RemoveRange(signIndex, s.Count - signIndex);
            }
        }

        // Digits past the seconds, such as a fraction in "20240531120000.5Z", stay in the string
        // but are never read.
        var digits = new string(s.Where(char.IsAsciiDigit).ToArray());

        // slicing digits[start..count], not s[...] (which holds non-digit
        // characters too: '-', '+'), with bounds check before slicing.
        int? Number(int start, int count)
        {
            // Out-of-range slices return null, so absent hour, minute or second default to 0
            // below, while an absent month or day rejects the date.
            if (start + count > digits.Length)
                return null;
            return int.TryParse(digits.AsSpan(start, count), out var v)
                ? v : null;
        }

        int year, monthStart;
        if (twoDigitYear)
        {
            if (Number(0, 2) is not int yy) return null;
            // Pivot at 50: "49" becomes 2049 and "50" becomes 1950.
            year = yy >= 50 ? 1900 + yy : 2000 + yy;
            monthStart = 2;
        }
        else
        {
            if (Number(0, 4) is not int yyyy) return null;
            year = yyyy;
            monthStart = 4;
        }

        if (Number(monthStart, 2) is not int month) return null;
        if (Number(monthStart + 2, 2) is not int day) return null;
        int hour = Number(monthStart + 4, 2) ?? 0;
        int minute = Number(monthStart + 6, 2) ?? 0;
        int second = Number(monthStart + 8, 2) ?? 0;

        try
        {
            // Subtracting the offset turns local time into UTC: 12:00 at +01:30 becomes 10:30.
            return new DateTime(year, month, day, hour, minute, second,
                                DateTimeKind.Utc).AddSeconds(-offset);
        }
        catch
        {
            // Out-of-range parts such as month 13 make the constructor throw, and that becomes
            // null here.
            return null;
        }
    }
}
