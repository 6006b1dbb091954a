namespace WelveLio;

/// <summary>How the signing location is chosen.</summary>
public enum LocationMode
{
    /// <summary>
    /// NotSet is zero, so default(LocationMode) means no choice made.
    /// </summary>
    NotSet,
    Fixed,
    Current,
}
