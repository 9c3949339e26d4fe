/*
 * Handles PayPal sale webhook events. After signature verification, it reads the sale from the
 * event's resource, finds the order by invoice number and records the raw event as an order note.
 * It then either marks the order as paid or notes a decline. Sales that carry a billing agreement
 * ID or lack an invoice number are logged and dropped before any order lookup.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

/// <summary>
/// Represents a plugin controller
/// </summary>
public partial class PayPalFastlanePaymentController : BasePaymentController
{
    /// <summary>
    /// Nothing is returned. Every outcome is a log entry, an order note or an order update.
    /// </summary>
    public async Task ProcessWebhook(string rawRequestString)
    {
        // Unverified requests are ignored without logging.
        if (!await _apiClient.VerifyWebhookSignatureAsync(Request.Headers, _paypalPaymentSettings.WebhookId, rawRequestString))
            return;

        var webhookEvent = Newtonsoft.Json.JsonConvert.DeserializeObject<WebhookEvent>(rawRequestString);
        // The event is read twice: first as the generic envelope, then its Resource is turned back
        // into text and deserialized as a Sale.
        var sale = Newtonsoft.Json.JsonConvert.DeserializeObject<Sale>(webhookEvent.Resource.ToString());

        if (_showDebugInfo)
            await InfoTrace($"PayPal Fastlane webhook received for Order {sale.InvoiceNumber} - Status: {sale.State}");

        // A billing agreement ID takes priority over the invoice number. Such events are always
        // skipped with a warning, even when they also carry an invoice number.
        if (!string.IsNullOrEmpty(sale.BillingAgreementId))
        {
            await _logger.WarningAsync(
                $"PayPal Fastlane webhook skipped BillingAgreementId '{sale.BillingAgreementId}' because a BillingAgreementId-level lookup is not supported by the Fastlane Transactions Search API.");
        }
        else if (string.IsNullOrWhiteSpace(sale.InvoiceNumber))
        {
            if (_showDebugInfo)
                await InfoTrace("PayPal Fastlane webhook received without an invoice number; event ignored.");
        }
        else
        {
            // Only the invoice number is used to find the order; the second ID is passed as null.
            var order = await ResolveWebhookOrderAsync(sale.InvoiceNumber, null);
            if (order == null)
            {
                await _logger.ErrorAsync(
                    $"PayPal Fastlane webhook could not find Order {sale.InvoiceNumber}.");
                return;
            }

            // The note is written for every resolved order, whatever the state, and contains the
            // whole raw webhook body.
            await InsertOrderNoteAsync(order, $"PayPal Fastlane webhook received - Status: {sale.State}, Transaction Status: {rawRequestString}");

            // The state is compared in lower case, so "COMPLETED" and "Completed" both hit the
            // first case. Any other state, or a null one, gets only the note above.
            switch (sale.State?.ToLowerInvariant())
            {
                case "completed":
                    {
                        // If the total cannot be parsed, webhookTotal stays 0, and the comparison
                        // below fails for any order total that does not round to 0.
                        decimal.TryParse(sale.Amount?.Total, NumberStyles.Any, CultureInfo.InvariantCulture,
                            out var webhookTotal);
                        // The order total goes through the PayPal service conversion with the
                        // multi-currency setting, so it can be compared with the amount PayPal
                        // reports.
                        var orderTotal = (await _payPalService.ConvertOrderAmountAsync(order.OrderTotal,
                            _paypalPaymentSettings.SupportMultiCurrency, order)).amount;
    
                        // Both sides are rounded to two places before comparing, so 25.499 from
                        // the webhook matches an order total of 25.50.
                        if (Math.Round(webhookTotal, 2) == Math.Round(orderTotal, 2))
                        {
                            // The capture ID and state are saved on the order before it is marked
                            // paid. When the order cannot be marked paid, nothing on it changes.
                            if (_orderProcessingService.CanMarkOrderAsPaid(order))
                            {
                                order.CaptureTransactionId = sale.Id;
                                order.CaptureTransactionResult = sale.State;
                                await _orderService.UpdateOrderAsync(order);
                                await _orderProcessingService.MarkOrderAsPaidAsync(order);
                            }
                        }
                        else
                        {
                            var error =
                                $"PayPal Fastlane webhook amount mismatch. Webhook: {webhookTotal}, Order: {orderTotal}, Order ID: {order.Id}";
                            await _logger.ErrorAsync(error);   
                            await InsertOrderNoteAsync(order, error);
                        }
                        break;
                    }
                // A decline adds the FmfDetails name and description when present. It only writes
                // a note and an error log and leaves the order status as it is.
                case "denied":
                    {
                        var message =
                            $"PayPal Fastlane webhook - payment declined{(sale.FmfDetails != null ? $" ({sale.FmfDetails.Name}) {sale.FmfDetails.Description}" : "")}";
                        await InsertOrderNoteAsync(order, message);
                        await _logger.ErrorAsync($"PayPal Fastlane: {message}");
                        break;
                    }
            }
        }
    }
}
