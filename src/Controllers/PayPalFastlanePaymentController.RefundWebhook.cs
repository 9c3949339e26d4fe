/*
 * Turns a verified, completed PayPal refund event into an offline refund of the matching
 * nopCommerce order. ProcessWebhookEventAsync checks the signature against the configured webhook
 * ID, deserializes the payload and resolves the order from the refund's custom and invoice IDs. It
 * then chooses between a partial and a full offline refund. Every rejection path only writes a
 * debug message through LogMessageAsync and returns without touching the order.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

public partial class PayPalFastlanePaymentController : BasePaymentController
{
    #region Webhook

    /// <summary>
    /// The same raw body string is used for signature verification and for deserialization, so the
    /// text that was checked is the text that gets processed.
    /// </summary>
    public async Task ProcessWebhookEventAsync(string rawRequestString)
    {
        // A failed verification ends processing silently, with no log entry and no change to any
        // order.
        if (!await _apiClient.VerifyWebhookSignatureAsync(Request.Headers, _paypalPaymentSettings.WebhookId, rawRequestString))
            return;

        // A null event or an event without a resource goes to the "Refund is empty" branch below.
        var webhookRefundEvent = JsonConvert.DeserializeObject<WebhookEventV2<RefundWebhookResource>>(rawRequestString);
        var refund = webhookRefundEvent?.Resource;
        if (refund is null)
        {
            if (_showDebugInfo)
                await LogMessageAsync("Refund processing error. Refund is empty.");
        }
        else
        {
            if (_showDebugInfo)
                await LogMessageAsync($"Processing refund: RefundID: {refund.Id}, Status: {refund.Status}, Order ID: {refund.CustomId}");

            //check refund status
            if (!refund.Status.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase))
            {
                if (_showDebugInfo)
                    await LogMessageAsync($"Refund processing error. Status is not 'COMPLETED' but {refund.Status}");
            }
            else
            {
                // Both the custom ID and the invoice ID are passed in. A null result is treated as
                // an order not submitted through this plugin.
                var order = await ResolveWebhookOrderAsync(refund.CustomId, refund.InvoiceId);

                //check a returned order
                if (order is null)
                {
                    if (_showDebugInfo)
                        await LogMessageAsync($"Refund processing error. Order isn't submitted by this plugin. Order ID={refund.CustomId}");
                }
                else if (order.PaymentStatus != PaymentStatus.Paid && order.PaymentStatus != PaymentStatus.PartiallyRefunded)
                {
                    if (_showDebugInfo)
                        await LogMessageAsync($"Order # {order.Id} can't be refunded. Payment status is {order.PaymentStatus}");
                }
                else if ((await _genericAttributeService.GetAttributeAsync<string>(order, PayPalFastlaneDefaults.RefundIds))?.Split(' ').Contains(refund.Id) == true)
                {
                    // The order's RefundIds attribute is split on single spaces. If this refund's
                    // ID is already in it, the event is skipped, so a redelivered webhook for the
                    // same refund does not refund twice.
                    if (_showDebugInfo)
                        await LogMessageAsync($"Refund {refund.Id} of order # {order.Id} is already recorded in nopCommerce.");
                }
                else
                {
                    // The full order total is the fallback when PayPal sends no amount or an
                    // amount that does not parse.
                    var refundAmount = order.OrderTotal;

                    // Parsing uses the invariant culture, so a value such as "12.50" reads the
                    // same whatever the server locale.
                    if (decimal.TryParse(refund.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var paypalRefundAmount))
                    {
                        refundAmount = paypalRefundAmount;
                        // With multi-currency on and a positive rate, the PayPal amount is divided
                        // by the order's currency rate and rounded to two places. For example,
                        // 50.00 at a rate of 1.25 gives 40.00, and 10.00 at a rate of 3 gives
                        // 3.33.
                        if (_paypalPaymentSettings.SupportMultiCurrency && order.CurrencyRate > decimal.Zero)
                            refundAmount = Math.Round(paypalRefundAmount / order.CurrencyRate, 2);
                    }

                    // A partial refund is made only when the amount is below the order total and
                    // the order service allows it. An amount equal to or above the total, or a
                    // refused partial refund, falls through to the full offline refund check.
                    if (refundAmount < order.OrderTotal && _orderProcessingService.CanPartiallyRefundOffline(order, refundAmount))
                    {
                        await _orderProcessingService.PartiallyRefundOfflineAsync(order, refundAmount);

                        await InsertOrderNoteAsync(order, $"The Order was partially refunded by PayPal Fastlane. Amount: {refundAmount}");

                        if (_showDebugInfo)
                            await LogMessageAsync($"Order # {order.Id} is partially refunded in nopCommerce. Amount: {refundAmount}");
                    }
                    else if (_orderProcessingService.CanRefundOffline(order))
                    {
                        // A full refund does not use refundAmount; the amount appears only in the
                        // order note. When neither kind of refund is allowed, nothing is changed
                        // or logged.
                        await _orderProcessingService.RefundOfflineAsync(order);

                        await InsertOrderNoteAsync(order, $"Order was refunded by PayPal Fastlane. Amount: {refundAmount}");

                        if (_showDebugInfo)
                            await LogMessageAsync($"Order # {order.Id} is refunded in nopCommerce.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logs the value to the nopCommerce log.
    /// </summary>
    /// <param name="message">Message text.</param>
    protected async Task LogMessageAsync(string message)
    {
        // The message is written only when debug output is on and the logger exists; otherwise it
        // is dropped.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }
    #endregion
}
