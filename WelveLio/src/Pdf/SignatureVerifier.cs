using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using WelveLio.Crypto;

namespace WelveLio.Pdf;

/// <summary>
/// Confirms each signature in this document is what it claims to be.
///
/// It proves three things: the bytes between the ByteRange hole are the bytes
/// that were signed, the signature over them checks out with the certificate
/// embedded in the CMS, and that certificate is on the trust list.
/// </summary>
public static class SignatureVerifier
{
    /// <summary>Signatures present in the raw PDF bytes, without decoding any of them.</summary>
    public static int SignatureCount(byte[] data)
    {
        // Never throws: a file that fails to scan counts as having no signatures.
        try { return Scan(data).Count; }
        catch { return 0; }
    }

    public static int SignatureCount(string path)
    {
        // A missing or unreadable file also gives 0.
        try { return SignatureCount(File.ReadAllBytes(path)); }
        catch { return 0; }
    }

    /// <exception cref="InvalidOperationException">No signature is present.</exception>
    public static IReadOnlyList<VerifiedSignature> Verify(string path) => Verify(File.ReadAllBytes(path));

    public static IReadOnlyList<VerifiedSignature> Verify(byte[] data)
    {
        var fields = Scan(data);
        // Fields are inspected independently, and results keep the scan order.
        if (fields.Count == 0) throw new InvalidOperationException(L10n.Get("verify_none"));
        var results = fields.Select((field, index) => Inspect(field, index, data)).ToList();
        // Only when no signature reaches the end of the file is the one whose range ends furthest
        // checked for a trailing validation section. [0, 100, 300, 50] ends at 350.
        if (!results.Any(r => r.CoversWholeDocument))
        {
            // Validation data appended after the last signature: that signature
            // still counts as covering the document.
            int lastIdx = Enumerable.Range(0, fields.Count)
                .Where(i => fields[i].ByteRange.Length == 4)
                .OrderByDescending(i => (long)fields[i].ByteRange[2] + fields[i].ByteRange[3])
                .FirstOrDefault(-1);
            // FirstOrDefault(-1) yields -1 when no field has a four-number range, and then nothing
            // is marked.
            if (lastIdx >= 0 && VerifyVerdicts.CoversWithValidationTail(data, fields[lastIdx].ByteRange))
                results[lastIdx] = results[lastIdx] with { CoversWholeDocument = true, ValidationDataAddedAfter = true };
        }
        return results;
    }

    private static readonly byte[] ByteRangeKey = "/ByteRange"u8.ToArray();
    private static readonly byte[] ContentsKey = "/Contents"u8.ToArray();
    /// <summary>
    /// The leading space keeps "endobj" from matching as an object start, because there the 'd'
    /// precedes "obj".
    /// </summary>
    private static readonly byte[] ObjKey = " obj"u8.ToArray();
    private static readonly byte[] EndObjKey = "endobj"u8.ToArray();
    private static readonly byte[] CertKey = "/Cert"u8.ToArray();

    /// <summary>
    /// Cms is empty for a field kept only for its /SubFilter. X509 is set only for x509.rsa fields.
    /// </summary>
    private sealed record Field(int[] ByteRange, byte[] Cms, string Name, string Reason,
                                string Location, string SubFilter, DateTime? Modified,
                                (byte[] Signature, byte[] Certificate)? X509 = null);

