namespace WelveLio;

/// <summary>Signature algorithm of the signing key.</summary>
public enum SignatureAlgorithm
{
    /// <summary>
    /// RsaSha256 is zero, so it is the default(SignatureAlgorithm) value.
    /// </summary>
    RsaSha256,
    EcdsaSha256,
    EcdsaSha384,
}
