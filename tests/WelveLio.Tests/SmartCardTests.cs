/*
 * Runs the smart-card backends against card files that each test writes into its own temporary
 * folder, which the native PC/SC layer finds through WELVELIO_CARDS. The constructor sets up one
 * IDPrime card with an RSA certificate and an ID-card (CEI) with a P-384 certificate, two PINs and
 * three TLV data files, and it clears the static PIN and holder state. The tests then list
 * identities, sign through the full PDF path or straight through the backends, and check PIN
 * counting, reader locking and card swaps. PdfText reads the generated address PDF back into text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using WelveLio.Crypto;
using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Tests;

/// <summary>
/// The IDPrime and CEI cards in the winscard.dll stand-in (stubs/winscard), made fresh for each test
/// in a folder the stand-in reads through WELVELIO_CARDS.
/// </summary>
public class SmartCardTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, so a file that one test deletes or replaces never reaches
    /// another test.
    /// </summary>
    internal readonly Fixtures.TempDir _cards = new();
    private readonly X509Certificate2 _idPrime = Fixtures.Signer("Ion Ionescu");
    /// <summary>
    /// Fixed bytes used as the authenticated attributes to sign; each signature is checked against
    /// these same bytes.
    /// </summary>
    private static readonly byte[] Attrs = [0x31, 0x03, 0x02, 0x01, 0x07];

    public SmartCardTests()
    {
        Fixtures.NativeEnv("WELVELIO_CARDS", _cards.Path);
        // Clears static state that would otherwise carry a remembered holder or a pending last-try
        // consent from an earlier test.
        CeiHolder.Forget();
        LastPinAttempt.Reset();
        Put("idprime.key.pem", _idPrime.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        Put("idprime.cert.der", _idPrime.RawData);
        // The four-digit PIN "1234" is the one the IDPrime tests sign with.
        Put("idprime.pin.11", "1234");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var name = new X500DistinguishedNameBuilder();
        // The name is stored as surname and given name with a comma, and the CEI backend turns it
        // into "ANA POPESCU", as the CEI test asserts.
        name.AddCommonName("POPESCU,ANA");
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        Put("cei.key.pem", key.ExportPkcs8PrivateKeyPem());
        Put("cei.cert.der", new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA384).CreateSelfSigned(from, from.AddYears(2)).RawData);
        // PIN 01 is the four-digit PIN that opens the card data and PIN 05 is the six-digit
        // signing PIN, going by how ReadCardInformation and Sign use them.
        Put("cei.pin.01", "1357");
        Put("cei.pin.05", "246810");
        Put("cei.0101", Tlv((1, "POPESCU"), (2, "ANA"), (3, "F"), (4, "19900315"), (5, "2900315080011"), (6, "ROU"), (7, "Mun. Pitești")));
        Put("cei.0102", Tlv((8, "AB123456"), (9, "20200110"), (0x0A, "20300315"), (0x0B, "SPCLEP Brașov")));
        Put("cei.0103", Tlv((0x0C, "Str. Ștefan cel Mare nr. 12, Brașov, Jud. Brașov")));
    }

    /// <summary>
    /// The variable is cleared before the folder is deleted, so nothing resolves the path after it
    /// is gone.
    /// </summary>
    public void Dispose() { Fixtures.NativeEnv("WELVELIO_CARDS", null); _cards.Dispose(); }

    private void Put(string file, string text) => Put(file, Encoding.UTF8.GetBytes(text));
    private void Put(string file, byte[] data) => File.WriteAllBytes(_cards.File(file), data);

    /// <summary>
    /// Each field is written as a tag byte, a one-byte UTF-8 length and then the text bytes. For
    /// example, (7, "Mun. Pitești") gives 07, 0D and then 13 bytes, because ș takes two bytes. One
    /// length byte limits each text to 255 UTF-8 bytes.
    /// </summary>
    private static byte[] Tlv(params (int Tag, string Text)[] fields) =>
        fields.SelectMany(f => new[] { (byte)f.Tag, (byte)Encoding.UTF8.GetByteCount(f.Text) }.Concat(Encoding.UTF8.GetBytes(f.Text))).ToArray();

    private async Task<VerifiedSignature> SignAndVerify(ITokenBackend backend, SigningIdentity identity, string pin)
    {
        var source = _cards.File("contract.pdf");
        File.WriteAllBytes(source, Fixtures.Pdf());
        // Timestamping is off, so signing needs no TSA and works offline.
        var signed = await PadesSigner.SignAsync(new SignRequest(source, SignMode.Automatic, identity, pin, StampMeta.Empty, "_signed", StampTheme.Standard, Timestamp: TimestampPolicy.Off), backend);
        // Assert.Single fails unless the signed file holds exactly one signature.
        return Assert.Single(SignatureVerifier.Verify(signed));
    }

    [LinuxFact]
    public async Task IdPrime_card_lists_its_certificate_and_signs_a_pdf_that_verifies()
    {
        var backend = new SmartCardBackend();
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        Assert.Equal(("Ion Ionescu", false), (identity.CommonName, identity.IsPlaceholder));
        Assert.Equal(_idPrime.RawData, await backend.CertificateAsync(identity));

        var result = await SignAndVerify(backend, identity, "1234");
        Assert.Equal("Ion Ionescu", result.SignerName);
        Assert.True(result.CoversWholeDocument && result.IsTrustworthy);
    }

    [LinuxFact]
    public async Task Second_of_two_idprime_cards_gives_its_own_certificate_and_signature()
    {
        var second = Fixtures.Signer("Maria Pop");
        Put("idprime2.key.pem", second.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        Put("idprime2.cert.der", second.RawData);
        Put("idprime2.pin.11", "1234");
        var backend = new SmartCardBackend();
        // Index 1 relies on the backend listing identities in reader order, with the idprime2
        // files seen as the second reader.
        var identity = (await backend.AvailableIdentitiesAsync())[1];
        Assert.Equal("Maria Pop", identity.CommonName);
        Assert.Equal(second.RawData, await backend.CertificateAsync(identity));
        var signature = await backend.SignAuthenticatedAttributesAsync(Attrs, identity, "1234");
        Assert.Equal(second.RawData, signature.CertificateDer);
        Assert.True(TokenSignatureCheck.Matches(second.RawData, Attrs, signature.CmsOrRaw, signature.Algorithm));
    }

    [LinuxFact]
    public async Task IdPrime_card_swapped_for_another_in_the_same_reader_is_read_afresh()
    {
        var backend = new SmartCardBackend();
        Assert.Equal("Ion Ionescu", Assert.Single(await backend.AvailableIdentitiesAsync()).CommonName);
        var other = Fixtures.Signer("Maria Pop");
        // The same reader files are overwritten, so the second listing only finds the new holder
        // if the backend reads the card again instead of caching by reader.
        Put("idprime.key.pem", other.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        Put("idprime.cert.der", other.RawData);
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        Assert.Equal("Maria Pop", identity.CommonName);
        Assert.Equal(other.RawData, await backend.CertificateAsync(identity));
    }

    [LinuxFact]
    public async Task IdPrime_certificate_read_waits_while_another_card_job_holds_the_reader_gate()
    {
        var backend = new SmartCardBackend();
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        Task<byte[]?> read;
        // Monitor locks are re-entrant, so this only proves waiting if CertificateAsync does its
        // card work on another thread.
        lock (Pcsc.Gate)
        {
            read = backend.CertificateAsync(identity);
            // 300 ms gives the read time to finish if it ignored the gate; after the lock is
            // released it must still complete with the right certificate.
            Thread.Sleep(300);
            Assert.False(read.IsCompleted);
        }
        Assert.Equal(_idPrime.RawData, await read);
    }

    [LinuxFact]
    public void Atr_of_a_card_pulled_after_connecting_is_empty()
    {
        using var card = Pcsc.Connect("Stand-in IDPrime Reader 0")!;
        // Deleting the certificate file counts as pulling the card while the connection is still
        // open.
        File.Delete(_cards.File("idprime.cert.der"));
        Assert.Empty(card.Atr());
    }

    [LinuxFact]
    public async Task IdPrime_wrong_pin_counts_down_and_the_last_try_waits_for_consent()
    {
        var backend = new SmartCardBackend();
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        Task<TokenException> Fails(string pin) => Assert.ThrowsAsync<TokenException>(() => backend.SignAuthenticatedAttributesAsync(Attrs, identity, pin));

        var wrong = await Fails("0000");
        Assert.Equal((TokenErrorKind.PinIncorrect, 2), (wrong.Kind, wrong.RetriesLeft));
        // Three tries count down: the first wrong PIN leaves 2 and the second leaves 1.
        Assert.Equal(1, (await Fails("0000")).RetriesLeft);
        // One try left: nothing is sent until the person agrees, then the right PIN signs and the count is back to 3.
        Assert.Equal(TokenErrorKind.LastTry, (await Fails("1234")).Kind);
        LastPinAttempt.Allow();
        var signature = await backend.SignAuthenticatedAttributesAsync(Attrs, identity, "1234");
        Assert.True(TokenSignatureCheck.Matches(signature.CertificateDer, Attrs, signature.CmsOrRaw, signature.Algorithm));
        // After the correct PIN the counter is back at 3, so one more wrong PIN leaves 2 again.
        Assert.Equal(2, (await Fails("0000")).RetriesLeft);
    }

    [LinuxFact]
    public async Task Cei_card_lists_its_holder_and_a_pdf_signed_with_the_six_digit_pin_verifies()
    {
        var backend = new CeiContactBackend();
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        Assert.Equal(("ANA POPESCU", false), (identity.CommonName, identity.IsPlaceholder));

        var result = await SignAndVerify(backend, identity, "246810");
        Assert.Equal("ANA POPESCU", result.SignerName);
        Assert.True(result.CoversWholeDocument && result.IsTrustworthy);
    }

    [LinuxFact]
    public void Cei_wrong_pins_count_down_and_a_short_signing_pin_never_reaches_the_card()
    {
        // The 4-digit PIN is tried at 03 (absent on this card), then at 01, where a wrong one stops.
        var data = Assert.Throws<TokenException>(() => CeiContactSession.ReadCardInformation("1111"));
        // Only PIN 01 is counted: 3 tries drop to 2.
        Assert.Equal((TokenErrorKind.PinIncorrect, 2), (data.Kind, data.RetriesLeft));
        var sign = Assert.Throws<TokenException>(() => CeiContactSession.Sign(Attrs, "111111"));
        // The signing PIN has its own counter, so its first wrong try also leaves 2.
        Assert.Equal((TokenErrorKind.PinIncorrect, 2), (sign.Kind, sign.RetriesLeft));
        // A five-digit signing PIN fails as Unsupported before any try is used.
        Assert.Equal(TokenErrorKind.Unsupported, Assert.Throws<TokenException>(() => CeiContactSession.Sign(Attrs, "24681")).Kind);
        // The next wrong signing PIN leaves 1, not 0, which proves the short PIN was never
        // counted.
        Assert.Equal(1, Assert.Throws<TokenException>(() => CeiContactSession.Sign(Attrs, "111111")).RetriesLeft);
    }

    [LinuxFact]
    public void Cei_card_data_reads_with_the_four_digit_pin_and_goes_into_the_address_document()
    {
        var info = CeiContactSession.ReadCardInformation("1357");
        Assert.Equal(("POPESCU", "ANA", "2900315080011", "AB123456"), (info.Surname, info.GivenNames, info.PersonalNumber, info.DocumentNumber));
        // Dates come from the yyyyMMdd fields, tag 4 for birth and tag 0x0A for expiry.
        Assert.Equal((new DateTime(1990, 3, 15), new DateTime(2030, 3, 15)), (info.DateOfBirth, info.DateOfExpiry));
        Assert.True(info.ReadCertificate);

        var path = _cards.File("adresa.pdf");
        AddressConfirmationPdf.Write(info, path);
        var text = PdfText(path);
        // "15.03.1990" shows the birth date drawn as dd.MM.yyyy, and the other values come
        // straight from the three TLV files.
        foreach (var value in new[] { "POPESCU", "2900315080011", "15.03.1990", "Mun. Pitești", "SPCLEP Brașov", "Str. Ștefan cel Mare nr. 12, Brașov, Jud. Brașov", "aplicației" })
            Assert.Contains(value, text);
    }

    /// <summary>The text drawn in font F1, read back through its ToUnicode map.</summary>
    private static string PdfText(string path)
    {
        var pdf = new PdfReader(File.ReadAllBytes(path));
        var page = pdf.Dict(pdf.PageRefs()[0]);
        var font = pdf.Dict(page.Value("Resources")!.DictValue!.Value("Font")!.DictValue!.Ref("F1")!.Value);
        var cmap = Encoding.ASCII.GetString(((PdfStream)pdf.Object(font.Ref("ToUnicode")!.Value)).Data);
        // Parsing starts at "beginbfchar" so that codespace lines such as a four-digit range pair
        // are not taken as mappings. Each entry maps a four-hex glyph code to one UTF-16
        // character.
        var map = Regex.Matches(cmap[cmap.IndexOf("beginbfchar")..], "<(\\w{4})> <(\\w{4})>")
            .ToDictionary(m => m.Groups[1].Value, m => (char)Convert.ToInt32(m.Groups[2].Value, 16));
        var content = Encoding.ASCII.GetString(((PdfStream)pdf.Object(page.Ref("Contents")!.Value)).Data);
        // Only hex strings shown with F1 selected and no other "<" in between are read. Each
        // string is cut into four-digit glyph codes, unknown codes become '?', and each Tj gives
        // one line.
        return string.Join("\n", Regex.Matches(content, "/F1 [^<]*<(\\w*)> Tj")
            .Select(m => string.Concat(m.Groups[1].Value.Chunk(4).Select(g => map.GetValueOrDefault(new string(g), '?')))));
    }
}

/// <summary>A test that needs the winscard.dll stand-in, which is built on Linux only.</summary>
public sealed class LinuxFactAttribute : FactAttribute
{
    /// <summary>
    /// On other systems the test is reported as skipped, not failed.
    /// </summary>
    public LinuxFactAttribute() { if (!OperatingSystem.IsLinux()) Skip = "needs the winscard.dll stand-in (Linux)"; }
}
