namespace WelveLio.Tokens;

using WelveLio.Crypto;

/// <summary>
/// The contact chip of the identity card. Slot detection says the reader holds a
/// contact-interface smart card. The holder's name comes from the signing
/// certificate the card releases without a PIN. ECDSA-P384 signing runs right here:
/// the signed attributes go in, the signature comes out, and no helper process has
/// to exist first.
/// </summary>
public sealed class CeiContactBackend : ITokenBackend
{
    public string Id => "cei.contact";
    public TokenKind Kind => TokenKind.CeiContact;

    // The cached holder identity depends on whether a contact card is present. Once
    // the card is removed, forget the cached holder and allow a fresh probe for the
    // next card.
    private bool _cardWasPresent;
    private bool _probeFailed;

    /// <summary>
    /// Runs on a worker thread because reader enumeration and the certificate probe block on PC/SC.
    /// With no card present the list is empty; with a card present it always holds one identity,
    /// named from the cached holder when one is known.
    /// </summary>
    public async Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync() =>
        await Task.Run(() =>
        {
            if (CeiContactSession.FirstPresentReader() is null)
            {
                // The cache is dropped only on the transition from present to absent, so repeated
                // polls with no card present do no extra work.
                if (_cardWasPresent)
                {
                    _cardWasPresent = false;
                    _probeFailed = false;
                    CeiHolder.Forget();
                }
                return Array.Empty<SigningIdentity>();
            }
            _cardWasPresent = true;
            // This reads the certificate at most once per inserted card. A failed probe is not
            // retried until the card is removed.
            ProbeHolderIfNeeded();
            // Until a holder name is known, the identity carries a generic name and a pending
            // status. The last argument is true in that case.
            var name = CeiHolder.Name ?? L10n.Get("token_cei_contact_name");
            return new[]
            {
                new SigningIdentity(
                    Id, name,
                    CeiHolder.Name is null ? L10n.Get("token_cei_contact_pending")
                                           : L10n.Get("token_cei_contact_ready"),
                    null, TokenKind.CeiContact, false, Id, CeiHolder.Name is null)
            };
        });

    public SigningDigest DigestKind(SigningIdentity identity) => SigningDigest.Sha384;

    /// <summary>
    /// The cached certificate is returned without touching the reader. Otherwise a read failure is
    /// logged and yields null rather than an exception.
    /// </summary>
    public async Task<byte[]?> CertificateAsync(SigningIdentity identity) =>
        CeiHolder.Certificate ?? await Task.Run(() =>
        {
            try { return CeiContactSession.ReadHolderCertificate(); }
            catch (Exception ex) { SignLog.Line($"[cei] certificate {ex.Message}"); return null; }
        });

    public async Task<TokenSignature> SignAuthenticatedAttributesAsync(
            byte[] signedAttrsSet, SigningIdentity identity, string pin)
    {
        // This only logs a warning; the attributes are hashed and signed as given. An empty array
        // also takes this path without indexing.
        if (signedAttrsSet.Length == 0 || signedAttrsSet[0] != 0x31)
            SignLog.Line("[cei] warning: signed attributes are not a DER SET");
        return await Task.Run(() => CeiContactSession.Sign(signedAttrsSet, pin));
    }

    /// <summary>
    /// Read the holder certificate once and cache it along with the name it carries.
    /// If that yields no name, do not probe again until the card is removed.
    /// </summary>
    private void ProbeHolderIfNeeded()
    {
        // One probe is allowed per card. A cached certificate or an earlier failure skips the
        // reader entirely.
        if (CeiHolder.Certificate is not null || _probeFailed) return;
        try
        {
            CeiHolder.Remember(CeiContactSession.ReadHolderCertificate());
            // A certificate that parses without a name counts as a failed probe, so an unnamed
            // card is not reread on every poll.
            if (CeiHolder.Name is null) _probeFailed = true;
        }
        catch (Exception ex) { SignLog.Line($"[cei] name probe {ex.Message}"); _probeFailed = true; }
    }
}
