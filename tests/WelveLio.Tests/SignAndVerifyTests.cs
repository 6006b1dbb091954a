using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Tests;

public class SignAndVerifyTests
{
    [Fact]
    public async Task Automatic_signature_with_a_store_certificate_verifies()
    {
        using var dir = new Fixtures.TempDir();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var source = dir.File("contract.pdf");
        File.WriteAllBytes(source, Fixtures.Pdf());
        var backend = new WindowsCngBackend();
        var identity = (await backend.AvailableIdentitiesAsync()).Single(i => i.Id == "cng." + cert.Certificate.Thumbprint);

        var signed = await PadesSigner.SignAsync(new SignRequest(source, SignMode.Automatic, identity, "", StampMeta.Empty, "_signed", StampTheme.Standard), backend);

        Assert.True(SignedFileCheck.NewestIsValid(signed));
        var result = Assert.Single(SignatureVerifier.Verify(signed));
        Assert.Equal("Ana Popescu", result.SignerName);
        Assert.True(result.CoversWholeDocument && result.IsTrustworthy);
    }
}
