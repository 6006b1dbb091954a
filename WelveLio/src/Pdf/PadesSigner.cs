/*
 * Signs a PDF by appending an incremental update, and can also add empty signature fields to be
 * signed later. SignAsync writes a signature dictionary with zero-filled /ByteRange and /Contents
 * placeholders, plus the field, AcroForm, page and catalog objects that point to it. It then finds
 * the placeholders in the finished bytes, writes the real byte range in place and hashes every
 * byte outside /Contents. The backend signs the CMS signed attributes built from that hash, and
 * the resulting hex is written into the reserved gap. Because of this order, nothing may change
 * the file's length after the byte range is fixed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WelveLio.Crypto;

namespace WelveLio.Pdf;

public static class PadesSigner
{
    /// <summary>
    /// Bytes reserved for the CMS blob; the /Contents placeholder is twice this many hex digits, so
    /// 16384 bytes give 32768 zeros.
    /// </summary>
    private const int ContentsByteCount = 16 * 1024;
    /// <summary>
    /// Larger reserve when a timestamp may be added, since the token is embedded as an unsigned
    /// attribute inside the CMS.
    /// </summary>
    private const int TimestampedContentsByteCount = 24 * 1024;
    /// <summary>
    /// Each /ByteRange number is zero-padded to this width, so the placeholder and the final
    /// literal have the same length and patching them in place moves no offsets.
    /// </summary>
    private const int ByteRangeWidth = 10;

    /// <summary>
    /// Returns the path of the written copy; the source file itself is only read.
    /// </summary>
    public static async Task<string> SignAsync(SignRequest request, ITokenBackend backend)
    {
        var original = await File.ReadAllBytesAsync(request.SourcePath);
        var file = original.ToList();
        // The appended objects must start on a new line, so a trailing newline is added when the
        // file lacks one.
        if (file.Count == 0 || file[^1] != 10) file.Add(10);
        var reader = new PdfReader(original);
        var pageRefs = reader.PageRefs();
        var catalog = reader.Dict(reader.CurrentTrailer.Root);
        var acroForm = AcroForm(catalog, reader);
        var existingRefs = acroForm.Fields;
        StampRect? stampRect = null;
        (PdfRef Ref, PdfDict Dict)? reused = null;
        var pageIndex = 0;
        switch (request.Mode)
        {
            // An invisible signature gets no stamp rectangle, so no appearance object is allocated
            // for it.
            case var m when m.Kind == SignModeKind.Invisible:
                pageIndex = 0;
                stampRect = null;
                break;
            case var m when m.Kind == SignModeKind.Automatic:
                // Automatic stamps go on the last page; an empty page list gives index 0, which
                // then fails the page check below.
                pageIndex = Math.Max(0, pageRefs.Count - 1);
                // The count of signatures already in the document (signature fields holding a /V)
                // picks a stacking slot so that automatic stamps do not overlap.
                stampRect = DefaultRect(original, pageIndex, existingRefs.Count(r => IsSigned(r, reader)));
                break;
            case var m when m.Kind == SignModeKind.Field:
            {
                // A null field name is searched as the empty string.
                var name = request.Mode.FieldName ?? "";
                var found = FindField(name, existingRefs, reader);
                if (found is not { } f) throw new PdfSignException($"The signature field {name} is not in this PDF.");
                if (f.Dict.Value("V") is not null) throw new PdfSignException($"The signature field {name} is already signed.");
                reused = f;
                // Non-numeric Rect entries become NaN, which fails every comparison below and
                // leaves the signature invisible.
                var bounds = f.Dict.Array("Rect")?.Select(i => double.TryParse(i.Pdf, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToList() ?? [];
                // Only a Rect with positive width and height becomes a stamp; for example [100 200
                // 300 250] gives origin (100, 200) with size 200 by 50.
                if (bounds.Count == 4 && bounds[2] > bounds[0] && bounds[3] > bounds[1]) stampRect = new StampRect(bounds[0], bounds[1], bounds[2] - bounds[0], bounds[3] - bounds[1]);
                // The page comes from the field's /P when that page is in the page list; otherwise
                // it stays page 0.
                if (f.Dict.Ref("P") is { } p && pageRefs.IndexOf(p) is var pi && pi >= 0) pageIndex = pi;
                break;
            }
            default:
                pageIndex = request.Mode.Page;
                stampRect = request.Mode.Rect;
                break;
        }
        var contentsBytes = request.Timestamp == TimestampPolicy.Off ? ContentsByteCount : TimestampedContentsByteCount;
        // Only the upper bound is checked here; the index is zero-based, so the message adds one.
        if (pageIndex >= pageRefs.Count) throw new PdfSignException($"PDF does not have page {pageIndex + 1}.");
        var pageRef = pageRefs[pageIndex];
        var pageAnnots = Annots(pageRef, reader);
        var nextNumber = reader.NextObjectNumber;
        // Hands out consecutive object numbers from the reader's next free number. The order of
        // the calls below fixes the numbering: with next number 20, no reused field, no existing
        // AcroForm reference and a stamp, the signature gets 20, the field 21, the AcroForm 22 and
        // the appearance 23.
        PdfRef Alloc() { var n = nextNumber; nextNumber++; return new PdfRef(n, 0); }
        var widgetRef = Alloc();
        var fieldRef = reused?.Ref ?? Alloc();
        var acroFormRef = acroForm.Ref ?? Alloc();
        // An appearance stream is allocated only when there is a rectangle to draw in.
        var appearanceRef = stampRect is not null ? Alloc() : (PdfRef?)null;
        var fieldName = UniqueFieldName(FieldNames(existingRefs, reader));
        // Zero-filled placeholders that are replaced in place after the file has been assembled.
        var contentsLiteral = new string('0', contentsBytes * 2);
        var byteRangeLiteral = ByteRangeLiteral(0, 0, 0, 0);

        var certDer = await backend.CertificateAsync(request.Identity);
        // With a certificate, the holder name comes from its common name, falling back to the
        // identity's name; without one, the identity's name is used directly.
        var holderName = certDer is not null ? CeiHolder.DisplayName(CeiHolder.CommonName(certDer) ?? request.Identity.CommonName) : request.Identity.CommonName;
        // The CAdES subfilter is chosen only when a certificate is available before signing.
        var subFilter = certDer is not null ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";

        // The signature dictionary is stored under widgetRef, and the field's /V points to it.
        var sig = new StringBuilder("<<\n");
        sig.Append("/Type /Sig\n/Filter /Adobe.PPKLite\n");
        sig.Append(CultureInfo.InvariantCulture, $"/SubFilter /{subFilter}\n");
        sig.Append(CultureInfo.InvariantCulture, $"/ByteRange {byteRangeLiteral}\n");
        sig.Append(CultureInfo.InvariantCulture, $"/Contents <{contentsLiteral}>\n");
        sig.Append(CultureInfo.InvariantCulture, $"/M (D:{PdfDate()})\n");
        sig.Append(CultureInfo.InvariantCulture, $"/Name {PdfName.TextString(holderName)}\n");
        sig.Append(CultureInfo.InvariantCulture, $"/Reason {PdfName.TextString(string.IsNullOrWhiteSpace(request.Meta.Reason) ? "Signed with WelveLio" : request.Meta.Reason)}\n");
        if (!string.IsNullOrWhiteSpace(request.Meta.Location)) sig.Append(CultureInfo.InvariantCulture, $"/Location {PdfName.TextString(request.Meta.Location)}\n");
        sig.Append(">>");

        // A zero rectangle stands in for invisible signatures, so the widget still carries a
        // /Rect.
        var rect = stampRect ?? new StampRect(0, 0, 0, 0);
        // A reused field keeps its own dictionary and only gains /V; a new field is a merged field
        // and widget whose /F 4 sets the Print annotation flag.
        var widget = reused is { } r
            ? r.Dict.Setting("V", new PdfRefObj(widgetRef))
            : new PdfDict([
                ("Type", new PdfName("Annot"), []), ("Subtype", new PdfName("Widget"), []), ("FT", new PdfName("Sig"), []),
                ("T", new PdfString(fieldName), []), ("V", new PdfRefObj(widgetRef), []), ("F", new PdfInt(4), []), ("P", new PdfRefObj(pageRef), []),
                ("Rect", new PdfArray([new PdfReal(PdfNumber(rect.MinX)), new PdfReal(PdfNumber(rect.MinY)), new PdfReal(PdfNumber(rect.MaxX)), new PdfReal(PdfNumber(rect.MaxY))]), []),
            ]);
        if (appearanceRef is { } formRef) widget = widget.Setting("AP", new PdfDict([("N", new PdfRefObj(formRef), [])]));

        // The new field reference is appended to the root field list, and SigFlags 3 marks the
        // document as holding signatures that should be kept by appending.
        var field = acroForm.Dict.Setting("Fields", new PdfArray([.. existingRefs.Concat([fieldRef]).Select(r => (PdfObject)new PdfRefObj(r))])).Setting("SigFlags", new PdfInt(3));
        // A reused field is already in the field tree, so only SigFlags is set.
        if (reused.HasValue) field = acroForm.Dict.Setting("SigFlags", new PdfInt(3));
        // The page's /Annots gains the field reference; this page object is written only for a new
        // field.
        var page = reader.Dict(pageRef).Setting("Annots", new PdfArray([.. pageAnnots.Concat([fieldRef]).Select(r => (PdfObject)new PdfRefObj(r))]));

        var objects = new List<(PdfRef Ref, string Pdf)>
        {
            (widgetRef, sig.ToString()),
            (fieldRef, widget.Pdf),
        };
        // A reused field needs no AcroForm rewrite when SigFlags is already 3.
        var updateAcroForm = !reused.HasValue || acroForm.Dict.Int("SigFlags") != 3;
        if (updateAcroForm) objects.Add((acroFormRef, field.Pdf));
        if (!reused.HasValue) objects.Add((pageRef, page.Pdf));
        // The catalog is rewritten only when its /AcroForm is missing, inline, or a different
        // reference from the one written here.
        if (updateAcroForm && (catalog.Ref("AcroForm") is not { } existingAcroForm || existingAcroForm != acroFormRef))
        {
            objects.Add((reader.CurrentTrailer.Root, catalog.Setting("AcroForm", new PdfRefObj(acroFormRef)).Pdf));
        }
        if (appearanceRef is { } ap && stampRect is { } appearanceRect)
        {
            // Emit gets the next free number and numbers its extra objects from it; the loop
            // checks that Alloc hands out exactly those numbers, so the references inside the
            // appearance point at the objects written.
            var (appearance, extras) = StampAppearance.Emit(request.Theme, appearanceRect, holderName, DateTime.Now, request.Meta, ap.Number, nextNumber);
            objects.Add((ap, appearance));
            foreach (var (number, content) in extras)
            {
                var nextRef = Alloc();
                if (nextRef.Number != number) throw new PdfSignException($"appearance extra {number} was allocated as {nextRef.Number}");
                objects.Add((nextRef, content));
            }
        }

        // After this step the byte layout is final; every later write replaces bytes of equal
        // length.
        nextNumber = AppendUpdate(file, reader, objects, nextNumber);
        var final = file.ToArray();

        var marker = Encoding.ASCII.GetBytes("/Contents <");
        // The last match is used because the new signature dictionary is in the appended update,
        // after any signatures already in the file.
        var markerAt = LastIndexOf(final, marker);
        if (markerAt < 0) throw new PdfSignException("Could not locate /Contents after writing the signature.");
        // valueStart is the offset of '<', so the first range ends just before the hex string's
        // opening bracket.
        var valueStart = markerAt + "/Contents ".Length;
        // Byte 62 is '>', which closes the hex string.
        var valueEnd = Array.IndexOf(final, (byte)62, valueStart);
        if (valueEnd < 0) throw new PdfSignException("Signature /Contents is not terminated.");
        // The second range starts after '>'. For example, '/Contents <' found at 1000 gives
        // valueStart 1010; with 32768 hex digits the '>' is at 43779 and the second range starts
        // at 43780.
        var contentsEnd = valueEnd + 1;
        var firstEnd = valueStart;
        var secondStart = contentsEnd;
        var secondLength = final.Length - secondStart;

        var rangeMarker = Encoding.ASCII.GetBytes("/ByteRange [");
        var rangeAt = LastIndexOf(final, rangeMarker);
        if (rangeAt < 0) throw new PdfSignException("Could not locate /ByteRange.");
        // The range is [0, valueStart, contentsEnd, rest of file], so the hash covers everything
        // except the bracketed hex string.
        var rangeLiteral = Encoding.ASCII.GetBytes(ByteRangeLiteral(0, firstEnd, secondStart, secondLength));
        var literalAt = rangeAt + "/ByteRange ".Length;
        // Guards the copy below from running past the end of the array.
        if (literalAt + rangeLiteral.Length > final.Length) throw new PdfSignException("ByteRange placeholder is the wrong width.");
        Array.Copy(rangeLiteral, 0, final, literalAt, rangeLiteral.Length);

        var digest = backend.DigestKind(request.Identity);
        var digestValue = HashByteRange(final, firstEnd, secondStart, digest);
        // The backend signs the signed-attributes set built from this digest, not the PDF bytes
        // themselves.
        var prepared = CmsBuilder.Prepare(digestValue, DateTime.UtcNow, certDer);

        var signature = await backend.SignAuthenticatedAttributesAsync(prepared.SignedAttrsSet, request.Identity, request.Pin);

        var packageChain = signature.ChainDer ?? [];
        // The chain sent with the signature is extended with intermediates found in the trust
        // store for the signer certificate.
        var chain = packageChain.Concat(TrustStore.Intermediates(signature.CertificateDer));
        var extraUnsigned = new List<byte[]>();
        if (request.Timestamp != TimestampPolicy.Off)
        {
            // The timestamp is requested over the signature value, so it can only be fetched after
            // the backend has signed.
            var sigValue = CmsBuilder.SignatureValue(signature.CmsOrRaw, signature.Algorithm);
            // Required mode waits up to 15 seconds for the token, and other non-off modes up to 6.
            var seconds = request.Timestamp == TimestampPolicy.Required ? 15 : 6;
            var token = await Timestamp.TokenAsync(sigValue, TimeSpan.FromSeconds(seconds));
            // A missing token fails the signing only in Required mode; otherwise the CMS is built
            // without it and the outcome is logged.
            if (token is not null) extraUnsigned.Add(Timestamp.UnsignedAttribute(token));
            else if (request.Timestamp == TimestampPolicy.Required) throw new TimestampUnavailableException();
            SignLog.Line(token is null ? "timestamp none" : "timestamp ok");
        }

        var cms = CmsBuilder.Detached(prepared, signature.CertificateDer, signature.CmsOrRaw, signature.Algorithm, digest, chain, extraUnsigned);
        var hex = Convert.ToHexString(cms).ToLowerInvariant();
        // Too large a CMS throws before anything is written; a smaller one is padded with '0' so
        // the length of /Contents, and with it the byte range, stays unchanged.
        if (hex.Length > contentsLiteral.Length) throw PdfSignException.ContentsTooSmall(cms.Length, contentsBytes);
        var hexField = hex.PadRight(contentsLiteral.Length, '0');
        var hexBytes = Encoding.ASCII.GetBytes(hexField);
        // The hex starts one byte after '<', filling exactly the placeholder digits.
        Array.Copy(hexBytes, 0, final, valueStart + 1, hexBytes.Length);

        // An explicit destination wins; otherwise a path is derived next to the source or in the
        // fallback folder.
        var output = request.DestinationPath ?? OutputPath(request.SourcePath, request.Suffix);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await File.WriteAllBytesAsync(output, final);

        return output;
    }

    // Appends an incremental update and returns the next free object number.
    // Classic-xref files take a classic xref section; XRef-stream files get an XRef stream,
    // because a classic section after a stream is not valid PDF.
    private static int AppendUpdate(List<byte> file, PdfReader reader, List<(PdfRef Ref, string Pdf)> objects, int nextNumber)
    {
        // Offsets are byte positions taken just before each object header, as the xref requires.
        var entries = new List<(int Number, int Offset)>();
        foreach (var (reference, body) in objects)
        {
            entries.Add((reference.Number, file.Count));
            Append(file, $"{reference.Number} {reference.Generation} obj\n");
            Append(file, body);
            Append(file, "\nendobj\n");
        }
        var xrefOffset = file.Count;
        if (reader.UsesXRefStream)
        {
            // An XRef stream is itself an object, so it takes the next number and lists its own
            // offset.
            var xrefNumber = nextNumber++;
            entries.Add((xrefNumber, xrefOffset));
            // /Size is at least one past the highest number now in use, and /Prev chains to the
            // previous xref, which is how readers find the earlier revisions.
            AppendXRefStream(file, xrefNumber, entries, Math.Max(reader.CurrentTrailer.Size, nextNumber), reader.CurrentTrailer.Root, reader.CurrentTrailer.Info, reader.CurrentTrailer.StartXRef, reader.CurrentTrailer.IdRaw);
        }
        else
        {
            Append(file, ClassicXRef(entries));
            Append(file, "trailer\n");
            Append(file, TrailerDict(Math.Max(reader.CurrentTrailer.Size, nextNumber), reader.CurrentTrailer.Root, reader.CurrentTrailer.Info, reader.CurrentTrailer.StartXRef, reader.CurrentTrailer.IdRaw));
            Append(file, "\n");
        }
        // startxref points at the new xref section or stream, which makes this update the file's
        // current revision.
        Append(file, $"startxref\n{xrefOffset}\n%%EOF\n");
        return nextNumber;
    }

    // Adds empty signature fields to the PDF as an incremental update, to be signed later.
    public static byte[] PrepareFields(byte[] original, IReadOnlyList<EnvelopeField> fields)
    {
        var reader = new PdfReader(original);
        var pageRefs = reader.PageRefs();
        var trailer = reader.CurrentTrailer;
        var catalog = reader.Dict(trailer.Root);
        // A catalog with /Perms, as in certified documents, is rejected before any change is made.
        if (catalog.Value("Perms") != null)
            throw new PdfSignException(L10n.Get("envelope_error_certified"));
        var acroForm = AcroForm(catalog, reader);
        var existingFields = FieldNames(acroForm.Fields, reader);
        // Every name and page is checked before anything is appended, so a bad entry leaves no
        // partial update.
        foreach (var f in fields)
        {
            if (existingFields.Contains(f.Name))
                throw new PdfSignException($"The signature field {f.Name} already exists.");
            if (f.Page < 0 || f.Page >= pageRefs.Count)
                throw new PdfSignException($"PDF does not have page {f.Page + 1}.");
        }
        var file = original.ToList();
        if (file.Count == 0 || file[^1] != 10) file.Add(10);
        var nextNumber = reader.NextObjectNumber;
        PdfRef Alloc() { var n = nextNumber; nextNumber++; return new PdfRef(n, 0); }
        var objects = new List<(PdfRef Ref, string Pdf)>();
        var widgetRefs = new List<PdfRef>();
        // New widgets are grouped by page so each page object is rewritten once, listing all its
        // new annotations.
        var pageFieldRefs = new SortedDictionary<int, List<PdfRef>>();
        foreach (var f in fields)
        {
            var widgetRef = Alloc();
            // Each field is a merged field and widget with no /V, so it stays empty until
            // SignAsync fills it in Field mode.
            var widget = new PdfDict([
                ("Type", new PdfName("Annot"), []), ("Subtype", new PdfName("Widget"), []), ("FT", new PdfName("Sig"), []),
                ("T", new PdfString(f.Name), []), ("F", new PdfInt(4), []), ("P", new PdfRefObj(pageRefs[f.Page]), []),
                ("Rect", new PdfArray([new PdfReal(PdfNumber(f.Rect.MinX)), new PdfReal(PdfNumber(f.Rect.MinY)), new PdfReal(PdfNumber(f.Rect.MaxX)), new PdfReal(PdfNumber(f.Rect.MaxY))]), []),
            ]);
            objects.Add((widgetRef, widget.Pdf));
            widgetRefs.Add(widgetRef);
            if (!pageFieldRefs.TryGetValue(f.Page, out var onPage))
                pageFieldRefs[f.Page] = onPage = [];
            onPage.Add(widgetRef);
        }
        // A new AcroForm number is allocated only after the widgets, so widgets take the first
        // free numbers.
        var acroFormRef = acroForm.Ref ?? Alloc();
        var field = acroForm.Dict
            .Setting("Fields", new PdfArray([.. acroForm.Fields.Concat(widgetRefs).Select(r => (PdfObject)new PdfRefObj(r))]))
            .Setting("SigFlags", new PdfInt(3));
        objects.Add((acroFormRef, field.Pdf));
        foreach (var (pageIndex, refs) in pageFieldRefs)
        {
            var pageRef = pageRefs[pageIndex];
            var page = reader.Dict(pageRef)
                .Setting("Annots", new PdfArray([.. Annots(pageRef, reader).Concat(refs).Select(r => (PdfObject)new PdfRefObj(r))]));
            objects.Add((pageRef, page.Pdf));
        }
        // As in SignAsync, the catalog is rewritten only when it does not already reference this
        // AcroForm object.
        if (catalog.Ref("AcroForm") is not { } existingAcroForm || existingAcroForm != acroFormRef)
        {
            objects.Add((trailer.Root, catalog.Setting("AcroForm", new PdfRefObj(acroFormRef)).Pdf));
        }
        AppendUpdate(file, reader, objects, nextNumber);
        return [.. file];
    }

    // Finds a signature field anywhere in the AcroForm field tree by /T + /FT=Sig.
    private static (PdfRef Ref, PdfDict Dict)? FindField(string name, List<PdfRef> refs, PdfReader reader)
    {
        var stack = new Stack<PdfRef>(refs);
        var seen = new HashSet<PdfRef>();
        while (stack.Count > 0)
        {
            var r = stack.Pop();
            if (!seen.Add(r)) continue;
            PdfDict dict;
            try { dict = reader.Dict(r); } catch { continue; }
            if (dict.String("T") == name && dict.Name("FT") == "Sig")
                return (r, dict);
            foreach (var kid in dict.Refs("Kids"))
                stack.Push(kid);
        }
        return null;
    }

    /// <summary>
    /// Ref is null when the AcroForm is absent or stored inline in the catalog, and callers then
    /// allocate a new object for it.
    /// </summary>
    private sealed record AcroFormInfo(PdfRef? Ref, PdfDict Dict, List<PdfRef> Fields);

    private static AcroFormInfo AcroForm(PdfDict catalog, PdfReader reader)
    {
        var value = catalog.Value("AcroForm");
        if (value is null) return new AcroFormInfo(null, new PdfDict([]), []);
        if (value.RefValue is { } reference)
        {
            var dict = reader.Dict(reference);
            return new AcroFormInfo(reference, dict, FieldRefs(dict, reader));
        }
        if (value.DictValue is { } inlined) return new AcroFormInfo(null, inlined, FieldRefs(inlined, reader));
        return new AcroFormInfo(null, new PdfDict([]), []);
    }

    private static List<PdfRef> FieldRefs(PdfDict dict, PdfReader reader)
    {
        // /Fields may be an inline array or a reference to one; entries that are not references
        // are dropped.
        if (dict.Array("Fields") is { } array) return [.. array.Select(i => i.RefValue).OfType<PdfRef>()];
        if (dict.Ref("Fields") is { } reference && reader.Object(reference) is PdfArray arrayObject)
            return [.. arrayObject.Items.Select(i => i.RefValue).OfType<PdfRef>()];
        return [];
    }

    /// <summary>
    /// A field counts as signed only when it is a signature field with a /V.
    /// </summary>
    private static bool IsSigned(PdfRef field, PdfReader reader)
    {
        // Unreadable objects are skipped, as in FindField.
        try { var dict = reader.Dict(field); return dict.Name("FT") == "Sig" && dict.Value("V") is not null; }
        catch { return false; }
    }

    // Collects field names from the whole field tree, not just the roots.
    private static HashSet<string> FieldNames(List<PdfRef> refs, PdfReader reader)
    {
        var names = new HashSet<string>();
        var stack = new Stack<PdfRef>(refs);
        var seen = new HashSet<PdfRef>();
        while (stack.Count > 0)
        {
            var r = stack.Pop();
            if (!seen.Add(r)) continue;
            PdfDict dict;
            try { dict = reader.Dict(r); } catch { continue; }
            if (dict.String("T") is { } t) names.Add(t);
            foreach (var kid in dict.Refs("Kids"))
                stack.Push(kid);
        }
        return names;
    }

    /// <summary>
    /// Starts counting at the number of names already taken plus one and steps up past collisions;
    /// for example, {"A", "Signature2"} starts at 3 and returns Signature3.
    /// </summary>
    private static string UniqueFieldName(HashSet<string> taken)
    {
        var index = taken.Count + 1;
        while (taken.Contains($"Signature{index}")) index++;
        return $"Signature{index}";
    }

    private static List<PdfRef> Annots(PdfRef page, PdfReader reader)
    {
        var dict = reader.Dict(page);
        // Same inline-or-indirect handling as FieldRefs; a page without /Annots yields an empty
        // list.
        if (dict.Array("Annots") is { } array) return [.. array.Select(i => i.RefValue).OfType<PdfRef>()];
        if (dict.Ref("Annots") is { } reference && reader.Object(reference) is PdfArray arrayObject)
            return [.. arrayObject.Items.Select(i => i.RefValue).OfType<PdfRef>()];
        return [];
    }

    /// <summary>
    /// Three decimals in the invariant culture, so a comma is never used as the decimal separator.
    /// </summary>
    private static string PdfNumber(double value) => value.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// When a number appears more than once the last entry wins, and the result is sorted so
    /// consecutive runs can be grouped.
    /// </summary>
    private static List<(int Number, int Offset)> GroupedXRef(List<(int Number, int Offset)> entries) =>
        [.. entries.GroupBy(e => e.Number).Select(g => g.Last()).OrderBy(e => e.Number)];

    private static string ClassicXRef(List<(int Number, int Offset)> entries)
    {
        var grouped = GroupedXRef(entries);
        var xref = new StringBuilder("xref\n");
        var index = 0;
        while (index < grouped.Count)
        {
            var end = index + 1;
            while (end < grouped.Count && grouped[end].Number == grouped[end - 1].Number + 1) end++;
            xref.Append(CultureInfo.InvariantCulture, $"{grouped[index].Number} {end - index}\n");
            // Each entry is exactly 20 bytes: a ten-digit offset, generation 00000, 'n' and a
            // space before the newline.
            for (var i = index; i < end; i++) xref.Append(CultureInfo.InvariantCulture, $"{grouped[i].Offset:0000000000} 00000 n \n");
            index = end;
        }
        return xref.ToString();
    }

    /// <summary>
    /// Builds /Index as start-and-count pairs over the same runs that ClassicXRef uses.
    /// </summary>
    private static string XRefIndexLiteral(List<(int Number, int Offset)> grouped)
    {
        var parts = new List<string>();
        var index = 0;
        while (index < grouped.Count)
        {
            var end = index + 1;
            while (end < grouped.Count && grouped[end].Number == grouped[end - 1].Number + 1) end++;
            parts.Add($"{grouped[index].Number} {end - index}");
            index = end;
        }
        return string.Join(" ", parts);
    }

    private static void AppendXRefStream(List<byte> file, int number, List<(int Number, int Offset)> entries, int size, PdfRef root, PdfRef? info, int prev, string? idRaw)
    {
        var grouped = GroupedXRef(entries);
        // Six bytes per entry to match /W [1 4 1]: type 1 for an object in use, a 4-byte
        // big-endian offset and generation 0; for example, offset 123456 is written 01 00 01 E2 40
        // 00.
        var binary = new byte[grouped.Count * 6];
        for (var j = 0; j < grouped.Count; j++)
        {
            var value = grouped[j].Offset;
            var i = j * 6;
            binary[i] = 1;
            binary[i + 1] = (byte)((value >> 24) & 0xff);
            binary[i + 2] = (byte)((value >> 16) & 0xff);
            binary[i + 3] = (byte)((value >> 8) & 0xff);
            binary[i + 4] = (byte)(value & 0xff);
            binary[i + 5] = 0;
        }
        var dict = $"<< /Type /XRef /Size {size} /W [1 4 1] /Index [{XRefIndexLiteral(grouped)}]";
        dict += $" /Root {root.Pdf} /Prev {prev}";
        if (info is { } infoRef) dict += " /Info " + infoRef.Pdf;
        var id = FileIdHex();
        // The first ID from the previous trailer is kept and the second is replaced; without an
        // earlier ID, both are the new value.
        if (idRaw is not null && FirstHexId(idRaw) is { } firstId) dict += $" /ID [ {firstId} {id} ]";
        else dict += $" /ID [ {id} {id} ]";
        dict += $" /Length {binary.Length} >>";
        Append(file, $"{number} 0 obj\n{dict}\nstream\n");
        file.AddRange(binary);
        Append(file, "\nendstream\nendobj\n");
    }

    private static string TrailerDict(int size, PdfRef root, PdfRef? info, int prev, string? idRaw)
    {
        var dict = $"<< /Size {size} /Root {root.Pdf} /Prev {prev}";
        if (info is { } v) dict += " /Info " + v.Pdf;
        var id = FileIdHex();
        if (idRaw is not null && FirstHexId(idRaw) is { } firstId) dict += $" /ID [ {firstId} {id} ]";
        else dict += $" /ID [ {id} {id} ]";
        return dict + " >>";
    }

    /// <summary>
    /// Returns the first &lt;...&gt; hex token from the raw ID text, or null when no complete token
    /// is present.
    /// </summary>
    private static string? FirstHexId(string raw)
    {
        var open = raw.IndexOf('<');
        var close = open >= 0 ? raw.IndexOf('>', open) : -1;
        return open >= 0 && close > open ? raw[open..(close + 1)] : null;
    }

    /// <summary>
    /// Builds a random 16-byte ID as 32 lowercase hex digits inside angle brackets.
    /// </summary>
    private static string FileIdHex() => "<" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()))[..16]).ToLowerInvariant() + ">";

    private static string ByteRangeLiteral(int a, int b, int c, int d)
    {
        // Pads with zeros to the fixed width; a number with more digits than the width is not cut.
        string Pad(int n) => n.ToString(CultureInfo.InvariantCulture).PadLeft(ByteRangeWidth, '0');
        return $"[{Pad(a)} {Pad(b)} {Pad(c)} {Pad(d)}]";
    }

    private static byte[] HashByteRange(byte[] file, int firstEnd, int secondStart, SigningDigest kind)
    {
        var first = file.AsSpan(0, firstEnd);
        // When /Contents ends the file, the second range is empty and only the first is hashed.
        var second = secondStart < file.Length ? file.AsSpan(secondStart) : [];
        // SHA-384 is used only when the backend asks for it; every other kind hashes with SHA-256.
        using var hash = kind == SigningDigest.Sha384 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA384) : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(first);
        if (second.Length > 0) hash.AppendData(second);
        return hash.GetHashAndReset();
    }

    private static int LastIndexOf(byte[] haystack, byte[] needle) => PdfReader.LastIndexOf(haystack, needle);

    private static StampRect DefaultRect(byte[] data, int pageIndex, int slot)
    {
        // Uses the page's box when one can be read, else a 612 by 792 box at the origin.
        var box = PdfReader.PageBox(data, pageIndex) ?? (0, 0, 612, 792);
        // The stamp sits 28 units from the right and bottom edges and each slot moves it up by
        // 100; slot 2 on the default box puts its bottom at 228.
        return new StampRect(box.X + box.Width - StampMetrics.Width - 28, box.Y + 28 + slot * 100, StampMetrics.Width, StampMetrics.Height);
    }

    private static string OutputPath(string source, string suffix)
    {
        var folder = Path.GetDirectoryName(source) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var candidate = SaveLocation.SignedPath(source, suffix, folder);
        try
        {
            // Uses the source folder only if it exists and a test file can be written; an existing
            // file gets a name that keeps both copies.
            if (Directory.Exists(folder) && HasWriteAccess(folder))
                return File.Exists(candidate) ? SaveLocation.KeepingBoth(candidate) : candidate;
        }
        catch { }
        // If the source folder cannot be used, the copy goes to a WelveLio folder under Documents.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WelveLio");
        Directory.CreateDirectory(directory);
        var fallback = SaveLocation.SignedPath(source, suffix, directory);
        if (!File.Exists(fallback)) return fallback;
        return SaveLocation.KeepingBoth(fallback);
    }

    private static bool HasWriteAccess(string folder)
    {
        try
        {
            // Probes write access by creating and deleting an empty, uniquely named hidden file;
            // any exception means no access.
            var test = Path.Combine(folder, $".welvelio-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The signing time is written in UTC with a zero offset in the PDF date format.
    /// </summary>
    private static string PdfDate() => DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "+00'00'";

    /// <summary>
    /// Text is encoded as UTF-8, and offsets are counted in bytes because the file is a byte list.
    /// </summary>
    private static void Append(List<byte> file, string text) => file.AddRange(Encoding.UTF8.GetBytes(text));
}
