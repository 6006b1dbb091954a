namespace WelveLio;

/// <summary>Where the signature goes on the page.</summary>
public enum SignStyle
{
    /// <summary>
    /// Auto is zero, so an unset SignStyle means automatic placement.
    /// </summary>
    Auto,
    Place,
}
