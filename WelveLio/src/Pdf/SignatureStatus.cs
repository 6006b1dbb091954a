namespace WelveLio.Pdf;

/// <summary>Verification verdict of one signature.</summary>
public enum SignatureStatus
{
    /// <summary>Signature intact.</summary>
    Valid,

    /// <summary>The signature is cryptographically broken.</summary>
    Invalid,

    /// <summary>Can't decide.</summary>
    Unknown,
}
