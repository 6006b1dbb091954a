using Windows.ApplicationModel;

namespace WelveLio.Win;

/// <summary>Un singur cod: distribuție .exe (site + update online) sau MSIX din Store (update de către Store).</summary>
public static class AppChannel
{
    public const string StorePackageName = "TorroRel.WelveLio";
    public const string StorePublisher = "CN=00000000-0000-0000-0000-000000000000";
    public const string StorePublisherDisplayName = "TorroRel";
    public const string StoreFamilyName = "TorroRel.WelveLio_PUBLISHER_ID";
    /// <summary>ID produs pe Store (WelveLio – PDF și webdocument).</summary>
    public const string StoreId = "STORE_PRODUCT_ID";
    public const string StoreProductUrl = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";
    public const string StoreProtocol = "ms-windows-store://pdp/?productid=" + StoreId;

    public static bool IsPackaged { get; }
    public static bool IsMicrosoftStore { get; }

    /// <summary>Actualizări de pe site (verificare + descărcare); în MSIX se ocupă Store.</summary>
    public static bool AllowsSiteUpdates => !IsPackaged;

    /// <summary>Panou control Windows; în Store gestiune din aplicația Store.</summary>
    public static bool AllowsSelfUninstall => !IsPackaged;

    /// <summary>Asociere .pdf / .webdocument și shell — doar build unpackaged.</summary>
    public static bool AllowsShellRegistration => !IsPackaged;

    static AppChannel()
    {
        IsMicrosoftStore = LooksLikeStore();
        IsPackaged = IsMicrosoftStore;
    }

    private static bool LooksLikeStore()
    {
        try
        {
            var pkg = Package.Current;
            var name = pkg.Id?.Name ?? "";
            var family = pkg.Id?.FamilyName ?? "";
            if (string.Equals(name, StorePackageName, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(family, StoreFamilyName, StringComparison.OrdinalIgnoreCase))
                return true;
            return pkg.SignatureKind == PackageSignatureKind.Store;
        }
        catch
        {
            return false;
        }
    }
}
