namespace WelveLio;

/// <summary>Digest used for the signed data.</summary>
public enum SigningDigest
{
    /// <summary>
    /// Sha256 is zero, so it is the default(SigningDigest) value.
    /// </summary>
    Sha256,
    Sha384,
}
