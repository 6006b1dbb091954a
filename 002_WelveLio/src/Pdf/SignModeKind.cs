namespace WelveLio.Pdf;

/// <summary>
/// Automatic is listed first, so it is the zero default value.
/// </summary>
public enum SignModeKind
{
    Automatic,
    Invisible,
    Placed,
}