    /// <summary>
    /// Fields come out in file order, one per /ByteRange that parses. A malformed entry is skipped,
    /// not reported.
    /// </summary>
    private static List<Field> Scan(byte[] data)
    {
        var fields = new List<Field>();
        int cursor = 0;

        while (true)
        {
            int at = IndexOf(data, ByteRangeKey, cursor) ?? -1;
            if (at < 0) break;
            // The cursor moves past the key before any continue, so every iteration makes progress
            // and the loop ends.
            cursor = at + ByteRangeKey.Length;

            // "/ByteRangeX" is a different name, never a hit
            if (cursor < data.Length && !IsPdfDelimiter(data[cursor])) continue;

            var br = ReadByteRange(data, cursor);
            if (br is null) continue;

            var window = DictionaryWindow(data, at);
            var contentsHex = ContentsHex(data, br, at);
            byte[]? cms = null;
            if (contentsHex is null)
            {
                // No /Contents found: a dictionary naming a /SubFilter still counts as a signature field.
                var standaloneSubFilter = CaptureName(window, "/SubFilter");
                if (standaloneSubFilter is not null)
                    fields.Add(new Field(br, Array.Empty<byte>(),
                        Capture(window, "/Name") ?? "", Capture(window, "/Reason") ?? "",
                        Capture(window, "/Location") ?? "", standaloneSubFilter, PdfDate(window)));
                continue;
            }
            // Fewer than 32 hex digits (16 bytes) cannot be a signature, so the hit is skipped.
            if (contentsHex.Length < 32) continue;

            // PadEven adds a trailing '0' to odd-length hex ("ABC" becomes "ABC0"). Any decode
            // failure drops the field.
            try { cms = Convert.FromHexString(PadEven(contentsHex)); }
            catch { continue; }

            var subFilter = CaptureName(window, "/SubFilter") ?? "";
            (byte[] X509Sig, byte[] X509Cert)? x509 = null;
            // Matched case-insensitively anywhere in the SubFilter name.
            if (subFilter.Contains("x509.rsa", StringComparison.OrdinalIgnoreCase))
            {
                // Legacy raw-RSA /Contents: octet-string(signature), signer cert in the dictionary.
                var sig = OctetString(cms);
                if (sig is null) continue;                    // structurally not this shape
                var cert = CertificateNear(data, at);
                // Without a certificate the raw signature cannot be checked, so the field is not
                // listed at all.
                if (cert is null) continue;                   // sig field with no cert reads as unsigned — fail closed
                x509 = (sig, cert);
            }
            else
            {
                // Padding after the CMS is stripped down to the SEQUENCE.
                cms = TrimCms(cms);
                // A CMS shorter than 16 bytes after trimming is skipped.
                if (cms.Length < 16) continue;
                // Anything that is not a DER SEQUENCE is not a CMS.
                if (cms[0] != 0x30) continue;
            }

            fields.Add(new Field(br, cms, Capture(window, "/Name") ?? "", Capture(window, "/Reason") ?? "",
                                 Capture(window, "/Location") ?? "", subFilter, PdfDate(window), x509));
        }
        return fields;
    }

    // ── Locating /Contents ──────────────────────────────────────────────────
    //
    // With a four-number ByteRange the hex string sits exactly in the gap.
    // Otherwise /Contents is hunted from 4 KB before to 8 KB after the
    // /ByteRange key, skipping indirect references.

    private static string? ContentsHex(byte[] data, int[] br, int byteRangeIndex)
    {
        // When the gap between the two signed ranges is exactly the bracketed hex string, it is
        // read directly. For [0, 1000, 1202, 500], byte 1000 must be '<' and byte 1201 must be
        // '>', which leaves 200 hex characters. The postOffset > preLen + 2 test leaves at least
        // one byte between the brackets and keeps preLen inside the file.
        if (br.Length == 4)
        {
            // The signed gap is the hex string, angle brackets included.
            long preLen = (long)br[0] + br[1], postOffset = br[2];
            if (preLen >= 0 && postOffset > preLen + 2
                && postOffset <= data.Length && data[preLen] == (byte)'<' && data[postOffset - 1] == (byte)'>')
                return HexBetween(data, (int)preLen + 1, (int)postOffset - 1);
        }

        // This fallback looks from 4 KB before to 8 KB after the key.
        int windowEnd = Math.Min(data.Length, byteRangeIndex + 8192);
        int horizon = Math.Max(0, byteRangeIndex - 4096);

        int search = horizon;
        while (true)
        {
            // The key must lie wholly before windowEnd. The hex scan that follows may still run to
            // the end of the file.
            int key = IndexOf(data, ContentsKey, search, windowEnd) ?? -1;
            if (key < 0) return null;
            search = key + ContentsKey.Length;

            int cursor = search;
            SkipWs(data, ref cursor);
            // Any value not opening with '<' after whitespace is passed over.
            if (cursor >= data.Length || data[cursor] != (byte)'<')
                continue; // an indirect reference: `/Contents 12 0 R`

            int hexEnd = cursor + 1;
            while (hexEnd < data.Length && data[hexEnd] != (byte)'>') hexEnd++;
            // A '<' with no closing '>' ends the search; later /Contents keys are not tried.
            if (hexEnd >= data.Length) return null; // truncated file
            return HexBetween(data, cursor + 1, hexEnd);
        }
    }

