/*
 * Signs a PDF through a PKCS#11 module, using a SoftHSM token prepared for each test. SoftHsm
 * writes a private configuration and token folder and points the module and the app at them
 * through environment variables. It then creates a token with softhsm2-util and imports an RSA or
 * P-256 key pair with its CA-issued certificate, all under one shared CKA_ID. The test lists
 * identities through the PKCS#11 backend, signs once with a wrong PIN and once with the right one,
 * and verifies the result. Disposal clears the module variable and deletes the folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Tests;

/// <summary>
/// A SoftHSM token in a temporary configuration, standing in for a vendor's token: one key (imported,
/// private until login, with its public key beside it) and its certificate from a test CA, sharing CKA_ID.
/// WELVELIO_PKCS11_SAFENET points at the SoftHSM module until disposed.
/// </summary>
public sealed class SoftHsm : IDisposable
{
    /// <summary>
    /// User PIN the token is created with and that the tests log in with.
    /// </summary>
    public const string Pin = "1234";
    private readonly Fixtures.TempDir _dir = new();
    public X509Certificate2 Certificate { get; }

    // Pkcs11Interop binds dlopen to "libdl", which glibc 2.34+ only ships as libdl.so.2.
    static SoftHsm() => NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
        (lib, _, _) => lib == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);

    public SoftHsm(string name, bool ecdsa = false)
    {
        // The configuration names only a token folder inside the temporary folder, so tokens made
        // here stay out of the system's token store.
        var conf = _dir.File("softhsm2.conf");
        File.WriteAllText(conf, $"directories.tokendir = {Directory.CreateDirectory(_dir.File("tokens")).FullName}\n");
        // Set natively for the module, which reads it with getenv, and in .NET's environment so
        // that the softhsm2-util process started below inherits it.
        Fixtures.NativeEnv("SOFTHSM2_CONF", conf);
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        Environment.SetEnvironmentVariable("WELVELIO_PKCS11_SAFENET", "/usr/lib/softhsm/libsofthsm2.so");
        // --free takes the first slot without a token. The call waits for the tool to exit because
        // the import below needs the token to exist.
        Process.Start("softhsm2-util", ["--init-token", "--free", "--label", "WelveLio", "--so-pin", "5678", "--pin", Pin])!.WaitForExit();

        using var ca = Fixtures.Ca();
        Certificate = Fixtures.Signer(name, ca, ecdsa);
        var f = new Pkcs11InteropFactories();
        var a = f.ObjectAttributeFactory;
        using var lib = f.Pkcs11LibraryFactory.LoadPkcs11Library(f, "/usr/lib/softhsm/libsofthsm2.so", AppType.MultiThreaded);
        // Takes the first slot with a token present, which is the one just made. The session is
        // read-write and logged in as user so that private objects can be stored.
        using var s = lib.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite);
        s.Login(CKU.CKU_USER, Pin);
        // Every object gets CKA_TOKEN so it outlives the session, and CKA_ID 1 so the keys and
        // certificate pair up. Each extra value is created as a key type, a flag or a byte array
        // according to its runtime type.
        void Put(CKO cls, params (CKA, object)[] values) => s.CreateObject([a.Create(CKA.CKA_CLASS, cls), a.Create(CKA.CKA_TOKEN, true),
            a.Create(CKA.CKA_ID, new byte[] { 1 }), .. values.Select(v => v.Item2 is CKK k ? a.Create(v.Item1, k) : v.Item2 is bool b ? a.Create(v.Item1, b) : a.Create(v.Item1, (byte[])v.Item2))]);
        if (Certificate.GetRSAPrivateKey() is { } rsa)
        {
            var p = rsa.ExportParameters(true);
            // The private key goes in with all the CRT parts of the exported parameters, marked
            // private and able to sign, so it is usable only after login.
            Put(CKO.CKO_PRIVATE_KEY, (CKA.CKA_KEY_TYPE, CKK.CKK_RSA), (CKA.CKA_PRIVATE, true), (CKA.CKA_SIGN, true), (CKA.CKA_MODULUS, p.Modulus!),
                (CKA.CKA_PUBLIC_EXPONENT, p.Exponent!), (CKA.CKA_PRIVATE_EXPONENT, p.D!), (CKA.CKA_PRIME_1, p.P!), (CKA.CKA_PRIME_2, p.Q!),
                (CKA.CKA_EXPONENT_1, p.DP!), (CKA.CKA_EXPONENT_2, p.DQ!), (CKA.CKA_COEFFICIENT, p.InverseQ!));
            // The public half sits beside it, with modulus and exponent only.
            Put(CKO.CKO_PUBLIC_KEY, (CKA.CKA_KEY_TYPE, CKK.CKK_RSA), (CKA.CKA_MODULUS, p.Modulus!), (CKA.CKA_PUBLIC_EXPONENT, p.Exponent!));
        }
        else
        {
            var p = Certificate.GetECDsaPrivateKey()!.ExportParameters(true);
            byte[] curve = [0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07]; // P-256
            Put(CKO.CKO_PRIVATE_KEY, (CKA.CKA_KEY_TYPE, CKK.CKK_EC), (CKA.CKA_PRIVATE, true), (CKA.CKA_SIGN, true), (CKA.CKA_EC_PARAMS, curve), (CKA.CKA_VALUE, p.D!));
            // CKA_EC_POINT holds the point as a DER OCTET STRING: tag 0x04 and length 65, then the
            // uncompressed point, which is 0x04 followed by X and Y of 32 bytes each for P-256.
            Put(CKO.CKO_PUBLIC_KEY, (CKA.CKA_KEY_TYPE, CKK.CKK_EC), (CKA.CKA_EC_PARAMS, curve), (CKA.CKA_EC_POINT, (byte[])[0x04, 65, 0x04, .. p.Q.X!, .. p.Q.Y!]));
        }
        // The certificate shares CKA_ID 1 with the keys and carries its subject and its DER bytes.
        s.CreateObject([a.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), a.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), a.Create(CKA.CKA_TOKEN, true),
            a.Create(CKA.CKA_ID, new byte[] { 1 }), a.Create(CKA.CKA_SUBJECT, Certificate.SubjectName.RawData), a.Create(CKA.CKA_VALUE, Certificate.RawData)]);
        s.Logout();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELVELIO_PKCS11_SAFENET", null);
        _dir.Dispose();
    }
}

public class Pkcs11Tests
{
    /// <summary>
    /// Runs once with an RSA key and once with a P-256 key.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Pdf_signed_on_a_pkcs11_token_verifies_and_a_wrong_pin_is_told(bool ecdsa)
    {
        using var hsm = new SoftHsm("Ion Popa", ecdsa);
        using var dir = new Fixtures.TempDir();
        var source = dir.File("contract.pdf");
        File.WriteAllBytes(source, Fixtures.Pdf());
        var backend = Pkcs11Backend.SafeNet();
        // The token holds one key, so exactly one identity must be listed.
        var identity = Assert.Single(await backend.AvailableIdentitiesAsync());
        // The two requests differ only in the PIN; the signed copy gets the _signed suffix.
        SignRequest Request(string pin) => new(source, SignMode.Automatic, identity, pin, StampMeta.Empty, "_signed", StampTheme.Standard);

        // A wrong PIN surfaces as TokenException with kind PinIncorrect, and the token still signs
        // afterwards with the right PIN.
        var wrong = await Assert.ThrowsAsync<TokenException>(() => PadesSigner.SignAsync(Request("0000"), backend));
        Assert.Equal(TokenErrorKind.PinIncorrect, wrong.Kind);
        var signed = await PadesSigner.SignAsync(Request(SoftHsm.Pin), backend);

        // The signer name comes from the certificate's CN, and the signature must cover the whole
        // file.
        Assert.True(SignedFileCheck.NewestIsValid(signed));
        var result = Assert.Single(SignatureVerifier.Verify(signed));
        Assert.Equal("Ion Popa", result.SignerName);
        Assert.True(result.CoversWholeDocument && result.IsTrustworthy);
    }
}
