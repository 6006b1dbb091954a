namespace WelveLio.Tokens;

/// <summary>
/// Finds every signing identity on every backend and keeps the selection -- the thing the UI and the
/// signing engine both ask "which one are we talking about?".
/// </summary>
public sealed class TokenBroker
{
    private readonly IReadOnlyList<ITokenBackend> _backends;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;

    public TokenBroker(IEnumerable<ITokenBackend>? backends = null)
    {
        // Backend order matters: identities are listed in this order, and the default selection is
        // the first token found.
        _backends = (backends ?? MakeBackends()).ToList();
    }

    public static IReadOnlyList<ITokenBackend> MakeBackends()
    {
        var list = new List<ITokenBackend>();
        // A PKCS#11 backend is added only when its library is installed.
        foreach (var p in new[] { Pkcs11Backend.SafeNet(), Pkcs11Backend.IdemiaCei() })
            if (p.LibraryExists) list.Add(p);
        list.Add(new CeiContactBackend());
        list.Add(new SmartCardBackend());
        list.Add(new WindowsCngBackend());
        return list;
    }

    public IReadOnlyList<SigningIdentity> Identities { get; private set; } = [];
    public SigningIdentity? Selected { get; private set; }
    public bool IsScanning { get; private set; }
    /// <summary>While set, scans are skipped.</summary>
    public bool HoldScans { get; set; }
    public event Action? Changed;

    public void Start()
    {
        Refresh();
        // Start already ran one scan, so the first timer tick comes 3 seconds later.
        _timer = new System.Threading.Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Refresh() => _ = RefreshAsync();

    public async Task ScanAsync()
    {
        await RefreshAsync();
        // Raised even when nothing changed, so a manual scan always refreshes its listeners.
        Changed?.Invoke();
    }

    public void Select(SigningIdentity identity)
    {
        // The selection is not checked against the list; a later scan keeps it only if it is still
        // found.
        Selected = identity;
        Changed?.Invoke();
    }

    public ITokenBackend? BackendFor(SigningIdentity identity) => _backends.FirstOrDefault(b => b.Id == identity.BackendId);

    private async Task RefreshAsync()
    {
        // A held scan leaves Identities and Selected as they were.
        if (HoldScans) return;
        IsScanning = true;
        var found = new List<SigningIdentity>();
        foreach (var backend in _backends)
        {
            // One failing backend is logged and skipped, so the others still contribute.
            try { found.AddRange(await backend.AvailableIdentitiesAsync()); }
            catch (Exception e) { SignLog.Line($"[broker] {backend.Id} {e.Message}"); }
        }
        // A card's certificate can also sit in the Windows certificate store (minidrivers install
        // it there). ONE card must be ONE identity: when a PKCS#11 identity is present, the ctk and
        // smartcard identities are dropped, and so is a CNG identity of a certificate on a PKCS#11
        // token (PKCS#11 ids end in the thumbprint).
        var onTokens = found.Where(i => i.BackendId.StartsWith("pkcs11.", StringComparison.Ordinal)).Select(i => "cng." + i.Id[(i.Id.LastIndexOf('.') + 1)..]).ToList();
        if (onTokens.Count > 0)
            found.RemoveAll(i => i.BackendId is "ctk" or "smartcard" || onTokens.Contains(i.Id));
        List<SigningIdentity> previous;
        lock (_gate) previous = Identities.ToList();
        // A NEWLY appeared token outranks a selection that is not a token. Mock, CNG and contactless
        // identities do not count as tokens here.
        var appeared = found.FirstOrDefault(i => IsUsbIdentity(i) && !previous.Contains(i));
        // Example: CNG selected and a token plugged in, so the token wins. If a token is selected
        // and a second appears, the first stays selected. A selection that has vanished falls back
        // to the first token, or null.
        var selectedNow = appeared is not null && (Selected is null || !IsUsbIdentity(Selected))
            ? appeared
            : (Selected is { } cur && found.Contains(cur) ? cur : found.FirstOrDefault(IsUsbIdentity));
        // Changed fires only when the list, its order or the selection differs.
        var unchanged = found.Count == previous.Count
                        && found.SequenceEqual(previous)
                        && Equals(selectedNow, Selected);
        Identities = found;
        Selected = selectedNow;
        IsScanning = false;
        if (!unchanged) Changed?.Invoke();
    }

    private static bool IsUsbIdentity(SigningIdentity identity) => identity.Kind is not (TokenKind.Mock or TokenKind.WindowsCng or TokenKind.CeiNfc);
}