    /// <summary>
    /// Every non-hex byte, whitespace and line breaks included, is dropped. The result may have odd
    /// length.
    /// </summary>
    private static string HexBetween(byte[] data, int start, int end)
    {
        var buf = new char[end - start];
        int n = 0;
        for (int i = start; i < end; i++)
        {
            var b = data[i];
            bool hex = (b >= '0' && b <= '9') || (b >= 'a' && b <= 'f') || (b >= 'A' && b <= 'F');
            if (hex) buf[n++] = (char)b;
        }
        return new string(buf, 0, n);
    }

    /// <summary>`[ 0 123 456 789 ]`, with whatever spacing the writer felt like.</summary>
    private static int[]? ReadByteRange(byte[] data, int index)
    {
        int cursor = index;
        SkipWs(data, ref cursor);
        if (cursor >= data.Length || data[cursor] != (byte)'[') return null;
        cursor++;

        var nums = new int[4];
        for (int k = 0; k < 4; k++)
        {
            SkipWs(data, ref cursor);
            // Numbers only. Anything else in here means this is not the value
            // we think it is — a signature dictionary written as
            // `/ByteRange [ /Type 0 1 2 ]` must not parse as [0,1,2,·].
            if (cursor >= data.Length || data[cursor] is < (byte)'0' or > (byte)'9') return null;
            long n = 0;
            while (cursor < data.Length && data[cursor] is >= (byte)'0' and <= (byte)'9')
            {
                n = n * 10 + (data[cursor] - '0');
                // Each number is capped at the file length, so n * 10 stays well inside long and
                // the cast to int below cannot overflow. A 10-byte file with "[0 11 …]" returns
                // null.
                if (n > data.Length) return null;
                cursor++;
            }
            nums[k] = (int)n;
        }
        SkipWs(data, ref cursor);
        if (cursor >= data.Length || data[cursor] != (byte)']') return null;
        return nums;
    }

    /// <summary>
    /// The signature dictionary as text: the enclosing indirect object from its
    /// ` obj` to its `endobj`, each searched within 128 KB of the /ByteRange key.
    /// </summary>
    private static string DictionaryWindow(byte[] data, int byteRangeIndex)
    {
        // Without the object markers, 4 KB before and 512 bytes after are taken.
        int lo = Math.Max(0, byteRangeIndex - 128 * 1024);
        int hi = Math.Min(data.Length, byteRangeIndex + 128 * 1024);
        int start = LastIndexOf(data, ObjKey, lo, byteRangeIndex) ?? Math.Max(0, byteRangeIndex - 4096);
        int end = IndexOf(data, EndObjKey, byteRangeIndex, hi) ?? Math.Min(data.Length, byteRangeIndex + 512);
        // Latin-1 maps each byte to one char, so raw bytes reach the regexes in Capture unchanged.
        return Encoding.Latin1.GetString(data, start, end - start);
    }

    private static int? LastIndexOf(byte[] haystack, byte[] needle, int from, int before)
    {
        // Scans backwards, so the nearest match that ends at or before `before` is found.
        for (int i = before - needle.Length; i >= from; i--)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return null;
    }

    /// <summary>
    /// Contents of an OCTET STRING at the start of the field, or null when this is not the raw-RSA shape.
    /// </summary>
    internal static byte[]? OctetString(byte[] der)
    {
        if (der.Length < 2 || der[0] != 0x04) return null;
        int length, body;
        byte first = der[1];
        if (first < 0x80) { length = first; body = 2; }
        else if (first == 0x81 && der.Length > 2) { length = der[2]; body = 3; }
        else if (first == 0x82 && der.Length > 3) { length = (der[2] << 8) | der[3]; body = 4; }
        else return null;
        if (body + length > der.Length) return null;
        return der.AsSpan(body, length).ToArray();
    }

