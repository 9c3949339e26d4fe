using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayPalFastlane;

/// <summary>
/// Represents the settings of the PayPal Fastlane payment plugin
/// </summary>
public class PayPalFastlaneSettings : ISettings
{
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    /// <summary>
    /// Gets or sets the merchant domain that Fastlane client tokens are issued for
    /// </summary>
    public string Domain { get; set; }

    public TransactMode TransactMode { get; set; }

    public string WebhookId { get; set; }

    public bool UseSandbox { get; set; }

    public bool SupportMultiCurrency { get; set; }

    public decimal AdditionalFee { get; set; }

    public bool AdditionalFeePercentage { get; set; }

    public bool showDebugInfo { get; set; }

    public string SerialNumber { get; set; }
}
