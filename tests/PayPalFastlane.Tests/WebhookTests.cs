/*
 * Tests the webhook path end to end. Each test creates a webhook through the configuration page's
 * createwebhook button and acts at PayPal through the fixture's client. It then has PayPal resend
 * the stored event to the store's listener and checks the order, its notes and its payment status.
 * xUnit builds a new instance per test, so InitializeAsync and DisposeAsync create and delete one
 * webhook around every test. Unsigned or forged bodies, whether sent to the listener or to the
 * public actions, must leave orders unchanged.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using MelveVo.Plugin.Payments.PayPalFastlane;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>
/// Webhook events sent by the PayPal stand-in to the webhook created on the configuration page, and the public
/// webhook actions. Each test acts at PayPal as the merchant would, then has the stand-in send the event.
/// </summary>
[Collection("store")]
public class WebhookTests : IAsyncLifetime
{
    private const string Listen = "/Plugins/FNS_PayPalFastLane/Controllers/WebhookListen";
    private readonly StoreFixture _store;
    private readonly Shopper _admin;
    /// <summary>
    /// This is set in InitializeAsync and released in DisposeAsync, because getting it is
    /// asynchronous and cannot happen in the constructor.
    /// </summary>
    private HttpClient _payPal;

    public WebhookTests(StoreFixture store)
    {
        _store = store;
        _admin = new Shopper(store);
    }

    private static FormUrlEncodedContent Button(string name) => Shopper.Form((name, ""));

    public async Task InitializeAsync()
    {
        _payPal = await _store.PayPalApiAsync();
        await _admin.Client.PostAsync("/Admin/PayPalFastlaneSettings/Configure", Button("createwebhook"));
        // Without a saved WebhookId the listener does nothing, as the first test shows, so setup
        // stops here if creation failed.
        Assert.False(string.IsNullOrEmpty((await _store.LoadSettingAsync<PayPalFastlaneSettings>()).WebhookId));
    }

    public async Task DisposeAsync()
    {
        await _admin.Client.PostAsync("/Admin/PayPalFastlaneSettings/Configure", Button("deletewebhook"));
        _payPal.Dispose();
    }

    /// <summary>
    /// Orders hold only product 2, so the quantity sets the total. Quantity 2 gives a total other
    /// than the 10.00 captured below, and 60 is used for the pending-review case.
    /// </summary>
    private async Task<Order> PlaceOrderAsync(int quantity = 1)
    {
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(2, quantity);
        await shopper.ShipAsync();
        var (response, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync());
        Assert.True((bool)response["success"], (string)response["error"]);
        return order;
    }

    /// <summary>A merchant's call at PayPal; returns the payment object PayPal answered with</summary>
    private async Task<JObject> AtPayPalAsync(string path, object body = null)
    {
        var response = await _payPal.PostAsync(path, JsonContent.Create(body ?? new { }));
        // The body is passed as the failure message so a PayPal error shows in the test output.
        // Reading it a second time works because the content is buffered.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var text = await response.Content.ReadAsStringAsync();
        // Some calls answer with an empty body, which gives null.
        return text.Length == 0 ? null : JObject.Parse(text);
    }

    /// <summary>Has the stand-in send the event it keeps for a payment again, now; returns the event</summary>
    private async Task<JObject> SendEventAsync(string eventType, string resourceId)
    {
        var events = JObject.Parse(await _payPal.GetStringAsync("/v1/notifications/webhooks-events"));
        // Picks the first stored event of that type whose resource ID matches. Captures and
        // refunds are matched by their own IDs, not by the order's.
        var webhookEvent = (JObject)events["events"].First(e => (string)e["event_type"] == eventType && (string)e["resource"]["id"] == resourceId);
        var sent = await AtPayPalAsync($"/v1/notifications/webhooks-events/{webhookEvent["id"]}/resend");
        // Exactly one delivery answered 200, so the listener had accepted the event before the
        // test checks the order.
        Assert.Equal(200, (int)sent["delivery_statuses"].Single());
        return webhookEvent;
    }

    private IList<string> Notes(Order order)
    {
        var data = _store.Data;
        return data.Where(data.OrderNotes, n => n.OrderId == order.Id).Select(n => n.Note).ToList();
    }

    private Task<HttpResponseMessage> PostWebhookAsync(string body, params (string Name, string Value)[] headers)
    {
        // Headers go on the request rather than the content, which is where the PAYPAL-
        // transmission headers are read from.
        var request = new HttpRequestMessage(HttpMethod.Post, Listen) { Content = new StringContent(body) };
        foreach (var (name, value) in headers)
            request.Headers.Add(name, value);
        return _admin.Client.SendAsync(request);
    }

    [Fact]
    public async Task Without_a_webhook_id_the_listener_answers_ok_and_does_nothing()
    {
        // With an empty WebhookId, the listener answers 200 even to a bare body without processing
        // it.
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.WebhookId = "");

        Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync("{\"resource_type\":\"capture\"}")).StatusCode);
    }

    [Fact]
    public async Task Events_without_a_transmission_id_or_with_a_bad_signature_are_refused()
    {
        // An empty body has no transmission ID and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostWebhookAsync("{}")).StatusCode);
        var order = await PlaceOrderAsync();
        var forged = new JObject
        {
            ["id"] = "WH-FORGED", ["resource_type"] = "capture", ["event_type"] = "PAYMENT.CAPTURE.COMPLETED",
            ["resource"] = new JObject { ["id"] = "X", ["status"] = "COMPLETED", ["custom_id"] = order.OrderGuid.ToString(), ["amount"] = new JObject { ["value"] = order.OrderTotal } }
        };

        // The forged event names a real order GUID and its exact total, so only the bad signature
        // keeps it from paying the order.
        var response = await PostWebhookAsync(forged.ToString(), ("PAYPAL-TRANSMISSION-ID", Guid.NewGuid().ToString()), ("PAYPAL-TRANSMISSION-SIG", "forged"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
    }

    [Fact]
    public async Task Capture_completed_at_paypal_pays_the_order()
    {
        var order = await PlaceOrderAsync();
        var capture = await AtPayPalAsync($"/v2/payments/authorizations/{order.AuthorizationTransactionId}/capture");

        await SendEventAsync("PAYMENT.CAPTURE.COMPLETED", (string)capture["id"]);

        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(((string)capture["id"], "COMPLETED"), (order.CaptureTransactionId, order.CaptureTransactionResult));
        Assert.Contains(Notes(order), n => n.StartsWith("PayPal Fastlane webhook received. Status: COMPLETED."));
    }

    [Fact]
    public async Task Capture_of_another_amount_leaves_a_note_and_the_status()
    {
        // Quantity 2 makes the order total differ from the 10.00 captured, so the event adds a
        // mismatch note and the order stays Authorized.
        var order = await PlaceOrderAsync(2);
        var capture = await AtPayPalAsync($"/v2/payments/authorizations/{order.AuthorizationTransactionId}/capture",
            new { amount = new { currency_code = "USD", value = "10.00" } });

        await SendEventAsync("PAYMENT.CAPTURE.COMPLETED", (string)capture["id"]);

        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Contains(Notes(order), n => n == $"PayPal Fastlane webhook: capture amount (10.00) does not match order total ({order.OrderTotal}) for order {order.Id}.");
    }

    [Fact]
    public async Task Capture_pending_review_keeps_the_order_pending()
    {
        // The capture of this large order comes back held for review. The PENDING event must keep
        // the order Pending and Authorized while recording the reason.
        var order = await PlaceOrderAsync(60);
        var capture = await AtPayPalAsync($"/v2/payments/authorizations/{order.AuthorizationTransactionId}/capture");

        await SendEventAsync("PAYMENT.CAPTURE.PENDING", (string)capture["id"]);

        Assert.Equal(("PENDING: PENDING_REVIEW", OrderStatus.Pending, PaymentStatus.Authorized),
            (order.CaptureTransactionResult, order.OrderStatus, order.PaymentStatus));
    }

    [Fact]
    public async Task Authorization_created_authorizes_a_pending_order_and_voided_voids_it()
    {
        var order = await PlaceOrderAsync();
        // Setting the status on this instance changes what the host sees, so the CREATED event
        // finds a pending order to authorize.
        order.PaymentStatus = PaymentStatus.Pending; // the order still waits for its authorization

        await SendEventAsync("PAYMENT.AUTHORIZATION.CREATED", order.AuthorizationTransactionId);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Contains(Notes(order), n => n.StartsWith("Webhook result status: CREATED"));

        await AtPayPalAsync($"/v2/payments/authorizations/{order.AuthorizationTransactionId}/void");
        await SendEventAsync("PAYMENT.AUTHORIZATION.VOIDED", order.AuthorizationTransactionId);
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
    }

    [Fact]
    public async Task Refunds_at_paypal_refund_the_order_partly_or_in_full_and_one_made_in_the_shop_only_once()
    {
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.TransactMode = TransactMode.AuthorizeAndCapture);
        var partly = await PlaceOrderAsync();
        var full = await PlaceOrderAsync();
        var inShop = await PlaceOrderAsync();

        // A refund made from the admin page also produces a PAYMENT.CAPTURE.REFUNDED event at
        // PayPal. Delivering that event must not count the 5.00 twice, so RefundedAmount stays 5.
        await _admin.OrderActionAsync(inShop, "partialrefund", "5.00");
        var events = JObject.Parse(await _payPal.GetStringAsync("/v1/notifications/webhooks-events"))["events"];
        // The test never saw the shop's refund ID, so its event is found through the capture ID in
        // related_ids, and Last takes the newest such event.
        await SendEventAsync("PAYMENT.CAPTURE.REFUNDED", (string)events.Last(e => (string)e.SelectToken("resource.supplementary_data.related_ids.capture_id") == inShop.CaptureTransactionId)["resource"]["id"]);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 5m), (inShop.PaymentStatus, inShop.RefundedAmount));

        // Two 5.00 refunds of the same capture add up to 10 and leave one note each. The refund
        // below has no amount, so it refunds the whole capture and sets RefundedAmount to the
        // order total.
        for (var i = 0; i < 2; i++)
        {
            var part = await AtPayPalAsync($"/v2/payments/captures/{partly.CaptureTransactionId}/refund", new { amount = new { currency_code = "USD", value = "5.00" } });
            await SendEventAsync("PAYMENT.CAPTURE.REFUNDED", (string)part["id"]);
        }
        var refund = await AtPayPalAsync($"/v2/payments/captures/{full.CaptureTransactionId}/refund");
        await SendEventAsync("PAYMENT.CAPTURE.REFUNDED", (string)refund["id"]);

        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (partly.PaymentStatus, partly.RefundedAmount));
        Assert.Equal(2, Notes(partly).Count(n => n == "The Order was partially refunded by PayPal Fastlane. Amount: 5.00"));
        Assert.Equal((PaymentStatus.Refunded, full.OrderTotal), (full.PaymentStatus, full.RefundedAmount));
    }

    [Fact]
    public async Task ProcessWebhookEvent_takes_a_refund_event_only_as_paypal_signed_it()
    {
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.TransactMode = TransactMode.AuthorizeAndCapture);
        var order = await PlaceOrderAsync();
        var refund = await AtPayPalAsync($"/v2/payments/captures/{order.CaptureTransactionId}/refund");
        var events = JObject.Parse(await _payPal.GetStringAsync("/v1/notifications/webhooks-events"));
        var refundEvent = events["events"].First(e => (string)e["resource"]["id"] == (string)refund["id"]);
        // Builds a new request on each call, since one HttpRequestMessage cannot be sent twice.
        HttpRequestMessage Post() => new(HttpMethod.Post, "/PayPalFastlanePayment/ProcessWebhookEvent") { Content = Shopper.Form(("rawRequestString", refundEvent.ToString())) };

        (await _admin.Client.SendAsync(Post())).EnsureSuccessStatusCode();
        // Without PayPal's headers, the refund event is ignored and the order stays Paid, even
        // though the post succeeds.
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        var (webhookId, headers) = await RelayAsync((string)refundEvent["id"]);
        // Verification uses the webhook the event was delivered to, so WebhookId points at the
        // relay's webhook while its signed headers are replayed. This disposable runs before the
        // TransactMode one, so both settings are restored.
        await using var __ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.WebhookId = webhookId);
        var signed = Post();
        // Only the PAYPAL- headers from the real delivery are copied; the body is the event
        // exactly as stored at PayPal.
        foreach (var name in headers.AllKeys.Where(k => k.StartsWith("PAYPAL-", StringComparison.OrdinalIgnoreCase)))
            signed.Headers.Add(name, headers[name]);
        (await _admin.Client.SendAsync(signed)).EnsureSuccessStatusCode();
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
    }

    /// <summary>Has the stand-in deliver an event to a webhook of a relay's; returns the webhook and the delivery's headers</summary>
    private async Task<(string WebhookId, NameValueCollection Headers)> RelayAsync(string eventId)
    {
        // An HTTP listener on a free local port receives a second webhook's delivery, so the test
        // can read the headers PayPal signs it with.
        using var relay = new HttpListener();
        var url = $"http://127.0.0.1:{StoreFixture.FreePort()}/";
        relay.Prefixes.Add(url);
        relay.Start();
        var webhookId = (string)(await AtPayPalAsync("/v1/notifications/webhooks", new { url, event_types = new[] { new { name = "*" } } }))["id"];
        // The resend is not awaited until the delivery has been read and its response closed, so
        // the two calls cannot end up waiting on each other.
        var delivery = relay.GetContextAsync();
        var resend = AtPayPalAsync($"/v1/notifications/webhooks-events/{eventId}/resend", new { webhook_ids = new[] { webhookId } });
        var context = await delivery;
        context.Response.Close();
        await resend;
        // The relay webhook is deleted so that later resends reach only the store's webhook, which
        // SendEventAsync expects.
        await _payPal.DeleteAsync($"/v1/notifications/webhooks/{webhookId}");
        return (webhookId, context.Request.Headers);
    }

    [Fact]
    public async Task ProcessWebhook_takes_no_sale_event_that_paypal_did_not_sign()
    {
        var order = await PlaceOrderAsync();
        // The sale names the order by invoice_number and carries its exact total, so only the
        // missing signature keeps it from paying the order.
        var sale = new JObject
        {
            ["resource_type"] = "sale",
            ["resource"] = new JObject
            {
                ["id"] = "SALE-1", ["state"] = "completed", ["invoice_number"] = order.OrderGuid.ToString(),
                ["amount"] = new JObject { ["total"] = order.OrderTotal.ToString(System.Globalization.CultureInfo.InvariantCulture), ["currency"] = "USD" }
            }
        };

        (await _admin.Client.PostAsync("/PayPalFastlanePayment/ProcessWebhook", Shopper.Form(("rawRequestString", sale.ToString())))).EnsureSuccessStatusCode();

        // The order is still Authorized and has no webhook note, so the unsigned body was dropped
        // without being processed.
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.DoesNotContain(Notes(order), n => n.StartsWith("PayPal Fastlane webhook"));
    }
}
