using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace WelveLio.Tokens;

/// <summary>
/// Certificates with a key on the tokens a vendor's PKCS#11 module sees. The module is loaded for each
/// call and finalized after it, so tokens plugged in later are found and no session outlives a call.
/// </summary>
public sealed class Pkcs11Backend : ITokenBackend
{
    private static readonly Pkcs11InteropFactories Factories = new();
    private static readonly IObjectAttributeFactory Attrs = Factories.ObjectAttributeFactory;
    // One module in use at a time: a second load in the process shares the first's C_Initialize, and its
    // C_Finalize would end the other's sessions.
    private static readonly object Gate = new();
    private readonly string _module;

    private Pkcs11Backend(string id, TokenKind kind, string module) { Id = id; Kind = kind; _module = module; }

    public string Id { get; }
    public TokenKind Kind { get; }

    /// <summary>The module path comes from WELVELIO_PKCS11_SAFENET when set.</summary>
    public static Pkcs11Backend SafeNet() => new("pkcs11.safenet", TokenKind.SafeNet,
        Environment.GetEnvironmentVariable("WELVELIO_PKCS11_SAFENET") ?? @"C:\Windows\System32\eTPKCS11.dll");

    /// <summary>The identity card through IDEMIA's module; its path comes from WELVELIO_PKCS11_IDEMIA when set.</summary>
    public static Pkcs11Backend IdemiaCei() => new("pkcs11.idemia", TokenKind.CeiContact,
        Environment.GetEnvironmentVariable("WELVELIO_PKCS11_IDEMIA") ?? @"C:\Windows\System32\idplug-pkcs11.dll");

    public bool LibraryExists => File.Exists(_module);

    /// <summary>The identity card's keys are P-384, signed over SHA-384 as on the contact path.</summary>
    public SigningDigest DigestKind(SigningIdentity identity) => Kind == TokenKind.CeiContact ? SigningDigest.Sha384 : SigningDigest.Sha256;

    public Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync() => Task.Run(() => Use(lib =>
    {
        var result = new List<SigningIdentity>();
        foreach (var slot in Slots(lib))
        {
            using var session = slot.OpenSession(SessionType.ReadOnly);
            foreach (var (cert, _) in Certificates(session))
            {
                // The id is the backend's id and the certificate's thumbprint, so a CNG copy of it is recognised.
                result.Add(new SigningIdentity(
                    Id + "." + cert.Thumbprint,
                    cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true),
                    cert.NotAfter,
                    Kind,
                    Pdf.TrustStore.Evaluate(cert.RawData).IsQualifiedClaim,
                    BackendId: Id));
            }
        }
        return (IReadOnlyList<SigningIdentity>)result;
    }));

    public Task<byte[]?> CertificateAsync(SigningIdentity identity) => Task.Run(() => Use(lib =>
    {
        foreach (var slot in Slots(lib))
        {
            using var session = slot.OpenSession(SessionType.ReadOnly);
            if (Find(session, identity) is { } found) return found.Cert.RawData;
        }
        return null;
    }));

    /// <summary>
    /// Logs in with the PIN and signs on the token: RSA hashes the signedAttrs itself
    /// (CKM_SHA256_RSA_PKCS); EC signs the digest DigestKind names (CKM_ECDSA).
    /// </summary>
    public Task<TokenSignature> SignAuthenticatedAttributesAsync(byte[] signedAttrsSet, SigningIdentity identity, string pin)
        => Task.Run(() => Use(lib =>
        {
            foreach (var slot in Slots(lib))
            {
                using var session = slot.OpenSession(SessionType.ReadOnly);
                if (Find(session, identity) is not { } found) continue;
                // Closing the session at the end of the call logs out again.
                session.Login(CKU.CKU_USER, pin);
                var key = session.FindAllObjects([Attrs.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), Attrs.Create(CKA.CKA_ID, found.KeyId)]).FirstOrDefault()
                          ?? throw TokenException.NotFound();
                var type = (CKK)session.GetAttributeValue(key, [CKA.CKA_KEY_TYPE])[0].GetValueAsUlong();
                var sha384 = DigestKind(identity) == SigningDigest.Sha384;
                var signed = type == CKK.CKK_RSA
                    ? new TokenSignature(session.Sign(Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, signedAttrsSet),
                        found.Cert.RawData, [], SignatureAlgorithm.RsaSha256)
                    : new TokenSignature(session.Sign(Factories.MechanismFactory.Create(CKM.CKM_ECDSA), key,
                            sha384 ? SHA384.HashData(signedAttrsSet) : SHA256.HashData(signedAttrsSet)),
                        found.Cert.RawData, [], sha384 ? SignatureAlgorithm.EcdsaSha384 : SignatureAlgorithm.EcdsaSha256);
                return TokenSignatureCheck.Require(signed, signedAttrsSet, "pkcs11");
            }
            throw TokenException.NotFound();
        }));

    /// <summary>Loads the module for one call; PKCS#11 errors become TokenException kinds.</summary>
    private T Use<T>(Func<IPkcs11Library, T> job)
    {
        lock (Gate)
        {
            try
            {
                using var lib = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, _module, AppType.MultiThreaded);
                return job(lib);
            }
            catch (Pkcs11Exception e)
            {
                SignLog.Line($"[{Id}] {e.Method} {e.RV}");
                throw e.RV switch
                {
                    CKR.CKR_PIN_INCORRECT => TokenException.PinWrong(),
                    CKR.CKR_PIN_LOCKED => TokenException.Blocked(),
                    CKR.CKR_TOKEN_NOT_PRESENT or CKR.CKR_TOKEN_NOT_RECOGNIZED or CKR.CKR_DEVICE_REMOVED or CKR.CKR_SLOT_ID_INVALID
                        => TokenException.NotFound(),
                    _ => new TokenException(TokenErrorKind.SigningFailed, e.Message),
                };
            }
        }
    }

    /// <summary>Slots holding an initialized token; a blank one refuses sessions (CKR_TOKEN_NOT_RECOGNIZED).</summary>
    private static IEnumerable<ISlot> Slots(IPkcs11Library lib)
        => lib.GetSlotList(SlotsType.WithTokenPresent).Where(s => s.GetTokenInfo().TokenFlags.TokenInitialized);

    /// <summary>
    /// The token's X.509 certificates that have a key with the same CKA_ID. Private keys are often
    /// hidden until login, so a public key with that CKA_ID stands for its private key.
    /// </summary>
    private static IEnumerable<(X509Certificate2 Cert, byte[] KeyId)> Certificates(ISession session)
    {
        foreach (var handle in session.FindAllObjects([Attrs.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), Attrs.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)]))
        {
            var values = session.GetAttributeValue(handle, [CKA.CKA_VALUE, CKA.CKA_ID]);
            var keyId = values[1].GetValueAsByteArray() ?? [];
            if (keyId.Length == 0 || !new[] { CKO.CKO_PRIVATE_KEY, CKO.CKO_PUBLIC_KEY }.Any(c =>
                    session.FindAllObjects([Attrs.Create(CKA.CKA_CLASS, c), Attrs.Create(CKA.CKA_ID, keyId)]).Count > 0))
                continue;
            yield return (X509CertificateLoader.LoadCertificate(values[0].GetValueAsByteArray()), keyId);
        }
    }

    private (X509Certificate2 Cert, byte[] KeyId)? Find(ISession session, SigningIdentity identity)
        => Certificates(session).Cast<(X509Certificate2 Cert, byte[] KeyId)?>()
            .FirstOrDefault(c => Id + "." + c!.Value.Cert.Thumbprint == identity.Id);
}
