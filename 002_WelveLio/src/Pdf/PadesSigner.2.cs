using System.Security.Cryptography;
using System.Text;
using WelveLio.Crypto;

namespace WelveLio.Pdf;

/// <summary>Signs PDFs through an incremental update that leaves the prior sections untouched.</summary>
public static class PadesSigner
{
    private const int ContentsByteCount = 16_384;
    private const int ByteRangeWidth = 10;

    /// <summary>Sign a PDF and return the output path: <c>{stem}{Suffix}.pdf</c> next to the source.</summary>
    public static async Task<string> SignAsync(SignRequest request, ITokenBackend backend)
    {
        var source = await File.ReadAllBytesAsync(request.SourcePath);
        var file = source.ToList();
        // This newline must be added before any offsets are taken from file.Count, since every
        // appended object and xref offset is measured from it.
        if (!(file.Count != 0 && file[^1] == (byte)'\n'))
            file.Add((byte)'\n'); // PDFs conventionally end with EOL; harmless if already present

        var reader = new PdfReader(source);
        var pages = reader.PageRefs();

        var trailer = reader.CurrentTrailer;
        var catalog = reader.Dict(trailer.Root);
        var form = AcroForm(catalog, reader);
        var fieldRefs = form.Fields;

        // Placement: where the visible stamp goes.
        PdfRef pageRef;
        var pageIndex = request.Mode.Kind switch
        {
            SignModeKind.Invisible => 0,
            SignModeKind.Visible => request.Mode.Page,
            _ => Math.Max(0, pages.Count - 1), // otherwise the stamp goes on the last page
        };
        StampRect? rect = request.Mode.Kind switch
        {
            SignModeKind.Invisible => null,
            SignModeKind.Visible => request.Mode.Rect,
            _ => DefaultRect(source, pageIndex, fieldRefs.Count),
        };
        if (pageIndex >= pages.Count) throw new PdfSignException($"PDF does not have page {pageIndex + 1}.");
        pageRef = pages[pageIndex];
        var pageAnnots = Annots(pageRef, reader);

        int next = reader.NextObjectNumber;
        PdfRef NextRef() => new(next++, 0);

        // Objects created by this append. Existing PDF content never moves.
        var signatureOb = NextRef();
        var widgetOb = NextRef();
        // Reusing the existing indirect AcroForm number makes the appended copy replace it through
        // the new xref. An inline or absent AcroForm gets a new object, and the catalog is then
        // rewritten to point at it.
        var acroFormOb = form.Ref ?? NextRef(); // the document already has an AcroForm: update it in place
        // NextRef hands out numbers in sequence, so the appearance object and any extras must be
        // taken in this order for the check in the extras loop to hold.
        PdfRef? newApOb = rect is null ? null : NextRef();
        var fieldName = UniqueFieldName(FieldNames(fieldRefs, reader));

        // Fixed-length placeholders. Nothing below may change their length.
        var contentsHex = new string('0', ContentsByteCount * 2);
        var byteRangePlaceholder = ByteRangeLiteral(0, 0, 0, 0);

        var issuer = await backend.CertificateAsync(request.Identity);
        var isCert = issuer is not null;
        var subFilter = isCert ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";
        var signerName = isCert
            ? CeiHolder.DisplayName(CeiHolder.CommonName(issuer!) ?? request.Identity.CommonName)
            : request.Identity.CommonName;

        var sig = new StringBuilder();
        sig.Append("<<\n/Type /Sig\n/Filter /Adobe.PPKLite\n");
        sig.Append($"/SubFilter /{subFilter}\n");
        sig.Append($"/ByteRange {byteRangePlaceholder}\n");
        sig.Append($"/Contents <{contentsHex}>\n");
        sig.Append($"/M (D:{PdfDate()})\n");
        sig.Append($"/Name {PdfName.TextString(signerName)}\n");
        var reason = !string.IsNullOrWhiteSpace(request.Meta.Reason) ? request.Meta.Reason! : "Signed with WelveLio";
        sig.Append($"/Reason {PdfName.TextString(reason)}\n");
        if (!string.IsNullOrWhiteSpace(request.Meta.Location))
            sig.Append($"/Location {PdfName.TextString(request.Meta.Location!)}\n");
        sig.Append(">>");

        var r = rect ?? new StampRect(0, 0, 0, 0);
        var widgetEntries = new List<(string, PdfObject, byte[])>
        {
            ("Type", new PdfName("Annot"), []),
            ("Subtype", new PdfName("Widget"), []),
            ("FT", new PdfName("Sig"), []),
            ("T", new PdfString(fieldName), []),
            ("V", new PdfRefObj(signatureOb), []),
            ("F", new PdfInt(4), []), // 4 = print
            ("P", new PdfRefObj(pageRef), []),
            ("Rect", new PdfArray([
                new PdfReal(PdfNumber(r.MinX)), new PdfReal(PdfNumber(r.MinY)),
                new PdfReal(PdfNumber(r.MaxX)), new PdfReal(PdfNumber(r.MaxY)),
            ]), []),
        };
        var widget = new PdfDict(widgetEntries);
        if (newApOb is { } appearanceOb)
            widget = widget.Setting("AP", new PdfDict([("N", new PdfRefObj(appearanceOb), [])]));

        var updatedForm = form.Dict
            .Setting("Fields", new PdfArray([.. fieldRefs.Select(r => (PdfObject)new PdfRefObj(r)), new PdfRefObj(widgetOb)]))
            .Setting("SigFlags", new PdfInt(3)); // 1 exists | 2 may append

        var updatedPage = reader.Dict(pageRef);
        updatedPage = updatedPage.Setting("Annots", new PdfArray([.. pageAnnots.Select(r => (PdfObject)new PdfRefObj(r)), new PdfRefObj(widgetOb)]));

        var updated = new List<(PdfRef, string)>
        {
            (signatureOb, sig.ToString()),
            (widgetOb, widget.Pdf),
            (acroFormOb, updatedForm.Pdf),
            (pageRef, updatedPage.Pdf),
        };
        // The catalog is rewritten only when it does not already reference acroFormOb. This covers
        // an inline AcroForm and a document that has none.
        if (catalog.Ref("AcroForm") is var rootAcroFormRef && (rootAcroFormRef is null || rootAcroFormRef.Value != acroFormOb))
            updated.Add((trailer.Root, catalog.Setting("AcroForm", new PdfRefObj(acroFormOb)).Pdf));

        // Stamp appearance. Without it, viewers draw their own placeholder and the spot looks empty.
        if (newApOb is { } apOb && rect is { } rect2)
        {
            // Emit is given `next` so it can number its extra objects. The loop below then claims
            // those numbers through NextRef and fails on any mismatch.
            var (apMain, apExtras) = StampAppearance.Emit(request.Theme, rect2, signerName, DateTime.Now, request.Meta, apOb.Number, next);
            updated.Add((apOb, apMain));
            foreach (var (num, content) in apExtras)
            {
                var ob = NextRef();
                if (ob.Number != num) throw new PdfSignException($"appearance extra {num} was allocated as {ob.Number}");
                updated.Add((ob, content));
            }
        }

        // The replacement section holds only changed and appended objects. Untouched objects
        // remain valid in the historical section referenced by /Prev.
        var offsets = new List<(int Number, int Offset)>();
        foreach (var (ob, body) in updated)
        {
            offsets.Add((ob.Number, file.Count));
            Append(file, $"{ob.Number} {ob.Generation} obj\n");
            Append(file, body);
            Append(file, "\nendobj\n");
        }

        var xRefOffset = file.Count;
        if (reader.UsesXRefStream)
        {
            // The xref stream takes the next free number and lists its own offset, so /Size must
            // count it as well.
            var xRefStreamNumber = next;
            next += 1;
            var allEntries = new List<(int, int)>(offsets) { (xRefStreamNumber, xRefOffset) };
            // The new section is chained to the previous one through /Prev = trailer.StartXRef,
            // which keeps every untouched object reachable.
            AppendXRefStream(
                file,
                xRefStreamNumber,
                allEntries,
                Math.Max(trailer.Size, next),
                trailer.Root,
                trailer.Info,
                trailer.StartXRef,
                trailer.IdRaw);
        }
        else
        {
            Append(file, ClassicXRef(offsets));
            Append(file, "trailer\n");
            Append(file, TrailerDict(Math.Max(trailer.Size, next), trailer.Root, trailer.Info, trailer.StartXRef, trailer.IdRaw));
            Append(file, "\n");
        }
        Append(file, $"startxref\n{xRefOffset}\n%%EOF\n");

        var bytes = file.ToArray();

        // Locate the /Contents hole, now that line breaks are final.
        var marker = Encoding.ASCII.GetBytes("/Contents <");
        // The last match is the one in the appended signature, because earlier signatures in the
        // source may hold the same marker.
        var markerAt = LastIndexOf(bytes, marker);
        if (markerAt < 0) throw new PdfSignException("Could not locate /Contents after writing the signature.");
        // The hex starts at the '<', so the signed ranges exclude the angle brackets along with
        // the digits, as PDF signatures require. With the marker at 1000, hexStart is 1010 and the
        // gap runs from 1010 up to one past the closing '>'.
        var hexStart = markerAt + "/Contents ".Length;
        var hexEnd = Array.IndexOf(bytes, (byte)'>', hexStart);
        if (hexEnd < 0) throw new PdfSignException("Signature /Contents is not terminated.");
        var skipStart = hexStart;         // includes '<'
        var skipEnd = hexEnd + 1;         // one past '>'
        var first = skipStart;
        var second = skipEnd;
        var tail = bytes.Length - second;

        // Now write the real ByteRange. Same width as the placeholder, by construction.
        var byteRangeLiteral = ByteRangeLiteral(0, first, second, tail);
        var brBytes = Encoding.ASCII.GetBytes(byteRangeLiteral);
        var brMarker = Encoding.ASCII.GetBytes("/ByteRange [");
        var brAt = LastIndexOf(bytes, brMarker);
        if (brAt < 0) throw new PdfSignException("Could not locate /ByteRange.");
        var brNumbersAt = brAt + "/ByteRange ".Length;
        if (brNumbersAt + brBytes.Length > bytes.Length) throw new PdfSignException("ByteRange placeholder is the wrong width.");
        Array.Copy(brBytes, 0, bytes, brNumbersAt, brBytes.Length);

        // The range is hashed only after the real ByteRange has been copied in, because the
        // ByteRange text lies inside the signed bytes.
        var digest = backend.DigestKind(request.Identity);
        var digestBytes = HashByteRange(bytes, first, second, digest);

        var prepared = CmsBuilder.Prepare(digestBytes, DateTime.UtcNow, issuer);
        var auth = await backend.SignAuthenticatedAttributesAsync(prepared.SignedAttrsSet, request.Identity, request.Pin);
        var intermediates = (auth.ChainDer ?? Array.Empty<byte[]>()).Concat(TrustStore.Intermediates(auth.CertificateDer));
        var cms = CmsBuilder.Detached(prepared, auth.CertificateDer, auth.CmsOrRaw, auth.Algorithm, digest, intermediates);

        var hex = Convert.ToHexString(cms).ToLowerInvariant();
        // A CMS longer than the reserved hole cannot be written without moving bytes already
        // covered by the digest, so signing fails instead.
        if (hex.Length > contentsHex.Length)
            throw PdfSignException.ContentsTooSmall(cms.Length, ContentsByteCount);
        // Zero padding fills the rest of the hole, so the signed file length matches the length
        // that was hashed.
        var padded = hex.PadRight(contentsHex.Length, '0');
        var paddedBytes = Encoding.ASCII.GetBytes(padded);
        // The write starts one byte past hexStart, skipping the '<'.
        Array.Copy(paddedBytes, 0, bytes, hexStart + 1, paddedBytes.Length);

        var output = request.DestinationPath ?? OutputPath(request.SourcePath, request.Suffix);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await File.WriteAllBytesAsync(output, bytes);
        return output;
    }