    /// <summary>
    /// Signer certificate stored next to a raw-RSA signature: the <c>/Cert</c> entry within 16 KB
    /// either side, as a hex or literal string, optionally inside an array.
    /// </summary>
    private static byte[]? CertificateNear(byte[] data, int hit)
    {
        // Takes the first /Cert anywhere within ±16 KB, which need not be in the same dictionary.
        int from = Math.Max(0, hit - 16 * 1024);
        int to = Math.Min(data.Length, hit + 16 * 1024);
        int key = IndexOf(data, CertKey, from, to) ?? -1;
        if (key < 0) return null;
        int cursor = key + CertKey.Length;
        SkipWs(data, ref cursor);
        // Only the first element of an array is read.
        if (cursor < to && data[cursor] == (byte)'[') { cursor++; SkipWs(data, ref cursor); }
        if (cursor >= to) return null;

        byte[]? raw = null;
        if (data[cursor] == (byte)'<')
        {
            // The count argument keeps the search for '>' inside the window.
            int end = Array.IndexOf(data, (byte)'>', cursor + 1, to - cursor - 1);
            if (end < 0) return null;
            try { raw = Convert.FromHexString(PadEven(HexBetween(data, cursor + 1, end))); }
            catch { return null; }
        }
        else if (data[cursor] == (byte)'(')
        {
            raw = LiteralString(data, cursor, to);
        }
        // Only a value that starts with a DER SEQUENCE tag is returned.
        return raw is { Length: > 0 } && raw[0] == 0x30 ? raw : null;
    }

    /// <summary>
    /// Decodes a PDF literal string. Nested parentheses must balance, and null means the string was
    /// unterminated within end.
    /// </summary>
    private static byte[]? LiteralString(byte[] data, int open, int end)
    {
        var buffer = new List<byte>();
        int depth = 0;
        for (int i = open + 1; i < end; i++)
        {
            byte b = data[i];
            if (b == (byte)'\\')
            {
                if (++i >= end) return null;
                switch (data[i])
                {
                    case (byte)'n': buffer.Add(0x0A); break;
                    case (byte)'r': buffer.Add(0x0D); break;
                    case (byte)'t': buffer.Add(0x09); break;
                    case (byte)'b': buffer.Add(0x08); break;
                    case (byte)'f': buffer.Add(0x0C); break;
                    // A backslash followed by CR LF is a single line continuation and adds
                    // nothing.
                    case (byte)'\r': if (i + 1 < end && data[i + 1] == 0x0A) i++; break;
                    case (byte)'\n':
                        break;
                    default:
                        if (data[i] is >= (byte)'0' and <= (byte)'7')
                        {
                            int value = 0, digits = 0;
                            while (digits++ < 3 && i < end && data[i] is >= (byte)'0' and <= (byte)'7')
                                value = value * 8 + (data[i++] - '0');
                            buffer.Add((byte)value);
                            // The octal loop leaves i on the first non-octal byte. Stepping back
                            // once stops the for-loop's i++ from skipping it.
                            i--;
                            continue;
                        }
                        // Any other escaped byte is kept as is, so \( \) and \\ give the character
                        // itself.
                        buffer.Add(data[i]);
                        break;
                }
            }
            else if (b == (byte)'(') { depth++; buffer.Add(b); }
            else if (b == (byte)')') { if (depth == 0) return buffer.ToArray(); depth--; buffer.Add(b); }
            else buffer.Add(b);
        }
        return null;
    }

