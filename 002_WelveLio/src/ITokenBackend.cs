namespace WelveLio;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Hardware (or software) token backend.
/// </summary>
public interface ITokenBackend
{
    string Id { get; }
    TokenKind Kind { get; }
    Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync();
    /// <summary>
    /// The block is hashed with the digest DigestKind returns for the same identity, so a backend
    /// that changes one should change the other to match.
    /// </summary>
    Task<TokenSignature> SignAuthenticatedAttributesAsync(byte[] signedAttrsSet, SigningIdentity identity, string pin);
    /// <summary>The digest the provider hashes internally; SHA-256 by default.</summary>
    public SigningDigest DigestKind(SigningIdentity identity) => SigningDigest.Sha256;
    /// <summary>Leaf cert bytes; null by default.</summary>
    public Task<byte[]?> CertificateAsync(SigningIdentity identity) => Task.FromResult<byte[]?>(null);
}
