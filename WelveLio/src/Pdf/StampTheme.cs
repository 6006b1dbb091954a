namespace WelveLio.Pdf;

/// <summary>
/// A visible-signature stamp is a named theme — a curated family of styles.
/// <see cref="Standard"/> is the default.
/// </summary>
public enum StampTheme
{
    /// <summary>Default theme.</summary>
    Standard,

    /// <summary>
    /// Values follow declaration order, so reordering changes any stored numbers.
    /// </summary>
    Initials,

    Certificate,

    Classic,

    Monoline,

    Notary,

    Executive,

    Autograph,

    Invisible,
}
