using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelveLio.Tokens;

/// <summary>
/// Certificates with a private key in the current user's personal store -- including a card's own,
/// which minidrivers install there.
/// </summary>
public sealed partial class WindowsCngBackend : ITokenBackend
{
    public string Id => "cng";
    public TokenKind Kind => TokenKind.WindowsCng;

    public Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync()
    {
        var result = new List<SigningIdentity>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            {
                if (!LooksLikeSigningCert(cert)) continue;
                // The id is the thumbprint with a "cng." prefix; Find strips it again.
                result.Add(new SigningIdentity(
                    "cng." + cert.Thumbprint,
                    cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true),
                    cert.NotAfter,
                    TokenKind.WindowsCng,
                    TrustStoreLooksQualified(cert),
                    BackendId: Id));
            }
        }
        catch (Exception e) { SignLog.Line($"[cng] {e.Message}"); }
        // On a store error the identities gathered before it are still returned.
        return Task.FromResult<IReadOnlyList<SigningIdentity>>(result);
    }

    public Task<byte[]?> CertificateAsync(SigningIdentity identity)
    {
        return Task.FromResult<byte[]?>(Find(identity)?.RawData);
    }

    /// <summary>
    /// The pin argument is not used on this path.
    /// </summary>
    public Task<TokenSignature> SignAuthenticatedAttributesAsync(byte[] signedAttrsSet, SigningIdentity identity, string pin)
        => Task.FromResult(SignWith(Find(identity) ?? throw TokenException.NotFound(), signedAttrsSet));

    /// <summary>
    /// Signs the SignedAttributes with the store certificate whose DER equals the given certificate,
    /// for when the card's own path failed.
    /// </summary>
    /// <remarks>
    /// Returns null when no store certificate with a private key matches, when the PIN is rejected, or
    /// when signing fails otherwise; a <see cref="TokenException"/> is passed on.
    /// </remarks>
    public static TokenSignature? TrySignMatching(byte[] certificateDer, byte[] signedAttrsSet)
    {
        // An empty certificate never matches, so the store is not opened.
        if (certificateDer.Length == 0) return null;
        // A TokenException passes through unchanged, except the wrong-PIN one SignWith makes of a
        // rejected PIN; other failures end in null.
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Matched on the exact DER bytes, not on the thumbprint.
            var cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c =>
                c.HasPrivateKey && c.RawData.AsSpan().SequenceEqual(certificateDer));
            if (cert is null) return null; // mapped to nothing -- signing with another identity would be wrong
            SignLog.Line("[cng] matching store certificate, signing after PC/SC HASH failed");
            return SignWith(cert, signedAttrsSet);
        }
        catch (TokenException e) when (e.Kind == TokenErrorKind.PinIncorrect)
        {
            SignLog.Line("[cng] fallback PIN rejected; keeping the PC/SC error");
            return null;
        }
        catch (TokenException) { throw; }
        catch (CryptographicException e) when (LooksLikeBadPin(e))
        {
            SignLog.Line("[cng] fallback PIN rejected; keeping the PC/SC error");
            return null;
        }
        catch (Exception e) { SignLog.Line($"[cng] fallback {e.Message}"); return null; }
    }

    private static TokenSignature SignWith(X509Certificate2 cert, byte[] signedAttrsSet)
    {
        try
        {
            // An RSA key is tried first, then ECDSA.
            using var rsa = cert.GetRSAPrivateKey();
            if (rsa is not null)
            {
                // SignData hashes the whole SignedAttributes set itself with SHA-256 before PKCS#1
                // v1.5 padding.
                return TokenSignatureCheck.Require(
                    new TokenSignature(rsa.SignData(signedAttrsSet, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), cert.RawData, [], SignatureAlgorithm.RsaSha256),
                    signedAttrsSet, "cng");
            }
            using var ecdsa = cert.GetECDsaPrivateKey();
            if (ecdsa is not null)
            {
                // Hash the SignedAttributes here, then sign the digest.
                var digest = SHA256.HashData(signedAttrsSet);
                return TokenSignatureCheck.Require(
                    new TokenSignature(ecdsa.SignHash(digest), cert.RawData, [], SignatureAlgorithm.EcdsaSha256), signedAttrsSet, "cng");
            }
        }
        catch (CryptographicException e) when (LooksLikeBadPin(e))
        {
            // A PIN-like failure while signing surfaces as a wrong-PIN error instead of a
            // cryptographic one.
            throw TokenException.PinWrong();
        }
        // Reached when the certificate has neither an RSA nor an ECDSA private key.
        throw new TokenException(TokenErrorKind.Unsupported, "This Windows certificate cannot sign.");
    }

    private static X509Certificate2? Find(SigningIdentity identity)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // A bare thumbprint without the prefix is accepted as well.
        var thumb = identity.Id.StartsWith("cng.") ? identity.Id[4..] : identity.Id;
        // Exact ordinal comparison with the store's thumbprint text.
        return store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.Thumbprint == thumb);
    }

    /// <summary>Digital signature / non-repudiation material; the EKU for document signing when present.</summary>
    private static bool LooksLikeSigningCert(X509Certificate2 cert)
    {
        if (!cert.HasPrivateKey) return false;
        // NotAfter is local time, as is Now.
        if (cert.NotAfter < DateTime.Now) return false;
        var subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        var dns = cert.GetNameInfo(X509NameType.DnsName, false) ?? "";
        var issuer = cert.GetNameInfo(X509NameType.SimpleName, true) ?? "";
        // Drops local development certificates such as localhost HTTPS ones.
        if (IsDevelopmentHost(subject) || IsDevelopmentHost(dns) || IsDevelopmentHost(issuer)) return false;
        // A certificate without a key usage extension passes this check.
        var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (ku is not null
            && !ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation)
            && !ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
            return false;
        // A certificate the trust store reports as qualified is kept even when its EKU list is
        // incomplete.
        if (TrustStoreLooksQualified(cert)) return true;
        // Non-repudiation alone is enough; digital signature alone still needs one of the EKUs
        // below.
        if (ku is not null && ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation)) return true;
        var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is not null)
        {
            return eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value is
                "1.3.6.1.4.1.311.20.2.2" or // Microsoft smart card logon
                "1.3.6.1.5.5.7.3.36" or     // document signing
                "1.2.840.113583.1.1.5");    // Adobe authentic documents
        }
        // Digital signature without a listed EKU is rejected.
        return false;
    }

    private static bool IsDevelopmentHost(string name)
    {
        // Example: "IIS Express Development Certificate" lowercases to a name containing "iis
        // express".
        var n = name.Trim().ToLowerInvariant();
        return n is "localhost" or "127.0.0.1" or "::1"
               || n.Contains("localhost", StringComparison.Ordinal)
               || n.Contains("iis express", StringComparison.Ordinal)
               || n.Contains("asp.net", StringComparison.Ordinal)
               || n.EndsWith(".local", StringComparison.Ordinal);
    }

    /// <summary>Whether the trust store finds the certificate qualified (see TrustVerdict.IsQualifiedClaim).</summary>
    private static bool TrustStoreLooksQualified(X509Certificate2 cert)
        => Pdf.TrustStore.Evaluate(cert.RawData).IsQualifiedClaim;

    private static bool LooksLikeBadPin(CryptographicException ex)
    {
        var msg = ex.Message.ToLowerInvariant();
        // Decided by message text alone, so a user cancelling the prompt also counts as a PIN
        // failure.
        return msg.Contains("pin") || msg.Contains("denied") || msg.Contains("cancelled");
    }
}
