/*
 * Tracks a Microsoft Store subscription add-on whose ID comes from the assembly metadata
 * "IxleTroStoreProduct". Restore reads the app licence and sets Active from that add-on, and
 * Purchase confirms the price with the user, starts the Store purchase and then calls Restore, so
 * Active changes only through Restore. Every Store call gets its context from Context, which
 * attaches the owner window so Store UI can appear.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;

namespace IxleTro.App;

// Verifies the native Microsoft Store add-on only; entitlement is never public.
internal sealed class StorePro
{
    private readonly string productId;
    private readonly Window owner;

    public StorePro(Window owner)
    {
        this.owner = owner;
        productId = typeof(StorePro).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "IxleTroStoreProduct")?.Value ?? "";
    }

    public bool Configured => !string.IsNullOrWhiteSpace(productId);
    /// <summary>
    /// Stays false until Restore runs and finds an active add-on licence.
    /// </summary>
    public bool Active { get; private set; }

    public async Task<string> Restore()
    {
        if (!Configured) return "Family Pro needs a Microsoft Store add-on ID.";
        var license = await Context().GetAppLicenseAsync();
        // Active becomes false when the add-on is absent from the licence as well as when it is
        // present but inactive.
        Active = license.AddOnLicenses.TryGetValue(productId, out var addOn) && addOn.IsActive;
        return Active ? "IxleTro Pro is active." : "No active Family Pro subscription was found.";
    }

    public async Task<string> Purchase()
    {
        if (!Configured) return "Family Pro needs a Microsoft Store add-on ID.";
        var context = Context();
        // Only Durable products are requested, and the listing must contain the configured ID with
        // at least one subscription SKU.
        var result = await context.GetAssociatedStoreProductsAsync(["Durable"]);
        if (result.ExtendedError is not null
            || !result.Products.TryGetValue(productId, out var product)
            || !product.Skus.Any(sku => sku.IsSubscription))
            return "The Family Pro subscription isn’t available in this Store listing.";
        var price = product.Price.FormattedPrice;
        if (MessageBox.Show(owner, $"Open Microsoft Store checkout for Family Pro ({price})?",
            "IxleTro Pro", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return "Purchase canceled.";
        var purchase = await product.RequestPurchaseAsync();
        // An already-owned subscription counts as success; either way, Restore decides the final
        // Active value and message.
        return purchase.Status is StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased
            ? await Restore()
            : "Microsoft Store did not complete the purchase.";
    }

    private StoreContext Context()
    {
        // Reading Package.Current makes the call fail early when the process has no package
        // identity.
        _ = Package.Current;
        var context = StoreContext.GetDefault();
        // Desktop apps must give the Store context a parent window handle, so the owner should
        // already have a window handle.
        InitializeWithWindow.Initialize(context, new WindowInteropHelper(owner).Handle);
        return context;
    }
}