    // MARK: - AcroForm / field discovery

    private sealed record AcroFormInfo(PdfRef? Ref, PdfDict Dict, List<PdfRef> Fields);

    private static AcroFormInfo AcroForm(PdfDict catalog, PdfReader reader)
    {
        var value = catalog.Value("AcroForm");
        if (value is null)
            return new AcroFormInfo(null, new PdfDict([]), []);
        if (value.RefValue is { } r)
        {
            var dict = reader.Dict(r);
            return new AcroFormInfo(r, dict, FieldRefs(dict, reader));
        }
        if (value.DictValue is { } d)
            return new AcroFormInfo(null, d, FieldRefs(d, reader));
        return new AcroFormInfo(null, new PdfDict([]), []);
    }

    private static List<PdfRef> FieldRefs(PdfDict dict, PdfReader reader)
    {
        var inline = dict.Array("Fields");
        if (inline is not null) return inline.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        var r = dict.Ref("Fields");
        if (r is not null && reader.Object(r.Value) is PdfArray a)
            return a.Items.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        return [];
    }

    private static HashSet<string> FieldNames(List<PdfRef> refs, PdfReader reader)
    {
        var names = new HashSet<string>();
        var seen = new HashSet<PdfRef>();
        var walk = new Stack<PdfRef>(refs);
        while (walk.Count > 0)
        {
            var r = walk.Pop();
            // The seen set stops cycles in a Kids tree. Objects that cannot be read are skipped so
            // that a damaged field does not stop naming.
            if (!seen.Add(r)) continue;
            PdfDict d;
            try { d = reader.Dict(r); } catch { continue; }
            if (d.String("T") is { } t) names.Add(t);
            foreach (var kid in d.Refs("Kids")) walk.Push(kid);
        }
        return names;
    }

