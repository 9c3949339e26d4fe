using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Payments.PayPalFastlane;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class PayPalFastlaneDefaults
{
    #region Properties

    /// <summary>
    /// Gets a payment token
    /// </summary>
    public static string PaymentToken => "PaymentToken";

    /// <summary>
    /// Gets a PayPal order ID
    /// </summary>
    public static string PaypalOrderId => "PayPalOrderId";

    /// <summary>
    /// Gets a PayPal Fastlane email address
    /// </summary>
    public static string FastlaneEmail => "FastlaneEmail";

    /// <summary>
    /// Gets a name of custom value for AVS result
    /// </summary>
    public static string AvsResultCustomValue => "AvsResult";

    /// <summary>
    /// Gets a name of custom value for CVV2 result
    /// </summary>
    public static string Cvv2ResultCustomValue => "Cvv2Result";

    /// <summary>
    /// Gets a name of custom value for 'paid_with' parameter
    /// </summary>
    public static string PaidWithCustomValue => "PaidWith";

    /// <summary>
    /// Gets a name of custom value for 'payer_account_id' parameter
    /// </summary>
    public static string PayerAccountCustomValue => "PayerAccount";

    /// <summary>
    /// Gets a name of the order's attribute that holds the ids of the PayPal refunds made in the shop
    /// </summary>
    public static string RefundIds => "PayPalFastlaneRefundIds";

    /// <summary>
    /// Gets a request timeout in seconds
    /// </summary>
    public static int RequestTimeout => 10;

    /// <summary>
    /// Gets a payment request timeout in seconds
    /// </summary>
    public static int PaymentRequestTimeout => 60;

    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "Payments.PayPalFastlane";

    /// <summary>
    /// Gets the system name of the nopCommerce pickup in store provider
    /// </summary>
    public static string InStorePickupSystemName => "Pickup.PickupInStore";

    /// <summary>
    /// Gets the keys of the order notes that the webhook handlers write
    /// </summary>
    public const string Capture = "Capture";
    public const string Auth = "Auth";
    public const string PartialRefund = "PartialRefund";

    private static readonly Dictionary<string, string> _texts = new()
    {
        [Capture] = "PayPal Fastlane webhook: the capture is completed.",
        [Auth] = "PayPal Fastlane webhook: the payment is authorized.",
        [PartialRefund] = "PayPal Fastlane webhook: the payment is refunded."
    };

    /// <summary>
    /// Gets the order note text of a key in a language (English texts only)
    /// </summary>
    public static string GetText(Language language, string key)
    {
        return _texts.TryGetValue(key, out var text) ? text : key;
    }

    #endregion
}
