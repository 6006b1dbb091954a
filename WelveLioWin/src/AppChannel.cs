using System;

namespace WelveLio.Win;

/// <summary>How this build was installed. One codebase, two channels: the Store package and
/// the registered sideload build.</summary>
public static class AppChannel
{
    /// <summary>identity.name from the Store manifest.</summary>
    public const string StorePackageName = "TorroRel.WelveLio";

    /// <summary>publisher from the same manifest.</summary>
    public const string StorePublisher = "CN=00000000-0000-0000-0000-000000000000";

    /// <summary>The Store's publisher display name.</summary>
    public const string StorePublisherDisplayName = "TorroRel";

    /// <summary>familyName of the Store package: the package name followed by the publisher
    /// hash.</summary>
    public const string StoreFamilyName = "TorroRel.WelveLio_0000000000000";

    /// <summary>The Partner Center product ID.</summary>
    public const string StoreId = "STORE_PRODUCT_ID";

    /// <summary>Public buyer page on apps.microsoft.com.</summary>
    public const string StoreProductUrl = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

    /// <summary>The Microsoft Store protocol link to the product page.</summary>
    public const string StoreProtocol = $"ms-windows-store://pdp/?productid={StoreId}";

    /// <summary>True for a package that identifies as the Store's, false for a loose EXE (the
    /// registered sideload case). Evaluated once: package identity does not change for the
    /// life of the process.</summary>
    public static bool IsPackaged { get; }

    /// <summary>True for a package that identifies as the Microsoft Store's.</summary>
    public static bool IsMicrosoftStore { get; }

    /// <summary>Self-update only exists on the registered sideload channel.</summary>
    public static bool AllowsSiteUpdates => !IsPackaged;

    /// <summary>Self-delete is only real for the sideload EXE. A packaged install is removed
    /// by its store, not by this app.</summary>
    public static bool AllowsSelfUninstall => !IsPackaged;

    /// <summary>Shell registration writes to the user registry, which only the sideload EXE
    /// does.</summary>
    public static bool AllowsShellRegistration => !IsPackaged;

    /// <summary>
    /// This runs once, before the first use of any member, so the channel is fixed for the process.
    /// </summary>
    static AppChannel()
    {
        IsMicrosoftStore = LooksLikeStore();
        // IsPackaged mirrors IsMicrosoftStore, so a package not recognised as the Store's counts
        // as unpackaged here and gets site updates, self-uninstall and shell registration.
        IsPackaged = IsMicrosoftStore;
    }

    private static bool LooksLikeStore()
    {
        try
        {
            // A process without package identity throws here, and the catch reports it as not
            // Store.
            var package = Windows.ApplicationModel.Package.Current;
            var name = package.Id?.Name ?? "";
            var family = package.Id?.FamilyName ?? "";
            // Any one of the three checks is enough: the exact package name, the family name, or a
            // Store signature.
            if (string.Equals(name, StorePackageName, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(family, StoreFamilyName, StringComparison.OrdinalIgnoreCase)) return true;
            return package.SignatureKind == Windows.ApplicationModel.PackageSignatureKind.Store;
        }
        catch { return false; }
    }
}