    private static string UniqueFieldName(HashSet<string> taken)
    {
        // The search starts past the count of taken names, so it usually ends on its first try.
        // Here taken.Count is the number of distinct /T values found.
        var n = taken.Count + 1;
        while (taken.Contains($"Signature{n}")) n++;
        return $"Signature{n}";
    }

    private static List<PdfRef> Annots(PdfRef page, PdfReader reader)
    {
        var dict = reader.Dict(page);
        var inline = dict.Array("Annots");
        if (inline is not null) return inline.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        var r = dict.Ref("Annots");
        if (r is not null && reader.Object(r.Value) is PdfArray a)
            return a.Items.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        return [];
    }

    // MARK: - Serialization

    private static string PdfNumber(double value) => value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Contiguous runs in the classical xref table format.</summary>
    private static List<(int Number, int Offset)> GroupedXRef(List<(int Number, int Offset)> entries) =>
        entries.GroupBy(e => e.Number).Select(g => g.Last()).OrderBy(e => e.Number).ToList();

    private static string ClassicXRef(List<(int Number, int Offset)> entries)
    {
        var sorted = GroupedXRef(entries);
        var sb = new StringBuilder("xref\n");
        var i = 0;
        while (i < sorted.Count)
        {
            var start = i;
            while (i + 1 < sorted.Count && sorted[i + 1].Number == sorted[i].Number + 1) i++;
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{sorted[start].Number} {i - start + 1}\n");
            for (var j = start; j <= i; j++)
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{sorted[j].Offset:0000000000} 00000 n \n");
            i += 1;
        }
        return sb.ToString();
    }

