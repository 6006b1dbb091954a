using System.Security.Cryptography.X509Certificates;

namespace WelveLio;

public sealed record SigningIdentity(
    string            Id,
    string            CommonName,
    string            Issuer,
    DateTime?         ValidUntil,
    TokenKind         Kind,
    bool              IsQualified,
    string            BackendId,
    bool              IsPlaceholder = false);

/// <summary>
/// Record equality compares the byte arrays by reference, so two signatures with identical bytes
/// are not equal.
/// </summary>
public sealed record TokenSignature(
    byte[]            CmsOrRaw,
    byte[]            CertificateDer,
    IReadOnlyList<byte[]> ChainDer,
    SignatureAlgorithm    Algorithm);

public interface ITokenBackend
{
    string    Id { get; }
    TokenKind Kind { get; }

    Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync();

    /// <summary>
    /// signedAttrsSet is exactly the data the signature must cover. TokenSignatureCheck.Require
    /// verifies against the same bytes.
    /// </summary>
    Task<TokenSignature> SignAuthenticatedAttributesAsync(
        byte[] signedAttrsSet,
        SigningIdentity identity,
        string pin);

    /// <summary>
    /// The digest a signature from this identity is made over. Defaults to SHA-256.
    /// </summary>
    SigningDigest DigestKind(SigningIdentity identity) => SigningDigest.Sha256;

    /// <summary>
    /// The signing certificate as DER, or null when the backend does not supply it.
    /// </summary>
    Task<byte[]?> CertificateAsync(SigningIdentity identity)
        => Task.FromResult<byte[]?>(null);
}

/// <summary>
/// A token backend failure, with the kind of failure and, for a wrong PIN, the attempts left
/// if the device said how many.
/// </summary>
public sealed class TokenException : Exception
{
    public TokenErrorKind Kind { get; }
    public int? RetriesLeft { get; }

    public TokenException(TokenErrorKind kind, string message, int? retriesLeft = null)
        : base(message) { Kind = kind; RetriesLeft = retriesLeft; }

    public static TokenException NotFound()
        => new(TokenErrorKind.NotFound, L10n.Get("error_noToken"));

    /// <summary>
    /// This formats with string.Format, not L10n.Format, so a bound "error_pinWrong_count" text
    /// must use {0}. A %d there stays literal.
    /// </summary>
    public static TokenException PinWrong(int? left = null)
        => left is { } n
            ? new(TokenErrorKind.PinIncorrect, string.Format(L10n.Get("error_pinWrong_count"), n), n)
            : new(TokenErrorKind.PinIncorrect, L10n.Get("error_pinWrong"));

    public static TokenException Blocked() => new(TokenErrorKind.Blocked, L10n.Get("error_pinBlocked"));

    /// <summary>
    /// Always reports one retry left, whatever the device said.
    /// </summary>
    public static TokenException LastTry()
        => new(TokenErrorKind.LastTry, L10n.Get("pin_lastTry_message"), retriesLeft: 1);
}

/// <summary>
/// A one-shot allowance for the last PIN attempt.
/// </summary>
public static class LastPinAttempt
{
    /// <summary>
    /// Only ever 0 or 1. The Interlocked exchange makes Take atomic, so when two callers race, at
    /// most one gets true. Calling Allow twice still grants just one attempt.
    /// </summary>
    private static int _allowed;

    /// <summary>The user has agreed. This one attempt may be made.</summary>
    public static void Allow() => Interlocked.Exchange(ref _allowed, 1);

    /// <summary>Withdraw any allowance given before.</summary>
    public static void Reset() => Interlocked.Exchange(ref _allowed, 0);

    /// <summary>
    /// Spend the allowance. True only once after <see cref="Allow"/>, false otherwise.
    /// </summary>
    public static bool Take() => Interlocked.Exchange(ref _allowed, 0) == 1;
}

/// <summary>
/// Checks a signature a card produced before the signer uses it.
/// </summary>
public static class TokenSignatureCheck
{
    /// <summary>
    /// Whether <paramref name="certificateDer"/> verifies <paramref name="signature"/> over
    /// the signedAttrs set, with the matching algorithm. False on empty input or a
    /// cryptographic error.
    /// </summary>
    public static bool Matches(
        byte[] certificateDer, byte[] signedAttrsSet, byte[] signature, SignatureAlgorithm algorithm)
    {
        // Empty input fails before the certificate is parsed.
        if (certificateDer.Length == 0 || signedAttrsSet.Length == 0 || signature.Length == 0) return false;
        try
        {
            using var cert = new X509Certificate2(certificateDer);
            // Only RsaSha256 takes the RSA path. Every other algorithm value is checked as ECDSA,
            // with SHA-384 only for EcdsaSha384 and SHA-256 otherwise.
            if (algorithm == SignatureAlgorithm.RsaSha256)
            {
                using var rsa = cert.GetRSAPublicKey();
                // A certificate without an RSA key gives false rather than an exception.
                return rsa != null
                    && rsa.VerifyData(signedAttrsSet, signature,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            }
            using var ec = cert.GetECDsaPublicKey();
            if (ec == null) return false;
            var digest = algorithm == SignatureAlgorithm.EcdsaSha384
                ? System.Security.Cryptography.HashAlgorithmName.SHA384
                : System.Security.Cryptography.HashAlgorithmName.SHA256;
            // Either encoding of the same ECDSA signature is accepted: fixed-length r||s or a DER
            // SEQUENCE.
            return ec.VerifyData(signedAttrsSet, signature, digest,
                       System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                || ec.VerifyData(signedAttrsSet, signature, digest,
                       System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>
    /// Returns the same instance when it verifies. Otherwise it logs, only while recording, and
    /// throws SigningFailed, so an unverified signature never reaches the caller.
    /// </summary>
    public static TokenSignature Require(TokenSignature result, byte[] signedAttrsSet, string source)
    {
        if (Matches(result.CertificateDer, signedAttrsSet, result.CmsOrRaw, result.Algorithm))
            return result;

        SignLog.Line("[" + source + "] token reply does not verify against the certificate; not used");
        throw new TokenException(TokenErrorKind.SigningFailed,
            "The card produced a signature that does not match its certificate.");
    }
}
