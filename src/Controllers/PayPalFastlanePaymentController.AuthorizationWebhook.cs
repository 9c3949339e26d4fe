/*
 * Handles PayPal authorization webhooks and supplies shipping-name and tax lookups for the
 * Fastlane checkout. HandleFastlaneWebhookResultAsync deserializes the raw body and finds the
 * order through ResolveWebhookOrderAsync. It writes the raw payload as a hidden order note, then
 * moves the order through nopCommerce's authorize, paid or void transitions according to the
 * lowercased status. Each transition is guarded by the order processing service's Can* checks, so
 * a repeated or late webhook does not apply a transition those checks reject. Debug traces are
 * written only when _showDebugInfo is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers
{
    public partial class PayPalFastlanePaymentController : BasePaymentController
    {
        /// <summary>
        /// Returns the given system name unless it is non-blank and matches no active shipping
        /// plugin for the current customer and store. In that case it returns the in-store pickup
        /// system name if that plugin is active. For example, an inactive name with pickup active
        /// yields the pickup name, and with neither active the input comes back unchanged.
        /// </summary>
        private async Task<string> GetShippingRateComputationMethodSystemNameIfInvalidAsync(string shippingRateComputationMethodSystemName)
        {
            // Blank or null input is returned as is, without loading any plugins.
            if (string.IsNullOrWhiteSpace(shippingRateComputationMethodSystemName))
                return shippingRateComputationMethodSystemName;

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var shippingRateComputationMethods = await _shippingPluginManager.LoadActivePluginsAsync(customer, store.Id);

            // Matching is case-insensitive, so "shipping.abc" and "Shipping.Abc" count as the same
            // plugin.
            if (shippingRateComputationMethods.Count(method => string.Equals(method.PluginDescriptor.SystemName, shippingRateComputationMethodSystemName, StringComparison.OrdinalIgnoreCase)) > 0)
                return shippingRateComputationMethodSystemName;

            if (shippingRateComputationMethods.Count(method => string.Equals(method.PluginDescriptor.SystemName, PayPalFastlaneDefaults.InStorePickupSystemName, StringComparison.OrdinalIgnoreCase)) > 0)
                return PayPalFastlaneDefaults.InStorePickupSystemName;

            return shippingRateComputationMethodSystemName;
        }

        private async Task<(decimal Total, SortedDictionary<decimal, decimal> TaxRates)> GetTaxAsync(IList<ShoppingCartItem> cart)
        {
            // The true argument includes the payment method additional fee in the taxed amount.
            // TaxRates maps each tax rate to the tax charged at that rate.
            return await _orderTotalCalculationService.GetTaxTotalAsync(cart, true);
        }

        private async Task HandleFastlaneWebhookResultAsync(string rawRequestString)
        {
            // A malformed body makes the deserializer throw. Only an empty body or a missing
            // resource reaches the early return below.
            var webhookEvent = JsonConvert.DeserializeObject<WebhookEventV2<AuthorizationWebhookResource>>(rawRequestString);
            var authorizationResource = webhookEvent?.Resource;
            if (authorizationResource == null)
            {
                if (!_showDebugInfo)
                    return;

                await InfoTrace($"{PayPalFastlaneDefaults.SystemName}. Webhook result without resource");
                return;
            }

            if (_showDebugInfo)
            {
                await InfoTrace(
                    $"{PayPalFastlaneDefaults.SystemName}. Webhook result. Id: {authorizationResource.Id}, Status: {authorizationResource.Status}, Custom id: {authorizationResource.CustomId}");
            }

            // Tries custom_id first, then invoice_id, as order GUIDs. Orders paid with another
            // payment method come back as null, so their webhooks stop here.
            var order = await ResolveWebhookOrderAsync(authorizationResource.CustomId, authorizationResource.InvoiceId);
            if (order == null)
            {
                if (_showDebugInfo)
                    await InfoTrace($"{PayPalFastlaneDefaults.SystemName}. Webhook result. Order was not found. Custom id: {authorizationResource.CustomId}");

                return;
            }

            // The note is written before any status change, so every matched webhook leaves an
            // audit entry even when no transition follows.
            await InsertOrderNoteAsync(order, $"Webhook result status: {authorizationResource.Status}, response: {rawRequestString}");

            // Lowercasing lets upper-case values such as CREATED match the cases. Any other status
            // ends with only the note written.
            switch (authorizationResource.Status?.ToLowerInvariant())
            {
                case "created":
                    // The amount is parsed with the invariant culture, so "20.00" reads the same
                    // under every server locale. A missing or unparsable amount skips
                    // authorization.
                    if (decimal.TryParse(authorizationResource.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var authorizationTotal))
                    {
                        var (orderTotalInCurrentCurrency, _) = await _payPalService.ConvertOrderAmountAsync(
                            order.OrderTotal,
                            _paypalPaymentSettings.SupportMultiCurrency,
                            order);
                        // Both sides are rounded to two decimals before comparing. 19.999 against
                        // a converted total of 20.001 gives 20.00 on each side and passes, while
                        // 19.98 against 20.00 fails and the order stays unauthorized.
                        if (Math.Round(authorizationTotal, 2) == Math.Round(orderTotalInCurrentCurrency, 2) && _orderProcessingService.CanMarkOrderAsAuthorized(order))
                        {
                            order.AuthorizationTransactionId = authorizationResource.Id;
                            order.AuthorizationTransactionResult = authorizationResource.Status;
                            // The transaction id and result are saved before
                            // MarkAsAuthorizedAsync, so they are stored with the order before its
                            // payment status changes.
                            await _orderService.UpdateOrderAsync(order);
                            await _orderProcessingService.MarkAsAuthorizedAsync(order);

                            if (_showDebugInfo)
                                await InfoTrace($"{PayPalFastlaneDefaults.SystemName}. Order #{order.Id}. Marked as authorized via Fastlane.");
                        }
                    }

                    break;

                case "captured":
                case "completed":
                case "partially_captured":
                    order.CaptureTransactionResult = authorizationResource.Status;
                    await _orderService.UpdateOrderAsync(order);
                    // Status is non-null here because a case matched. A partial capture records
                    // its result but never marks the order paid.
                    if (!authorizationResource.Status.Equals("partially_captured", StringComparison.OrdinalIgnoreCase) && _orderProcessingService.CanMarkOrderAsPaid(order))
                        await _orderProcessingService.MarkOrderAsPaidAsync(order);
                    if (_showDebugInfo)
                        await InfoTrace($"{PayPalFastlaneDefaults.SystemName}. Order #{order.Id}. Captured via Fastlane. Status: {authorizationResource.Status}");

                    break;

                case "voided":
                    // The transaction fields and the offline void are applied only when the order
                    // processing service allows an offline void for this order.
                    if (_orderProcessingService.CanVoidOffline(order))
                    {
                        order.AuthorizationTransactionId = authorizationResource.Id;
                        order.AuthorizationTransactionResult = authorizationResource.Status;
                        await _orderService.UpdateOrderAsync(order);
                        await _orderProcessingService.VoidOfflineAsync(order);

                        if (_showDebugInfo)
                            await InfoTrace($"{PayPalFastlaneDefaults.SystemName}. Order #{order.Id}. Marked as voided via Fastlane.");
                    }

                    break;
            }
        }
    }
}