    private static string XRefIndexLiteral(List<(int Number, int Offset)> grouped)
    {
        var parts = new List<string>();
        var i = 0;
        while (i < grouped.Count)
        {
            var start = i;
            while (i + 1 < grouped.Count && grouped[i + 1].Number == grouped[i].Number + 1) i++;
            parts.Add($"{grouped[start].Number} {i - start + 1}");
            i += 1;
        }
        return string.Join(" ", parts);
    }

    private static void AppendXRefStream(
        List<byte> file, int number, List<(int Number, int Offset)> entries, int size,
        PdfRef root, PdfRef? info, int prev, string? idRaw)
    {
        var grouped = GroupedXRef(entries);
        // W = [1 4 1]: type 1 entry, 4-byte offset, generation 0.
        var rows = new byte[grouped.Count * 6];
        for (var k = 0; k < grouped.Count; k++)
        {
            var off = grouped[k].Offset;
            var j = k * 6;
            rows[j + 0] = 1;
            // Offsets are written big-endian in 4 bytes to match W [1 4 1], which limits them to
            // files under 4 GiB.
            rows[j + 1] = (byte)((off >> 24) & 0xFF);
            rows[j + 2] = (byte)((off >> 16) & 0xFF);
            rows[j + 3] = (byte)((off >> 8) & 0xFF);
            rows[j + 4] = (byte)(off & 0xFF);
            rows[j + 5] = 0;
        }

        var index = XRefIndexLiteral(grouped);
        var d = $"<< /Type /XRef /Size {size} /W [1 4 1] /Index [{index}]";
        d += $" /Root {root.Pdf} /Prev {prev}";
        if (info is { } i) d += " /Info " + i.Pdf;
        var suffix = FileIdHex();
        if (idRaw is { } raw)
        {
            // The first ID is kept from the source trailer where one can be read, and only the
            // second ID is new. When none is found, the new value fills both slots.
            var first = FirstHexId(raw);
            if (first is not null)
                d += $" /ID [ {first} {suffix} ]";
            else
                d += $" /ID [ {suffix} {suffix} ]";
        }
        else
            d += $" /ID [ {suffix} {suffix} ]";
        d += $" /Length {rows.Length} >>";
        Append(file, $"{number} 0 obj\n{d}\nstream\n");
        file.AddRange(rows);
        Append(file, "\nendstream\nendobj\n");
    }

