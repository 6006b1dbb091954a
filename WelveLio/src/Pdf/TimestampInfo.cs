/*
 * Decodes an RFC 3161 timestamp token by walking its DER tree with DerParser. It checks that the
 * outer content type is SignedData, descends to the encapsulated content and requires the TSTInfo
 * type, then reads the hashed message and the generation time. It then resumes scanning the
 * SignedData body for the certificate set to choose an authority name. Any structural mismatch or
 * exception yields null rather than a partial result.
 */
using WelveLio.Crypto;
using System.Text;

namespace WelveLio.Pdf;

/// <summary>
/// RFC 3161 TimeStampToken (TST): CMS SignedData al TSA-ului,
/// al cărui conținut este un TSTInfo (RFC 3161 §2.4.2) cu imprintul mesajului,
/// momentul acordat și identitatea TSA-ului.
/// See: https://www.rfc-editor.org/rfc/rfc3161#section-2.4.2
/// </summary>
public sealed record TimestampInfo(byte[] Imprint, DateTime Time, string Authority)
{
    /// <summary>
    /// Matched against the whole encoded eContentType element (Raw), just as the outer content type
    /// is matched against Der.SignedData.
    /// </summary>
    static readonly byte[] TstInfoOid =
        Der.Oid("1.2.840.113549.1.9.16.1.4");

    /// <summary>Extrage TSTInfo din TimeStampToken. null =&gt; nu e token de timestamp valid.</summary>
    public static TimestampInfo? Parse(byte[] token)
    {
        try
        {
            var outer = DerParser.Sequence(token);
            if (outer == null) return null;
            var o = outer.Value;
            var body = o.Body.AsMemory();
            var ct = DerParser.Next(ref body);
            if (ct == null || !ct.Value.Raw.AsSpan().SequenceEqual(Der.SignedData))
                return null;
            var ctx0 = DerParser.Next(ref body);
            if (ctx0 == null) return null;
            var sd = DerParser.Sequence(ctx0.Value.Body);
            if (sd == null) return null;
            var s = sd.Value;

            var sdBody = s.Body.AsMemory();
            // These results are not checked; if the body is too short, encap comes back null and
            // parsing stops.
            DerParser.Next(ref sdBody); // version
            DerParser.Next(ref sdBody); // digestAlgorithms
            var encap = DerParser.Next(ref sdBody);
            if (encap == null) return null;
            var e = encap.Value;

            var eBody = e.Body.AsMemory();
            var ect = DerParser.Next(ref eBody);
            if (ect == null || !ect.Value.Raw.AsSpan().SequenceEqual(TstInfoOid))
                return null;
            var ectx = DerParser.Next(ref eBody);
            if (ectx == null) return null;
            // Two unwrapping steps, first the explicit [0] wrapper and then the OCTET STRING,
            // reach the TSTInfo SEQUENCE.
            var octets = DerParser.Sequence(ectx.Value.Body);
            if (octets == null) return null;
            var inner = DerParser.Sequence(octets.Value.Body);
            if (inner == null) return null;
            var tst = inner.Value;

            var tBody = tst.Body.AsMemory();
            DerParser.Next(ref tBody); // version
            DerParser.Next(ref tBody); // policy
            var mi = DerParser.Next(ref tBody); // messageImprint
            if (mi == null) return null;
            // MessageImprint ::= SEQUENCE { hashAlgorithm, hashedMessage }
            var miBody = mi.Value.Body.AsMemory();
            // Skips hashAlgorithm, so only the hash bytes are returned and the algorithm is not.
            DerParser.Next(ref miBody);
            var imprint = DerParser.Next(ref miBody);
            if (imprint == null) return null;

            DerParser.Next(ref tBody); // serialNumber
            var timeNode = DerParser.Next(ref tBody);
            // 0x18 is the universal GeneralizedTime tag; any other tag, including UTCTime, is
            // rejected.
            if (timeNode == null || timeNode.Value.Tag != 0x18) return null;
            var time = GeneralizedTime(Encoding.ASCII.GetString(timeNode.Value.Body));
            if (time == null) return null;

            var names = new List<string>();
            // Certificatele TSA-ului ([0]) urmează după encapContentInfo.
            DerNode? node;
            // sdBody is still positioned just past encapContentInfo, so this skips ahead to the
            // first [0] element or to the end. A token with no embedded certificates gives an
            // empty authority.
            do
            {
                node = DerParser.Next(ref sdBody);
            } while (node != null && node.Value.Tag != 0xA0);
            if (node != null)
            {
                var certs = node.Value.Body.AsMemory();
                while (true)
                {
                    var cert = DerParser.Next(ref certs);
                    if (cert == null) break;
                    var cn = X509Identity.Parse(cert.Value.Raw)?.CommonName;
                    if (!string.IsNullOrEmpty(cn)) names.Add(cn);
                }
            }
            // Prefers a name containing "timestamp" in any case or "TSA" in exact case, then the
            // first name found, then the empty string.
            var authority = names.FirstOrDefault(c =>
                c.Contains("timestamp", StringComparison.OrdinalIgnoreCase) ||
                c.Contains("TSA")) ?? names.FirstOrDefault() ?? "";

            return new TimestampInfo(imprint.Value.Body, time.Value, authority);
        }
        catch { return null; }
    }

    static DateTime? GeneralizedTime(string text)
    {
        // Only values ending in Z are accepted, so an offset such as +0200 returns null.
        // Fractional seconds are cut at the dot, so a value ending in hhmmss.123Z parses to whole
        // seconds.
        if (!text.EndsWith('Z')) return null;
        var core = text[..^1];
        var dot = core.IndexOf('.');
        if (dot >= 0) core = core[..dot];
        return DateTime.TryParseExact(core, "yyyyMMddHHmmss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var t) ? t : null;
    }
}
