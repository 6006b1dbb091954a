/*
 * Signs fixture PDFs with certificates placed in the current user's store, then reads the output
 * back with the app's own PDF reader and verifier and with .NET's SignedCms. SignChecked is the
 * shared path: it signs with timestamps off, requires one trusted signature over the whole file,
 * and re-checks the CMS container found through the newest /ByteRange. Widget and Stamp then pull
 * the newest signature field and its appearance stream out of the result. The tests cover
 * automatic, placed, invisible and field placement, every visible theme, edits after signing,
 * trust anchors, DER encoding of raw ECDSA values, and unusual but valid PDF structures.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using WelveLio.Crypto;
using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Tests;

public class SignAndVerifyTests
{
    /// <summary>Signs <paramref name="source"/> with a store certificate and checks the output holds
    /// one valid signature by that signer over the whole file; returns the signed bytes.</summary>
    static async Task<byte[]> SignChecked(string source, SignMode mode, StampTheme theme = StampTheme.Standard, X509Certificate2? signer = null, bool ecdsa = false, StampMeta? meta = null)
    {
        // The certificate stays in the store only for this call; a signer passed in replaces the
        // default self-signed one.
        using var cert = new Fixtures.InStore(signer ?? Fixtures.Signer("Ștefan Popescu", ecdsa: ecdsa));
        var (backend, identity) = await cert.IdentityAsync();

        // Timestamping is off so that no timestamp authority takes part in the test.
        var signed = await PadesSigner.SignAsync(new SignRequest(source, mode, identity, "", meta ?? StampMeta.Empty, "_signed", theme, Timestamp: TimestampPolicy.Off), backend);

        Assert.True(SignedFileCheck.NewestIsValid(signed));
        var result = Assert.Single(SignatureVerifier.Verify(signed));
        Assert.Equal(cert.Certificate.GetNameInfo(X509NameType.SimpleName, false), result.SignerName);
        Assert.True(result.CoversWholeDocument && result.IsTrustworthy);
        // The container must also pass a strict CMS check, as other readers make it.
        var bytes = File.ReadAllBytes(signed);
        // Takes the last /ByteRange in the file, which belongs to the newest signature, as four
        // integers [a b c d].
        var br = Regex.Matches(Encoding.Latin1.GetString(bytes), @"/ByteRange \[(\d+) (\d+) (\d+) (\d+)\]").Last().Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The signed content is everything before the /Contents hex plus everything after it: for
        // [0 1000 9194 500], that is bytes 0 to 999 and bytes from 9194 on.
        var cms = new SignedCms(new ContentInfo([.. bytes[..br[1]], .. bytes[br[2]..]]), detached: true);
        // The hex sits between angle brackets, so one byte is skipped at each end: it is read from
        // b+1 for c-b-2 characters, which is 8192 in that example.
        cms.Decode(Convert.FromHexString(Encoding.Latin1.GetString(bytes, br[1] + 1, br[2] - br[1] - 2)));
        // Checks the signature value against the content only, without building a chain to a trust
        // anchor.
        cms.CheckSignature(verifySignatureOnly: true);
        return bytes;
    }

    static string Source(Fixtures.TempDir dir, byte[] pdf)
    {
        var source = dir.File("contract.pdf");
        File.WriteAllBytes(source, pdf);
        return source;
    }

    /// <summary>The last field of the AcroForm (the signature just made) and its /Rect.</summary>
    static (PdfReader Reader, PdfDict Widget, string Rect) Widget(byte[] pdf)
    {
        var reader = new PdfReader(pdf);
        // Walks from the catalog to its AcroForm and takes the last entry in /Fields, which the
        // tests treat as the signature just made.
        var form = reader.Dict(reader.Dict(reader.CurrentTrailer.Root).Ref("AcroForm")!.Value);
        var widget = reader.Dict(form.Refs("Fields").Last());
        // The Rect numbers are joined as the writer printed them, with three decimals.
        return (reader, widget, string.Join(" ", widget.Array("Rect")!.Select(i => i.Pdf)));
    }

    /// <summary>The widget's appearance stream, checked to be paintable: q/Q and BT/ET balance and
    /// every font, image, graphics state and shading it names is in its resources.</summary>
    static string Stamp(PdfReader reader, PdfDict widget)
    {
        var stream = (PdfStream)reader.Object(widget.Value("AP")!.DictValue!.Ref("N")!.Value);
        var content = Encoding.Latin1.GetString(stream.Data);
        // String literals are collapsed to () first, so operator names inside the drawn text are
        // not counted.
        var tokens = Regex.Replace(content, @"\((?:\\.|[^\\)])*\)", "()").Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(tokens.Count(t => t == "q"), tokens.Count(t => t == "Q"));
        Assert.Equal(tokens.Count(t => t == "BT"), tokens.Count(t => t == "ET"));
        var resources = stream.Dict.Value("Resources")!.DictValue!;
        var kinds = new Dictionary<string, string> { ["Tf"] = "Font", ["Do"] = "XObject", ["gs"] = "ExtGState", ["sh"] = "Shading" };
        // Matches a resource name, an optional number and the operator, as in "/F1 9 Tf" or "/Im1
        // Do", then looks the name up in the matching resource subdictionary.
        foreach (Match m in Regex.Matches(content, @"/(\w+)\s+(?:[\d.]+\s+)?(Tf|Do|gs|sh)\b"))
            Assert.NotNull(resources.Value(kinds[m.Groups[2].Value])?.DictValue?.Value(m.Groups[1].Value));
        // Every text line sits inside the box, its capitals (0.7 of the size) included.
        var height = double.Parse(stream.Dict.Array("BBox")![3].Pdf, CultureInfo.InvariantCulture);
        // Each Td baseline y must lie between 0 and the box height less 0.7 of the font size; in a
        // 92 pt box at 10 pt that is at most 85.
        foreach (Match m in Regex.Matches(content, @"([\d.]+) Tf ([-\d.]+) ([-\d.]+) Td"))
            Assert.InRange(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), 0, height - 0.7 * double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        return content;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Automatic_signature_with_a_store_certificate_verifies(bool ecdsa)
    {
        using var dir = new Fixtures.TempDir();

        var signed = await SignChecked(Source(dir, Fixtures.Pdf()), SignMode.Automatic, ecdsa: ecdsa);

        var (reader, widget, rect) = Widget(signed);
        // 320x92, 28 pt in from the right and bottom edges of the A4 box the page inherits from /Pages.
        Assert.Equal("247.000 28.000 567.000 120.000", rect);
        // No seal image sits beside the tests, so the Standard stamp must paint none.
        Assert.Null(StampPecete.Load());
        Assert.DoesNotContain("/Pecete", Stamp(reader, widget));
        // The scanner reads the signer's name back from the signature dictionary, diacritics
        // included.
        Assert.Equal("Ștefan Popescu", Assert.Single(ExistingSignatures.Scan(signed)).Name);
    }

    [Fact]
    public async Task Automatic_stamps_on_a_form_stack_by_its_signatures_not_its_fields()
    {
        using var dir = new Fixtures.TempDir();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var (backend, identity) = await cert.IdentityAsync();
        var source = Source(dir, Fixtures.Pdf(textFields: 8));
        var rects = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            // Each pass signs the previous output, so the second signature goes onto a file that
            // already holds one signature and eight text fields.
            source = await PadesSigner.SignAsync(new SignRequest(source, SignMode.Automatic, identity, "", StampMeta.Empty, "_signed", StampTheme.Standard, Timestamp: TimestampPolicy.Off), backend);
            rects.Add(Widget(File.ReadAllBytes(source)).Rect);
        }
        // Slot 0 on the A4 page, then one slot (100 pt) up.
        Assert.Equal(["247.000 28.000 567.000 120.000", "247.000 128.000 567.000 220.000"], rects);
    }

    [Fact]
    public async Task Placed_signature_lands_on_the_given_page_and_rectangle()
    {
        using var dir = new Fixtures.TempDir();

        // Page index 1 is the second page. The rectangle is x, y, width, height, so it ends at
        // 100+240 = 340 and 200+80 = 280.
        var signed = await SignChecked(Source(dir, Fixtures.Pdf(2)), SignMode.Placed(1, new StampRect(100, 200, 240, 80)));

        var (reader, widget, rect) = Widget(signed);
        Assert.Equal("100.000 200.000 340.000 280.000", rect);
        // The widget points at that page through /P, and the page lists the widget in /Annots.
        Assert.Equal(reader.PageRefs()[1], widget.Ref("P"));
        Assert.Contains(reader.Dict(reader.PageRefs()[1]).Refs("Annots"), r => reader.Dict(r) == widget);
    }

    [Fact]
    public async Task Invisible_signature_has_no_appearance()
    {
        using var dir = new Fixtures.TempDir();

        var (_, widget, rect) = Widget(await SignChecked(Source(dir, Fixtures.Pdf()), SignMode.Invisible));

        // An invisible signature still has a widget, with every Rect value zero and no /AP.
        Assert.Equal("0.000 0.000 0.000 0.000", rect);
        Assert.Null(widget.Value("AP"));
    }

    /// <summary>
    /// Feeds each visible theme to the theory below as a separate case.
    /// </summary>
    public static TheoryData<StampTheme> VisibleThemes => [.. StampThemes.Visible];

    [Theory]
    [MemberData(nameof(VisibleThemes))]
    public async Task Every_visible_theme_draws_a_stamp_that_reads_back(StampTheme theme)
    {
        using var dir = new Fixtures.TempDir();

        var placed = SignMode.Placed(0, new StampRect(60, 60, 300, 90));
        var (reader, widget, _) = Widget(await SignChecked(Source(dir, Fixtures.Pdf()), placed, theme, meta: new StampMeta("I agree", "Cluj")));

        var stamp = Stamp(reader, widget);
        // The signer's surname must appear in the drawn text, case aside.
        Assert.Contains("Popescu", stamp, StringComparison.OrdinalIgnoreCase);
        // A label without text would show as its dotted key.
        Assert.DoesNotContain("stamp.", stamp);
    }

    [Fact]
    public async Task An_empty_field_is_signed_in_place()
    {
        using var dir = new Fixtures.TempDir();
        // PrepareFields adds an empty signature field named Client on the second page, at 50,60
        // and sized 200x70.
        var prepared = PadesSigner.PrepareFields(Fixtures.Pdf(2), [new EnvelopeField("Client", 1, new StampRect(50, 60, 200, 70))]);

        var signed = await SignChecked(Source(dir, prepared), SignMode.Field("Client"));

        var (reader, widget, rect) = Widget(signed);
        Assert.Equal("Client", widget.String("T"));
        Assert.Equal(reader.PageRefs()[1], widget.Ref("P"));
        Assert.Equal("50.000 60.000 250.000 130.000", rect);
        // Called for its assertions that the filled field's appearance is paintable.
        Stamp(reader, widget);
        // Signing the same field again in the signed copy must be refused. The identity is null,
        // so the refusal has to come before any use of it.
        var again = new SignRequest(dir.File("contract_signed.pdf"), SignMode.Field("Client"), null!, "", StampMeta.Empty, "_signed", StampTheme.Standard);
        await Assert.ThrowsAsync<PdfSignException>(() => PadesSigner.SignAsync(again, new WindowsCngBackend()));
    }

    [Fact]
    public async Task A_signed_pdf_changed_afterwards_is_reported_as_changed()
    {
        using var dir = new Fixtures.TempDir();
        var signed = await SignChecked(Source(dir, Fixtures.Pdf()), SignMode.Invisible);

        // Adding a field writes an update after the signature, which then no longer spans the
        // whole file.
        var changed = PadesSigner.PrepareFields(signed, [new EnvelopeField("Later", 0, new StampRect(50, 50, 200, 60))]);

        var results = SignatureVerifier.Verify(changed);
        Assert.False(Assert.Single(results).CoversWholeDocument);
        Assert.Equal(VerifyVerdict.ChangedAfter, VerifyVerdicts.Of(results));
        Assert.False(SignedFileCheck.NewestIsValid(changed));
    }

    [Fact]
    public void A_pdf_with_only_an_empty_field_has_no_signatures()
    {
        var pdf = PadesSigner.PrepareFields(Fixtures.Pdf(), [new EnvelopeField("Client", 0, new StampRect(50, 50, 200, 60))]);

        Assert.Equal(0, SignatureVerifier.SignatureCount(pdf));
        Assert.Empty(ExistingSignatures.Scan(pdf));
        // Verify throws on a file with no signatures instead of returning an empty list.
        Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(pdf));
    }

    [Fact]
    public async Task Trust_comes_from_the_anchors_in_the_configured_folder()
    {
        using var dir = new Fixtures.TempDir();
        using var trusted = new Fixtures.TempDir();
        using var other = new Fixtures.TempDir();
        using var ca = Fixtures.Ca();
        File.WriteAllBytes(trusted.File("ca.cer"), ca.RawData);
        File.WriteAllBytes(other.File("ca.cer"), Fixtures.Ca("Unknown CA").RawData);
        var signed = await SignChecked(Source(dir, Fixtures.Pdf()), SignMode.Invisible, signer: Fixtures.Signer("Ana Popescu", ca));
        // TrustStore.Configure sets static state that later tests also see, so the finally block
        // resets it to null.
        try
        {
            // With the issuing CA's file in the configured folder the verdict is Ok; with only an
            // unrelated CA it is Untrusted.
            TrustStore.Configure(trusted.Path);
            Assert.Equal(VerifyVerdict.Ok, VerifyVerdicts.Of(SignatureVerifier.Verify(signed)));

            TrustStore.Configure(other.Path);
            Assert.Equal(VerifyVerdict.Untrusted, VerifyVerdicts.Of(SignatureVerifier.Verify(signed)));
        }
        finally { TrustStore.Configure(null); }
    }

    [Fact]
    public void A_raw_p384_signature_whose_r_starts_with_0x30_is_encoded_as_der()
    {
        // 96 bytes counting up from 0x30. The first 48 are r, which opens with 0x30, the same byte
        // as a DER SEQUENCE tag; the last 48 are s.
        var raw = Enumerable.Range(0x30, 96).Select(b => (byte)b).ToArray();

        // The raw r||s of a P-384 signature must come out as a DER SEQUENCE of two INTEGERs, even
        // though its first byte looks like a SEQUENCE tag.
        var der = new AsnReader(CmsBuilder.SignatureValue(raw, SignatureAlgorithm.EcdsaSha384), AsnEncodingRules.DER);

        var sequence = der.ReadSequence();
        // Nothing may follow the sequence, and no third value may sit inside it.
        der.ThrowIfNotEmpty();
        Assert.Equal(new BigInteger(raw[..48], isUnsigned: true, isBigEndian: true), sequence.ReadInteger());
        Assert.Equal(new BigInteger(raw[48..], isUnsigned: true, isBigEndian: true), sequence.ReadInteger());
        sequence.ThrowIfNotEmpty();
    }

    // Reading and signing odd but valid PDFs.

    [Fact]
    public async Task An_empty_field_in_a_form_without_sigflags_is_signed_once()
    {
        using var dir = new Fixtures.TempDir();
        var prepared = PadesSigner.PrepareFields(Fixtures.Pdf(), [new EnvelopeField("Client", 0, new StampRect(50, 60, 200, 70))]);
        // With /SigFlags cleared, the empty field must still be found and filled.
        var withoutFlags = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(prepared).Replace("/SigFlags 3", "/SigFlags 0"));

        var signed = await SignChecked(Source(dir, withoutFlags), SignMode.Field("Client"));

        var reader = new PdfReader(signed);
        // Exactly one field remains, so the existing field was signed in place and no new one was
        // added.
        Assert.Single(reader.Dict(reader.Dict(reader.CurrentTrailer.Root).Ref("AcroForm")!.Value).Refs("Fields"));
    }

    [Fact]
    public async Task A_hybrid_pdf_with_its_page_tree_in_an_object_stream_is_signed()
    {
        using var dir = new Fixtures.TempDir();
        var text = Encoding.Latin1.GetString(Fixtures.Pdf());
        var prev = Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value;
        // The update: a new catalog in the table, its page tree (object 5) only in object stream 6,
        // listed by the xref stream (object 7) the trailer names in /XRefStm.
        var sb = new StringBuilder(text);
        // Offset of the new catalog, needed for its row in the classic xref table.
        var catalog = sb.Length;
        sb.Append("1 0 obj\n<< /Type /Catalog /Pages 5 0 R >>\nendobj\n");
        // Object stream body: the header pair "5 0" places object 5 at offset 0 after /First, and
        // /First is 4, the header's length including its trailing space.
        const string pages = "5 0 << /Type /Pages /MediaBox [0 0 595 842] /Count 1 /Kids [3 0 R] >>";
        var objStm = sb.Length;
        sb.Append($"6 0 obj\n<< /Type /ObjStm /N 1 /First 4 /Length {pages.Length} >>\nstream\n{pages}\nendstream\nendobj\n");
        var xrefStm = sb.Length;
        // Builds one row in /W [1 2 1] layout: a type byte, a two-byte big-endian field, then one
        // more byte. Latin1 keeps each char as one byte, so offsets must stay below 65536.
        string Row(int type, int a, int b) => $"{(char)type}{(char)(a >> 8)}{(char)(a & 0xff)}{(char)b}";
        // The type 2 row puts object 5 at index 0 of stream 6. The two type 1 rows give the byte
        // offsets of objects 6 and 7, matching /Index [5 3].
        var rows = Row(2, 6, 0) + Row(1, objStm, 0) + Row(1, xrefStm, 0);
        sb.Append($"7 0 obj\n<< /Type /XRef /Size 8 /W [1 2 1] /Index [5 3] /Length {rows.Length} >>\nstream\n{rows}\nendstream\nendobj\n");
        var xref = sb.Length;
        // The classic section lists only object 0 and the new catalog. /Prev chains to the
        // original table, and /XRefStm points to the stream.
        sb.Append($"xref\n0 2\n0000000000 65535 f \n{catalog:D10} 00000 n \ntrailer\n<< /Size 8 /Root 1 0 R /Prev {prev} /XRefStm {xrefStm} >>\nstartxref\n{xref}\n%%EOF\n");

        var signed = await SignChecked(Source(dir, Encoding.Latin1.GetBytes(sb.ToString())), SignMode.Automatic);

        // Getting the same Rect as on the plain file shows that the page tree, and the MediaBox it
        // passes down, were read from the object stream.
        Assert.Equal("247.000 28.000 567.000 120.000", Widget(signed).Rect);
    }

    [Fact]
    public void A_certified_signature_with_a_reference_dictionary_counts_once()
    {
        // A bare signature dictionary with no header or xref, whose /Reference holds a nested
        // DocMDP dictionary.
        var pdf = Encoding.Latin1.GetBytes("7 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /Name (Ana Popescu) /Reference [<< /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type /TransformParams /P 2 /V /1.2 >> >>] >>\nendobj\n");

        // The nested dictionary must not be counted as a second signature.
        Assert.Equal("Ana Popescu", Assert.Single(ExistingSignatures.Scan(pdf)).Name);
    }

    [Fact]
    public async Task Classic_stamp_shrinks_a_long_name_rather_than_dropping_words()
    {
        using var dir = new Fixtures.TempDir();
        const string name = "Ana Maria Elena Popescu Ionescu";

        var placed = SignMode.Placed(0, new StampRect(60, 60, 300, 90));
        var (reader, widget, _) = Widget(await SignChecked(Source(dir, Fixtures.Pdf()), placed, StampTheme.Classic, signer: Fixtures.Signer(name)));

        // The name cell is the only text set in the italic serif.
        var lines = Regex.Matches(Stamp(reader, widget), @"/TiIt [\d.]+ Tf [-\d.]+ [-\d.]+ Td \((.*?)\) Tj").Select(m => m.Groups[1].Value);
        // Joining the name lines gives back the full five-word name, so every word was kept across
        // the lines.
        Assert.Equal(name, string.Join(" ", lines));
    }
}