    /// <summary>
    /// Uses the first /M in the window. Missing fields default to 1970, month 1, day 1 and
    /// midnight, so "D:20251219" gives 2025-12-19 00:00 UTC. An impossible field such as month 13
    /// gives null.
    /// </summary>
    internal static DateTime? PdfDate(string window)
    {
        // /M (D:20251219101010+09'00')  or  /M(D:20250907...Z)
        var m = Regex.Match(window, @"/M\s*\(\s*(D:)?(\d{8,14})([Zz+\-])?(\d{2})?'?(\d{2})?");
        if (!m.Success) return null;
        string digits = m.Groups[2].Value;
        // A part is read only when the digit run is long enough to hold it.
        int Part(int from, int len, int fallback) =>
            digits.Length >= from + len && int.TryParse(digits.AsSpan(from, len), out int v) ? v : fallback;
        DateTime t;
        try
        {
            t = new DateTime(Part(0, 4, 1970), Part(4, 2, 1), Part(6, 2, 1), Part(8, 2, 0), Part(10, 2, 0), Part(12, 2, 0), DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException) { return null; }
        string sign = m.Groups[3].Value;
        if (sign is "+" or "-")
        {
            var offset = TimeSpan.FromMinutes((m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0) * 60
                                            + (m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0));
            // A PDF offset is local minus UTC, so it is subtracted to get UTC. With "+09'00",
            // 10:10:10 becomes 01:10:10; '-' adds instead.
            t = sign == "-" ? t + offset : t - offset;
        }
        return t;
    }

    /// <summary>
    /// The limit is exclusive, and a match must end before it. Null means not found.
    /// </summary>
    private static int? IndexOf(byte[] haystack, byte[] needle, int start, int limit = int.MaxValue)
    {
        int last = Math.Min(haystack.Length - needle.Length, limit - needle.Length);
        for (int i = start; i <= last; i++)
        {
            bool hit = true;
            for (int j = 0; j < needle.Length; j++)
                if (haystack[i + j] != needle[j]) { hit = false; break; }
            if (hit) return i;
        }
        return null;
    }

    private static void SkipWs(byte[] data, ref int cursor)
    {
        while (cursor < data.Length && data[cursor] is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20)
            cursor++;
    }

    /// <summary>
    /// A byte after "/ByteRange" must be whitespace or one of these characters for the key to
    /// count.
    /// </summary>
    private static bool IsPdfDelimiter(byte b) =>
        b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20 or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[';

    private static string PadEven(string hex) => hex.Length % 2 == 1 ? hex + "0" : hex;

    /// <summary>
    /// When no SEQUENCE is parsed, the bytes come back unchanged.
    /// </summary>
    private static byte[] TrimCms(byte[] cms)
    {
        if (cms.Length == 0 || cms[0] != 0x30) return cms;
        var node = DerParser.Sequence(cms.AsMemory());
        return node?.Raw ?? cms;
    }

    // ── Verdicts ────────────────────────────────────────────────────────────

    private static VerifiedSignature Inspect(Field field, int index, byte[] data)
    {
        var problems = new List<string>();
        var br = field.ByteRange;
        bool coversAll = VerifyVerdicts.CoversWholeDocument(data, br);
        bool digestOk = false;
        bool integrity = false;
        string name = field.Name;
        string issuer = "";
        DateTime? expires = null;
        bool changedAfter = false;
        TrustVerdict trust = TrustVerdict.Unknown;
        byte[]? signingCert = null;

        // Built once and shared by every digest and signature check below.
        var toVerify = ByteRangeBytes(data, br);

        var chainExtra = new List<byte[]>();

        if (field.X509 is { } raw)
        {
            // Legacy raw-RSA: an RSA/SHA-1 signature over the signed ranges, checked
            // with the certificate found beside it.
            try
            {
                using var cert = new X509Certificate2(raw.Certificate);
                signingCert = raw.Certificate;
                chainExtra.Add(raw.Certificate);
                using var rsa = cert.GetRSAPublicKey();
                // Raw-RSA fields are checked only as SHA-1 with PKCS#1 v1.5 padding.
                bool ok = rsa is not null && rsa.VerifyData(toVerify, raw.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                digestOk = ok;           // verifyData hashes the signed ranges itself
                integrity = ok;
                name = CeiHolder.DisplayName(cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false)) is { Length: > 0 } cn ? cn : name;
                issuer = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                expires = cert.NotAfter;
                // X509Certificate2.NotAfter is local time, so the signing date is converted before
                // the comparison. With no date, the current time is used.
                var signedAt = field.Modified?.ToLocalTime() ?? DateTime.Now;
                changedAfter = signedAt > cert.NotAfter;
            }
            catch (CryptographicException) { /* falls through to the failed verdict */ }
        }
        else if (field.Cms.Length > 0)
        try
        {
            var signedCms = new SignedCms();
            signedCms.Decode(field.Cms);

            if (signedCms.SignerInfos.Count > 0)
            {
                // Only the first signer is examined.
                var first = signedCms.SignerInfos[0];

                // The signature carries a digest of the signed bytes. It must be
                // the SHA of bytes we actually extracted — not internal
                // consistency, which any signer can fake by editing the octets.
                byte[]? claimed = null;
                var digestAttribute = first.SignedAttributes.OfType<Pkcs9MessageDigest>().FirstOrDefault();
                if (digestAttribute is not null) claimed = digestAttribute.MessageDigest;
                else
                {
                    foreach (var attr in first.SignedAttributes)
                    {
                        // This is the message-digest attribute, read by hand when no typed
                        // attribute was produced. The last OCTET STRING value wins.
                        if (attr.Oid?.Value != "1.2.840.113549.1.9.4") continue;
                        foreach (var value in attr.Values)
                        {
                            var mem = value.RawData.AsMemory();
                            var node = DerParser.Next(ref mem);
                            if (node is { Tag: 0x04 }) claimed = node.Value.Body;
                        }
                    }
                }

                // Some signers carry the digest as encapsulated content instead
                // of a message-digest attribute.
                byte[]? encapsulated = null;
                try { encapsulated = signedCms.ContentInfo?.Content; } catch { }

                digestOk = DigestMatchesEmbedded(toVerify, first.DigestAlgorithm?.Value, claimed, encapsulated, field.SubFilter);

                var signingTime = first.SignedAttributes.OfType<Pkcs9SigningTime>().FirstOrDefault();
                // A signed signing-time attribute overrides the /M date from the dictionary.
                if (signingTime is not null) field = field with { Modified = signingTime.SigningTime };

                // When the signer's own certificate is not matched, the first bundled certificate
                // is used.
                var certificate = first.Certificate ?? signedCms.Certificates.Cast<X509Certificate2>().FirstOrDefault();
                if (certificate is not null)
                {
                    signingCert = certificate.RawData;
                    var simple = CeiHolder.DisplayName(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false));
                    if (!string.IsNullOrEmpty(simple)) name = simple;
                    else if (!string.IsNullOrEmpty(name)) name = CeiHolder.DisplayName(name);
                    issuer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                    expires = certificate.NotAfter;
                    // Changed after means the signing time is later than the certificate's expiry.
                    changedAfter = (field.Modified?.ToLocalTime() ?? DateTime.Now) > certificate.NotAfter;

                    // The signature over the attributes must check out with the signer key.
                    try { first.CheckSignature(verifySignatureOnly: true); integrity = true; }
                    catch { integrity = false; }
                    // Used when CheckSignature rejects the signature, trying the bytes and
                    // certificate directly.
                    if (!integrity) integrity = CmsVerify.SignatureMatchesCertificate(field.Cms, certificate, toVerify);
                }
            }
            // Every bundled certificate goes to trust evaluation as a possible chain member.
            foreach (var bundledCert in signedCms.Certificates.Cast<X509Certificate2>()) chainExtra.Add(bundledCert.RawData);
        }
        catch (Exception e) { problems.Add(e.Message); }

        // Second look through the signer view, filling in what the strict decode
        // above could not: signing time, digest, bundled certificates and signer.
        if (field.X509 is null && field.Cms.Length > 0)
        {
            try
            {
                // This pass only fills gaps. Modified is set only when absent, and the digest is
                // retried only when it has not matched.
                if (CmsVerify.TryDescribe(field.Cms, out var view))
                {
                    if (view.SigningTime is { } viewTime && field.Modified is null)
                        field = field with { Modified = viewTime };
                    if (!digestOk)
                        digestOk = DigestMatchesEmbedded(toVerify, view.DigestOid, view.MessageDigest,
                            view.EncapsulatedContent, field.SubFilter);
                    // Certificates are de-duplicated by exact byte equality.
                    foreach (var der in view.Certificates)
                        if (!chainExtra.Any(e => e.AsSpan().SequenceEqual(der)))
                            chainExtra.Add(der);

                    // The signer is the certificate whose key verifies the signature.
                    if (!integrity)
                    {
                        // The first certificate whose key verifies wins, and the current signing
                        // certificate is tried last. A certificate that fails to load is skipped.
                        foreach (var der in view.Certificates.Concat(signingCert is null ? Array.Empty<byte[]>() : new[] { signingCert }))
                        {
                            try
                            {
                                using var candidate = new X509Certificate2(der);
                                if (!CmsVerify.SignatureMatchesCertificate(field.Cms, candidate, toVerify)) continue;
                                integrity = true;
                                signingCert = der;
                                var nm = CeiHolder.DisplayName(candidate.GetNameInfo(X509NameType.SimpleName, forIssuer: false));
                                if (!string.IsNullOrEmpty(nm)) name = nm;
                                else if (string.IsNullOrEmpty(name) || name == field.Name) name = CeiHolder.DisplayName(field.Name);
                                issuer = candidate.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                                expires = candidate.NotAfter;
                                var signedAt = field.Modified?.ToLocalTime() ?? DateTime.Now;
                                changedAfter = signedAt > candidate.NotAfter;
                                break;
                            }
                            catch { }
                        }
                    }

                    // Last resort: the first bundled certificate stands in for the signer.
                    if (signingCert is null && view.Certificates.Count > 0)
                    {
                        // Integrity stays false here, so the signature problem is still reported.
                        signingCert = view.Certificates[0];
                        try
                        {
                            using var chosen = new X509Certificate2(signingCert);
                            if (string.IsNullOrEmpty(name)) name = CeiHolder.DisplayName(chosen.GetNameInfo(X509NameType.SimpleName, forIssuer: false));
                            if (string.IsNullOrEmpty(issuer)) issuer = chosen.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                            expires ??= chosen.NotAfter;
                            var signedAt = field.Modified?.ToLocalTime() ?? DateTime.Now;
                            changedAfter = signedAt > chosen.NotAfter;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e) { problems.Add(e.Message); }
        }

        // RFC 3161 timestamp token on the signer. It counts only when its imprint
        // is the SHA-256 of the signature value it stamps.
        DateTime? timestampTime = null;
        string? timestampAuthority = null;
        try
        {
            if (CmsVerify.TryDescribe(field.Cms, out var view) && view.TimestampToken is { } tokenDer)
            {
                var token = TimestampInfo.Parse(tokenDer);
                // The imprint is compared only as SHA-256; a token with any other imprint is
                // ignored.
                if (token is not null && token.Imprint.AsSpan().SequenceEqual(SHA256.HashData(view.Signature)))
                {
                    timestampTime = token.Time;
                    timestampAuthority = token.Authority;
                    // A valid timestamp replaces the signing time in the expiry comparison.
                    if (expires is { } notAfter)
                        changedAfter = token.Time.ToLocalTime() > notAfter;
                }
            }
        }
        catch
        {
        }

        // Trust is evaluated only when some certificate was chosen; otherwise it stays Unknown.
        if (signingCert is not null) trust = TrustStore.Evaluate(signingCert, chainExtra, field.Modified);

        // These problems follow any exception messages collected above.
        if (!digestOk) problems.Add(L10n.Get("verify_problem_digest"));
        if (!integrity) problems.Add(L10n.Get("verify_problem_signature"));

        // A CMS-based SubFilter (adbe.pkcs7.*, ETSI.CAdES.detached, ETSI.RFC3161), as opposed to
        // the legacy adbe.x509.rsa_sha1 form.
        bool isPades = field.SubFilter.Contains("ETSI", StringComparison.OrdinalIgnoreCase)
                        || field.SubFilter.Contains("CAdES", StringComparison.OrdinalIgnoreCase)
                        || field.SubFilter.Contains("adbe.pkcs7", StringComparison.OrdinalIgnoreCase);

        // The id follows scan order, so it matches the field's position in Scan.
        return new VerifiedSignature(
            $"sig-{index}",
            string.IsNullOrEmpty(name) ? "Unknown signer" : CeiHolder.DisplayName(name),
            issuer,
            field.Modified,
            field.Reason,
            field.Location,
            field.SubFilter,
            digestOk,
            integrity,
            coversAll,
            expires,
            changedAfter,
            isPades,
            problems,
            trust,
            timestampTime,
            timestampAuthority,
            false);
    }

    /// <summary>
    /// Joins the two signed ranges, each clamped to the file. In a 1000-byte file, [0, 400, 600,
    /// 500] yields 400 bytes plus bytes 600–999, 800 in all. A first range outside the file
    /// contributes nothing.
    /// </summary>
    private static byte[] ByteRangeBytes(byte[] data, int[] br)
    {
        ReadOnlySpan<byte> a = br[1] > 0 && br[0] >= 0 && (long)br[0] + br[1] <= data.Length
            ? data.AsSpan(br[0], br[1]) : default;
        int secondLength = br[2] >= 0 && br[2] <= data.Length ? Math.Min(br[3], data.Length - br[2]) : 0;
        ReadOnlySpan<byte> b = secondLength > 0 ? data.AsSpan(br[2], secondLength) : default;
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result); b.CopyTo(result.AsSpan(a.Length));
        return result;
    }

    /// <summary>Digest of the signed bytes with the given algorithm.</summary>
    private static byte[] HashContent(byte[] content, HashAlgorithmName hash)
    {
        using var h = IncrementalHash.CreateHash(hash);
        h.AppendData(content);
        return h.GetHashAndReset();
    }

    /// <summary>
    /// The hash is picked by digest OID, else SHA-1 when the SubFilter mentions sha1, else SHA-256.
    /// Encapsulated content is consulted only when the message digest is absent or does not match.
    /// </summary>
    private static bool DigestMatchesEmbedded(byte[] content, string? digestOid, byte[]? messageDigest, byte[]? encapsulated, string subFilter)
    {
        bool sha1 = subFilter.Contains("sha1", StringComparison.OrdinalIgnoreCase);
        var hash = HashFromOid(digestOid) ?? (sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256);

        if (messageDigest is { Length: > 0 } && MatchesHash(content, hash, messageDigest)) return true;

        // Otherwise the encapsulated content must itself be a bare digest of the
        // signed bytes: by its length's algorithm first, then the declared one.
        if (encapsulated is not { Length: > 0 } || !LooksLikeStandaloneDigest(encapsulated.Length)) return false;
        // The length decides first, so a 32-byte blob is tried as SHA-256 even when the declared
        // OID says SHA-1.
        if (HashFromDigestLength(encapsulated.Length) is { } byLength && MatchesHash(content, byLength, encapsulated))
            return true;
        return MatchesHash(content, hash, encapsulated);
    }

    private static bool MatchesHash(byte[] content, HashAlgorithmName hash, byte[] claimed) =>
        claimed.AsSpan().SequenceEqual(HashContent(content, hash));

    private static bool LooksLikeStandaloneDigest(int length) =>
        length is 16 or 20 or 32 or 48 or 64;

    /// <summary>Hash that a bare message-digest blob of this length was computed with.</summary>
    private static HashAlgorithmName? HashFromDigestLength(int length) => length switch
    {
        20 => HashAlgorithmName.SHA1,
        32 => HashAlgorithmName.SHA256,
        48 => HashAlgorithmName.SHA384,
        64 => HashAlgorithmName.SHA512,
        _ => null
    };

    /// <summary>
    /// An unknown OID yields null, and the caller falls back on the SubFilter.
    /// </summary>
    private static HashAlgorithmName? HashFromOid(string? oid) => oid switch
    {
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        "1.3.14.3.2.26"          => HashAlgorithmName.SHA1,
        _ => null
    };

    /// <summary>Text of the named field's PDF string: either the UTF-16BE form or the (…) literal form.</summary>
    private static string? Capture(string text, string key)
    {
        // Uses the first occurrence of the key. A <hex> right after it is tried first, but only text
        // starting FE FF is accepted.
        int at = text.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return null;
        var tail = text[at..];
        // UTF-16BE hex form first: <FEFF…>
        var hex = Regex.Match(tail, "<([0-9A-Fa-f]+)>");
        // A <hex> string further on belongs to a later field, such as /Reason after /Name.
        if (hex.Success && !string.IsNullOrWhiteSpace(tail[key.Length..hex.Index])) hex = Match.Empty;
        if (hex.Success)
        {
            try
            {
                var raw = Convert.FromHexString(hex.Groups[1].Value);
                if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                    return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
            }
            catch { }
        }
        // Returns the text between the first '(' and the next ')', without unescaping.
        int open = tail.IndexOf('('), close = open >= 0 ? tail.IndexOf(')', open) : -1;
        return open >= 0 && close > open ? tail[(open + 1)..close] : null;
    }

    /// <summary>
    /// The PDF name following the key (e.g. <c>/SubFilter /adbe.pkcs7.detached</c>),
    /// without its slash, up to its delimiter.
    /// </summary>
    private static string? CaptureName(string text, string key)
    {
        // The name ends at whitespace, '/' or '>', so "/SubFilter/adbe.pkcs7.detached>>" gives
        // "adbe.pkcs7.detached".
        int start = text.IndexOf(key, StringComparison.Ordinal);
        if (start < 0) return null;
        string tail = text[(start + key.Length)..].TrimStart();
        if (!tail.StartsWith('/')) return null;

        int end = 1;
        while (end < tail.Length && !char.IsWhiteSpace(tail[end]) && tail[end] is not ('/' or '>' or '\n')) end++;
        return tail[1..end];
    }
}
