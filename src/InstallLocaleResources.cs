/*
 * Registers the plugin's English texts with nopCommerce's localization service and removes them
 * again. InstallAsync and UpdateAsync both write the whole dictionary through
 * AddOrUpdateLocaleResourceAsync: a key that already exists gets its text replaced, and a missing
 * key is added. UnInstallAsync deletes by name prefix, not by this list. All three resolve the
 * service from EngineContext.Current, so they work only after the host has created the engine
 * context.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalFastlane;

/// <summary>
/// Adds and removes the plugin's locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// An expression-bodied property, so every read builds a fresh dictionary. The keys use several
    /// different prefixes, so one UnInstallAsync call with a single prefix removes only the keys
    /// that start with it. The Licence.* keys must match the LicenseStatus member names, because
    /// the licence client builds "Plugins.Payments.PayPalFastlane.Licence.{status}" from the enum.
    /// ReceivingClientToken carries a {0} placeholder that callers fill when formatting.
    /// </summary>
    private static Dictionary<string, string> Resources => new()
    {
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.ClientId"] = "Client ID",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.ClientSecret"] = "Client secret",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.Domain"] = "Store domain",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.TransactMode"] = "Transaction mode",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.WebhookId"] = "Webhook ID",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.SupportMultiCurrency"] = "Support multi-currency",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.UseSandbox"] = "Use sandbox",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.AdditionalFeePercentage"] = "Additional fee. Use percentage",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.showDebugInfo"] = "Show debug info",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Payments.PayPalFastlane.StoreUrl"] = "Store URL",
        ["Admin.Plugins.MelveVo.PayPalFastlane.CreateWebhookFailed"] = "The webhook could not be created at PayPal.",
        ["Admin.Plugins.MelveVo.PayPalFastlane.DeleteWebhookFailed"] = "The webhook could not be deleted at PayPal.",
        ["MelveVo.FastlaneACDC.Shipping.Estimate.Desc"] = "Shipping is estimated from the address you entered.",
        ["Payment.PayPalFastlane.RefundCaptureMissing"] = "The order has no PayPal capture to refund.",
        ["Payment.PayPalFastlane.TokenResolveFailed"] = "The card payment token could not be found. Please enter your card again.",
        ["Plugins.Payments.MelveVo.PayPal.Fastlane.PaymentMethodDescription"] = "Pay by card with PayPal Fastlane",
        ["Plugins.Payments.PayPalFastlane.Error.ReceivingClientToken"] = "PayPal Fastlane: the client token could not be received: {0}",
        ["Plugins.Payments.PayPalFastlane.Error.General"] = "Something went wrong with your payment. Please try again.",
        ["Plugins.Payments.PayPalFastlane.Licence.Unregistered"] = "PayPal Fastlane is not registered. Enter a serial number on the configuration page.",
        ["Plugins.Payments.PayPalFastlane.Licence.Expired"] = "The PayPal Fastlane licence has expired.",
        ["Plugins.Payments.PayPalFastlane.Licence.TrialExpired"] = "The PayPal Fastlane trial period has ended.",
        ["Plugins.Payments.PayPalFastlane.Licence.BadProof"] = "The PayPal Fastlane licence could not be verified.",
        ["Plugins.Payments.PayPalFastlane.Licence.BadSerialNumber"] = "The PayPal Fastlane serial number was refused.",
        ["Plugins.Payments.PayPalFastlane.Licence.ContactToSupport"] = "The PayPal Fastlane licence server could not be reached. Please contact support."
    };

    public static async Task InstallAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Deletes every resource whose name starts with the given prefix, whether or not it appears in
    /// Resources, so the caller's prefix alone decides what goes.
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>
    /// Adds resources that a newer plugin version brings
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Re-running the install is enough here: existing keys are overwritten and new ones added.
        // Keys that are no longer in Resources stay in the database.
        await InstallAsync();
    }
}
