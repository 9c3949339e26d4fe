/*
 * Holds the values shown on and posted back from the plugin's admin configuration page. Most
 * settings come as a pair: the value itself and a matching _OverrideForStore flag, read against
 * ActiveStoreScopeConfiguration to tell a store-specific value from the shared default. WebhookId,
 * showDebugInfo, SerialNumber and StoreUrl have no such flag here, so this model carries only one
 * value for each of them. The last two properties carry licence details for display.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        #region Properties

        /// <summary>
        /// Identifier of the store scope the page is being edited for; the _OverrideForStore flags
        /// only have meaning relative to this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.ClientSecret")]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.Domain")]
        public string Domain { get; set; }
        public bool Domain_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Options for the transaction mode drop-down; this list is filled for display and is not
        /// itself a setting.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.WebhookId")]
        public string WebhookId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalFastlane.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Held as a string rather than a date, so any formatting of it is already done by whoever
        /// sets it.
        /// </summary>
        public string TrialPeriodEnd { get; set; }
        #endregion
    }
}
