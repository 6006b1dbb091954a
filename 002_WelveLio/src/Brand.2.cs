namespace WelveLio;

/// <summary>
/// One place for the brand strings engraved in the binary.
/// </summary>
public static class Brand
{
    /// <summary>
    /// These constants are baked into the binary at compile time.
    /// </summary>
    public const string DisplayName = "WelveLio";
    public const string LegalEntity = "TORROREL SRL";
    public const string WebsiteHost = "sign-portal.example";
    public const string BundleIdentifier = "ro.torrorel.signer";
    public const string Version = "1.0.0";
    public const string Build = "78";
    public const string Channel = "appstore";
    /// <summary>
    /// For example: "WelveLio · TORROREL SRL".
    /// </summary>
    public static string AboutLine => $"{DisplayName} · {LegalEntity}";

    public static Uri WebsiteUrl => new("https://" + WebsiteHost);
    /// <summary>
    /// The trailing slash is needed so that relative paths resolved against this URI land under
    /// /api/v1/.
    /// </summary>
    public static Uri ApiBaseUrl => new($"https://{WebsiteHost}/api/v1/");
}
