namespace WelveLio.Pdf
{
    /// <summary>Discriminates the signing modes.</summary>
    public enum SignModeKind
    {
        /// <summary>
        /// Automatic is the zero value, so default(SignMode) is an automatic mode with page 0 and
        /// no rectangle.
        /// </summary>
        Automatic,
        Invisible,
        Placed,
    }

    /// <summary>
    /// <paramref name="Kind"/> selects the signing mode; <paramref name="Page"/> is
    /// the target page and <paramref name="Rect"/> the stamp rectangle, which is
    /// <see langword="null"/> for the automatic and invisible modes and set for a
    /// placed stamp.
    /// </summary>
    public readonly record struct SignMode(
        SignModeKind Kind,
        int Page = 0,
        StampRect? Rect = null
    )
    {
        public static SignMode Automatic => new(SignModeKind.Automatic);

        public static SignMode Invisible => new(SignModeKind.Invisible);

        /// <summary>
        /// The rect parameter is non-nullable, so a placed mode built here always carries a
        /// rectangle.
        /// </summary>
        public static SignMode Placed(int page, StampRect rect) =>
            new(SignModeKind.Placed, page, rect);
    }
}
