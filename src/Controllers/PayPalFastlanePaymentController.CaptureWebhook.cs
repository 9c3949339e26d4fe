/*
 * Processes PayPal capture webhooks for Fastlane orders. The payload is deserialized, matched to
 * an order through ResolveWebhookOrderAsync, recorded as a hidden order note and enriched with
 * processor details by the PayPal service. It is then acted on by lowercased status: completed
 * marks the order paid when the amount matches, pending forces the order to pending, and refunded
 * refunds it offline. A failure while adding payment details is logged and does not stop the
 * status handling.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Security;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Framework.Controllers;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Helpers;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

public partial class PayPalFastlanePaymentController : BasePaymentController
{
    private async Task ProcessCaptureWebhookAsync(string rawRequestString)
    {
        // Null-conditional access sends an empty body, or a payload without a resource, to the
        // null check below.
        var capture = JsonConvert.DeserializeObject<WebhookEventV2<CaptureWebhookResource>>(rawRequestString)?.Resource;

        if (capture == null)
        {
            if (_showDebugInfo)
                await InfoTrace("PayPal Fastlane webhook ignored - resource is null.");
            return;
        }

        if (_showDebugInfo)
        {
            await InfoTrace(
                $"PayPal Fastlane webhook received. ID: {capture.Id}, Status: {capture.Status}, CustomId: {capture.CustomId}");
        }

        var order = await ResolveWebhookOrderAsync(capture.CustomId, capture.InvoiceId);

        if (order == null)
        {
            if (_showDebugInfo)
                await InfoTrace($"PayPal Fastlane webhook: order not found for custom_id {capture.CustomId}");
            return;
        }

        await InsertOrderNoteAsync(order,
            $"PayPal Fastlane webhook received. " +
            $"Status: {capture.Status}. Details: {rawRequestString}");

        try
        {
            // The order is saved only when the service returns true. The related PayPal order id
            // is null when the payload has no supplementary data.
            if (await _payPalService.AddPaymentDetailsToOrderAsync(
                order,
                capture.ProcessorResponse,
                capture.SupplementaryData?.RelatedIds?.OrderId))
            {
                await _orderService.UpdateOrderAsync(order);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the status switch below still runs for
            // this webhook.
            await _logger.ErrorAsync(
                $"PayPal Fastlane webhook: failed to update order {order.Id}: {ex.Message}",
                ex);
        }

        // Lowercasing lets COMPLETED, PENDING and REFUNDED match the cases. Other statuses end
        // with just the note.
        var webhookStatus = capture.Status?.ToLowerInvariant();

        switch (webhookStatus)
        {
            case "completed":
                if (decimal.TryParse(
                        capture.Amount?.Value,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var capturedAmount))
                {
                    var (orderTotal, _) = await _payPalService.ConvertOrderAmountAsync(
                        order.OrderTotal,
                        _paypalPaymentSettings.SupportMultiCurrency,
                        order);

                    // Both amounts are rounded to two decimals. A capture of 10.004 matches a
                    // total of 10.00, but 10.01 does not; the mismatch is logged as an error and
                    // added as an order note without marking the order paid.
                    if (Math.Round(capturedAmount, 2) == Math.Round(orderTotal, 2))
                    {
                        if (_orderProcessingService.CanMarkOrderAsPaid(order))
                        {
                            order.CaptureTransactionId = capture.Id;
                            order.CaptureTransactionResult = capture.Status;
                            // The capture id and result are persisted before MarkOrderAsPaidAsync
                            // changes the payment status.
                            await _orderService.UpdateOrderAsync(order);

                            await _orderProcessingService.MarkOrderAsPaidAsync(order);

                            if (_showDebugInfo)
                                await InfoTrace($"PayPal Fastlane webhook: order {order.Id} marked as paid.");
                        }
                    }
                    else
                    {
                        var mismatchMessage =
                            $"PayPal Fastlane webhook: capture amount ({capturedAmount}) does not match " +
                            $"order total ({orderTotal}) for order {order.Id}.";

                        await _logger.ErrorAsync(mismatchMessage);
                        await InsertOrderNoteAsync(order, mismatchMessage);

                        if (_showDebugInfo)
                            await InfoTrace("Amount mismatch. " + mismatchMessage);
                    }
                }
                break;

            case "pending":
                // The stored result reads "<status>: <reason>". Without status details it ends in
                // ": " with nothing after.
                order.CaptureTransactionResult =
                    capture.Status
                    + ": "
                    + capture.StatusDetails?.Reason;
                order.OrderStatus = OrderStatus.Pending;
                await _orderService.UpdateOrderAsync(order);

                // After the order is forced to Pending, the order processing service re-evaluates
                // its status from the current payment and shipping state.
                await _orderProcessingService.CheckOrderStatusAsync(order);

                if (_showDebugInfo)
                    await InfoTrace($"PayPal Fastlane webhook: order {order.Id} is pending. Status: {capture.Status}");
                break;

            case "refunded":
                // The refund runs only when the order processing service allows an offline refund
                // of this order.
                if (_orderProcessingService.CanRefundOffline(order))
                {
                    await _orderProcessingService.RefundOfflineAsync(order);

                    if (_showDebugInfo)
                        await InfoTrace($"PayPal Fastlane webhook: order {order.Id} refunded offline.");
                }
                break;
        }
    }
}
