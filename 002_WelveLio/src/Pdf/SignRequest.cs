namespace WelveLio.Pdf
{
    /// <summary>Named visual theme of the stamp.</summary>
    public enum StampTheme
    {
        /// <summary>
        /// Royal is the zero value, so a default StampTheme selects it; inserting a member above it
        /// changes that.
        /// </summary>
        Royal,
        Obsidian,
    }

    /// <summary>
    /// A request to sign the document at <paramref name="SourcePath"/>.
    /// <paramref name="Meta"/> is the optional stamp content and
    /// <paramref name="Theme"/> the named palette; <paramref name="DestinationPath"/>
    /// is the optional output path.
    /// </summary>
    public sealed record SignRequest(
        string SourcePath,
        SignMode Mode,
        SigningIdentity Identity,
        string Pin,
        StampMeta Meta,
        string Suffix,
        StampTheme Theme,
        string DestinationPath = null
    );
}
