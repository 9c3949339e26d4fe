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
    /// Gets a request timeout in seconds
    /// </summary>
    public static int RequestTimeout => 10;

    /// <summary>
    /// Gets a payment request timeout in seconds
    /// </summary>
    public static int PaymentRequestTimeout => 60;

    #endregion
}
