namespace WelveLio.Crypto;

/// <summary>
/// The CEI card holder, for the signature's visible text.
/// <para>The name is remembered once and kept for the signatures that follow.</para>
/// </summary>
public static class CeiHolder
{
    private static readonly object Gate = new();
    private static string? _name;
    private static byte[]? _certificate;

    public static string? Name
    {
        get { lock (Gate) return _name; }
    }

    /// <summary>
    /// The DER certificate last remembered.
    /// </summary>
    public static byte[]? Certificate
    {
        get { lock (Gate) return _certificate; }
    }

    /// <summary>
    /// The certificate as it came off the token.
    /// </summary>
    public static void Remember(byte[] certificateDer)
    {
        // Parsing runs before the lock, so the lock covers only the assignments.
        var name = X509Identity.Parse(certificateDer)?.CommonName is { } cn
            ? DisplayName(cn) : "";
        lock (Gate)
        {
            // The certificate is replaced even when the name is kept, so Name may come from an
            // earlier certificate or a typed name.
            _certificate = certificateDer;
            // A certificate whose subject has no CN leaves the name alone.
            if (!string.IsNullOrEmpty(name))
                _name = name;
        }
    }

    /// <summary>A name typed in by the holder.</summary>
    public static void Remember(string name)
    {
        // A blank name is ignored rather than clearing the remembered one.
        var n = DisplayName(name);
        if (!string.IsNullOrEmpty(n))
            lock (Gate) _name = n;
    }

    public static void Forget()
    {
        lock (Gate)
        {
            _name = null;
            _certificate = null;
        }
    }

    /// <summary>
    /// "LASTNAME,FIRSTNAME (Semnare)" is shown the way it is read,
    /// "FIRSTNAME LASTNAME".
    /// </summary>
    public static string DisplayName(string commonName)
    {
        var cn = commonName.Trim();
        // Each suffix is matched case-insensitively and removed at most once.
        foreach (var suffix in new[] { " (Semnare)", " (Signature)", " (SEMNARE)" })
        {
            if (cn.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                cn = cn[..^suffix.Length].Trim();
        }
        if (cn.Contains(','))
        {
            // Splitting at the first comma keeps later commas in the first-name part. "A,B"
            // becomes "B A", while "A," stays unchanged.
            var parts = cn.Split(',', 2);
            var last = parts[0].Trim();
            var first = parts[1].Trim();
            if (first.Length > 0 && last.Length > 0) return $"{first} {last}";
        }
        return cn;
    }

    public static string? CommonName(byte[] certificateDer)
        => X509Identity.Parse(certificateDer)?.CommonName;
}
