/*
 * Small helpers shared by the controller's checkout actions and webhook handlers: price formatting
 * in the customer's working currency, webhook order lookup, localized text lookup and Base64
 * encoding.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure;
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Checkout;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers
{
    public partial class PayPalFastlanePaymentController : BasePaymentController
    {
        /// <summary>
        /// Converts an amount held in the primary store currency to the working currency, then
        /// formats it with the currency sign through the shipping-specific formatter.
        /// </summary>
        private async Task<string> FormatShippingPriceAsync(decimal price)
        {
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            var displayPrice = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, workingCurrency);

            return await _priceFormatter.FormatShippingPriceAsync(displayPrice, true);
        }

        /// <summary>
        /// Looks up the order by the custom id GUID first. It falls back to the invoice id when the
        /// custom id is blank, not a GUID or matches no order. Any order whose payment method
        /// system name differs from this plugin's, compared case-insensitively, is treated as not
        /// found.
        /// </summary>
        private async Task<Order> ResolveWebhookOrderAsync(string customId, string invoiceId)
        {
            Order order = null;

            if (!string.IsNullOrWhiteSpace(customId) && Guid.TryParse(customId, out var orderGuid))
                order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order == null && !string.IsNullOrWhiteSpace(invoiceId) && Guid.TryParse(invoiceId, out var invoiceGuid))
                order = await _orderService.GetOrderByGuidAsync(invoiceGuid);

            if (order == null || !PayPalFastlaneDefaults.SystemName.Equals(order.PaymentMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
                return null;

            return order;
        }

        private async Task<string> ReadShippingResourceAsync()
        {
            return await _localizationService.GetResourceAsync("MelveVo.FastlaneACDC.Shipping.Estimate.Desc");
        }

        private async Task<string> GetErrorMessageAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.PayPalFastlane.Error.General");
        }

        private Task<string> GetBase64EncodedStringAsync(string text)
        {
            // A null input is encoded as an empty string instead of throwing. The text is turned
            // into UTF-8 bytes before Base64 encoding.
            return Task.FromResult(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