    private static string TrailerDict(int size, PdfRef root, PdfRef? info, int prev, string? idRaw)
    {
        var entries = $"<< /Size {size} /Root {root.Pdf} /Prev {prev}";
        if (info is { } i) entries += " /Info " + i.Pdf;
        var suffix = FileIdHex();
        if (idRaw is { } raw)
        {
            var first = FirstHexId(raw);
            if (first is not null)
                entries += $" /ID [ {first} {suffix} ]";
            else
                entries += $" /ID [ {suffix} {suffix} ]";
        }
        else
            entries += $" /ID [ {suffix} {suffix} ]";
        return entries + " >>";
    }

    /// <summary>
    /// Extract the first hex token of a raw /ID string (dict or array):
    /// <c>\[&lt;h1&gt; &lt;h2&gt;]</c>, <c>&lt;h1&gt; &lt;h2&gt;</c> or <c>/ID &lt;hex&gt;</c>.
    /// </summary>
    private static string? FirstHexId(string raw)
    {
        var open = raw.IndexOf('<');
        var close = open >= 0 ? raw.IndexOf('>', open) : -1;
        // This returns the text from the first '<' to the next '>', with the brackets included, or
        // null when that pair is absent.
        return open >= 0 && close > open ? raw[open..(close + 1)] : null;
    }

    /// <summary>ID is random, not derived from contents.</summary>
    private static string FileIdHex()
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()))[..16];
        return "<" + Convert.ToHexString(bytes).ToLowerInvariant() + ">";
    }

    private static string ByteRangeLiteral(int a, int b, int c, int d)
    {
        string Pad(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(ByteRangeWidth, '0');
        return $"[{Pad(a)} {Pad(b)} {Pad(c)} {Pad(d)}]";
    }

    /// <summary>Bytes of <paramref name="kind"/> over both ranges of the signed file.</summary>
    private static byte[] HashByteRange(byte[] file, int firstEnd, int secondStart, SigningDigest kind)
    {
        var first = file.AsSpan(0, firstEnd);
        // When the hole reaches the end of the file, the second range is empty and nothing more is
        // hashed.
        var second = secondStart < file.Length ? file.AsSpan(secondStart) : default;
        if (kind == SigningDigest.Sha384)
        {
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA384);
            h.AppendData(first);
            if (second.Length > 0) h.AppendData(second);
            return h.GetHashAndReset();
        }
        using var h2 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h2.AppendData(first);
        if (second.Length > 0) h2.AppendData(second);
        return h2.GetHashAndReset();
    }

    private static int LastIndexOf(byte[] haystack, byte[] needle) => PdfReader.LastIndexOf(haystack, needle);

    private static StampRect DefaultRect(byte[] data, int pageIndex, int slot)
    {
        var (x, y, w, _) = PdfReader.PageBox(data, pageIndex) ?? (0, 0, 612, 792);
        // The default stamp is 320 by 92, placed 28 units from the right and bottom edges. Each
        // existing field moves it up by 100 so that stamps don't overlap. On the fallback box,
        // slot 0 gives x 264 and y 28.
        return new StampRect(x + w - 320 - 28, y + 28 + slot * 100, 320, 92);
    }

    /// <summary>
    /// Result sits beside the source when that folder is writable; otherwise it goes to
    /// Documents/WelveLio. An existing file of the same name is kept.
    /// </summary>
    private static string OutputPath(string source, string suffix)
    {
        var dir = Path.GetDirectoryName(source) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var stem = Path.GetFileNameWithoutExtension(source);
        var candidate = Path.Combine(dir, stem + suffix + ".pdf");

        try
        {
            // Any failure of the probe or of the existence check falls through to the Documents
            // folder.
            if (Directory.Exists(dir) && HasWriteAccess(dir))
                return File.Exists(candidate) ? SaveLocation.KeepingBoth(candidate) : candidate;
        }
        catch
        {
        }

        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WelveLio");
        Directory.CreateDirectory(home);
        var fallback = Path.Combine(home, stem + suffix + ".pdf");
        return File.Exists(fallback) ? SaveLocation.KeepingBoth(fallback) : fallback;
    }

    private static bool HasWriteAccess(string folder)
    {
        try
        {
            // A unique hidden probe name avoids clashing with real files. The probe is removed
            // right after it is written.
            var probe = Path.Combine(folder, $".welvelio-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The time is in UTC, so the offset is always written as +00'00'.
    /// </summary>
    private static string PdfDate() => DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "+00'00'";

    private static void Append(List<byte> file, string text) => file.AddRange(Encoding.UTF8.GetBytes(text));
}
