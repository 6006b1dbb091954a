namespace WelveLio.Pdf;

/// <summary>
/// Verdictul criptografic al lanțului semnatarului față de ancorele de trust
/// recunoscute, pentru a deduce tipul semnăturii din criptografie și nu din
/// autoritatea emitentului.
/// </summary>
public readonly record struct TrustVerdict(
    bool ChainValid,
    TrustAnchor? Anchor,
    string RootName,
    IReadOnlyList<string> ChainNames,
    TrustAnchor? ClaimedAnchor)
{
    /// <summary>
    /// With no valid chain and no anchors, IsQualifiedClaim is false and DisplayName is "".
    /// </summary>
    public static TrustVerdict Unknown { get; } = new(false, null, "", Array.Empty<string>(), null);

    /// <summary>Lanț valid până la root CA MAI/CEI recunoscut direct în trust store.</summary>
    public bool IsCei => ChainValid && Anchor == TrustAnchor.CeiMai;

    /// <summary>Certificatul pretinde calificare (lanț valid până la o ancoră recunoscută sau ancoră calificată pretinsă).</summary>
    public bool IsQualifiedClaim =>
        (ChainValid && Anchor is TrustAnchor ta && ta != TrustAnchor.None) ||
        (ClaimedAnchor ?? Anchor) is TrustAnchor c &&
            (c == TrustAnchor.CertSign || c == TrustAnchor.DigiSign || c == TrustAnchor.TransSped
                || c == TrustAnchor.EuTrusted);

    /// <summary>
    /// Only Anchor is named here, never ClaimedAnchor. A None or null anchor falls back to
    /// RootName.
    /// </summary>
    public string DisplayName => Anchor switch
    {
        TrustAnchor.CeiMai => "RO CEI MAI Root-CA",
        TrustAnchor.CertSign => "certSIGN",
        TrustAnchor.DigiSign => "DigiSign",
        TrustAnchor.TransSped => "Trans Sped",
        TrustAnchor.EuTrusted => L10n.Get("verify_trust_eutl_name"),
        _ => RootName
    };
}
