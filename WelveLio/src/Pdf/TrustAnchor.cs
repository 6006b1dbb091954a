namespace WelveLio.Pdf;

/// <summary>
/// The trust anchors a signer's certificate chain may end in.
/// </summary>
public enum TrustAnchor
{
    /// <summary>
    /// CeiMai is zero, so an unset TrustAnchor value reads as CeiMai.
    /// </summary>
    CeiMai,
    CertSign,
    DigiSign,
    TransSped,
    EuTrusted,
    /// <summary>No recognised anchor.</summary>
    None,
}
