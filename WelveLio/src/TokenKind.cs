namespace WelveLio;

/// <summary>
/// The kind of device the certificate sits on.
/// </summary>
public enum TokenKind
{
    /// <summary>SafeNet token.</summary>
    SafeNet,

    /// <summary>IDPrime card.</summary>
    IdPrime,

    /// <summary>Electronic identity card, contact reader.</summary>
    CeiContact,

    /// <summary>Electronic identity card over NFC.</summary>
    CeiNfc,

    /// <summary>Any PKCS#11 module.</summary>
    GenericPkcs11,

    /// <summary>Certificates in the Windows user store with a CNG key.</summary>
    WindowsCng,

    /// <summary>Software test token.</summary>
    Mock
}
