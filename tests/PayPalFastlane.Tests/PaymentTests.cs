/*
 * Drives whole checkouts through Shopper and checks the orders the payment method produces. It
 * covers authorize versus capture mode, the admin capture, refund and void actions, and the
 * additional fee. It also covers refusals: a bad token, a wrong secret, a missing token, and
 * actions that need an authorization or a capture. Tests that change settings hold the disposable
 * from ChangeSettingsAsync, so the former values are saved back when they end.
 */
using MelveVo.Plugin.Payments.PayPalFastlane;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Xunit;

namespace PayPalFastlane.Tests;

[Collection("store")]
public class PaymentTests
{
    private readonly StoreFixture _store;

    public PaymentTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Places the standard order: two of product 1 and one of product 2, shipped by Ground and paid
    /// with a freshly issued card token. A failed placement stops the test with the endpoint's
    /// error as the message. The Shopper is returned so that callers can run admin order actions
    /// through its client.
    /// </summary>
    private async Task<(Shopper Shopper, Nop.Core.Domain.Orders.Order Order)> PlaceOrderAsync()
    {
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(1, 2);
        await shopper.AddToCartAsync(2);
        await shopper.ShipAsync();
        var (response, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync());
        Assert.True((bool)response["success"], (string)response["error"]);
        return (shopper, order);
    }

    [Fact]
    public async Task Place_order_in_authorize_mode_authorizes_and_keeps_avs_cvv_and_paid_with()
    {
        var (_, order) = await PlaceOrderAsync();

        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.False(string.IsNullOrEmpty(order.AuthorizationTransactionId));
        Assert.Equal("CREATED", order.AuthorizationTransactionResult);
        // 2 x 12.50 + 20.00, Ground 5.00 + 3 x 1.00, tax 8 % of 53.00
        Assert.Equal(57.24m, order.OrderTotal);
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml);
        Assert.Equal("Y = Street & zip code matches", customValues[PayPalFastlaneDefaults.AvsResultCustomValue].Value);
        Assert.Equal("M = Matched", customValues[PayPalFastlaneDefaults.Cvv2ResultCustomValue].Value);
        Assert.Equal("Card: Visa ending in 1111", customValues[PayPalFastlaneDefaults.PaidWithCustomValue].Value);
    }

    [Fact]
    public async Task Place_order_in_capture_mode_pays_with_a_capture_id()
    {
        // Disposing at the end of the test restores authorize mode. A capture-mode order gets a
        // capture ID and never an authorization ID.
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.TransactMode = TransactMode.AuthorizeAndCapture);

        var (_, order) = await PlaceOrderAsync();

        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.False(string.IsNullOrEmpty(order.CaptureTransactionId));
        Assert.Null(order.AuthorizationTransactionId);
    }

    [Fact]
    public async Task Capture_then_partial_and_full_refund_from_the_admin_order_page()
    {
        var (shopper, order) = await PlaceOrderAsync();

        // Each action returns the admin order page. The same order instance is asserted on
        // afterwards, and the test expects it to hold the new capture ID and refunded amounts.
        var page = await shopper.OrderActionAsync(order, "capture");
        Assert.Contains("<td id=\"payment-status\">Paid</td>", page);
        Assert.False(string.IsNullOrEmpty(order.CaptureTransactionId));

        page = await shopper.OrderActionAsync(order, "partialrefund", "10.00");
        Assert.Contains("<td id=\"payment-status\">PartiallyRefunded</td>", page);
        Assert.Equal(10m, order.RefundedAmount);

        // After the 10.00 partial refund, the full refund ends with RefundedAmount equal to the
        // whole order total, not 10 plus the total.
        page = await shopper.OrderActionAsync(order, "refund");
        Assert.Contains("<td id=\"payment-status\">Refunded</td>", page);
        Assert.Equal(order.OrderTotal, order.RefundedAmount);
    }

    [Fact]
    public async Task Void_of_an_authorized_order()
    {
        var (shopper, order) = await PlaceOrderAsync();

        var page = await shopper.OrderActionAsync(order, "void");

        Assert.Contains("<td id=\"payment-status\">Voided</td>", page);
    }

    /// <summary>
    /// In the first row, a fixed 2.50 fee gives 57.24 + 2.50 = 59.74. In the second, a 10 % fee
    /// adds 4.50, which is 10 % of the 45.00 of items, giving 61.74. The fee is checked as the
    /// total's excess over the fee-free 57.24, so no tax is added on it here.
    /// </summary>
    [Theory]
    [InlineData(false, 2.50, 59.74)]
    [InlineData(true, 10, 61.74)]
    public async Task Additional_fee_is_part_of_the_order_total(bool percentage, decimal fee, decimal total)
    {
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s =>
        {
            s.AdditionalFee = fee;
            s.AdditionalFeePercentage = percentage;
        });

        var (_, order) = await PlaceOrderAsync();

        Assert.Equal(total, order.OrderTotal);
        Assert.Equal(total - 57.24m, order.PaymentMethodAdditionalFee);
    }

    [Fact]
    public async Task A_refused_token_places_no_order_and_shows_paypals_description()
    {
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(1);
        await shopper.ShipAsync();

        // A token PayPal does not know yields no redirect and hence no order. The error text is
        // PayPal's own description passed through.
        var (response, order) = await shopper.PlaceOrderAsync("not-a-token");

        Assert.Null(order);
        Assert.Equal("The single-use token is unknown or has been used.", (string)response["error"]);
    }

    [Fact]
    public async Task A_wrong_client_secret_places_no_order()
    {
        // The error only has to contain the 401 status that PayPal answers the wrong secret with.
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.ClientSecret = "wrong");
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(1);
        await shopper.ShipAsync();

        var (response, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync());

        Assert.Null(order);
        Assert.Contains("401", (string)response["error"]);
    }

    [Fact]
    public async Task Without_a_payment_token_the_processor_refuses()
    {
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(1);
        await shopper.ShipAsync();

        // Calls the payment processor directly, bypassing the checkout endpoint, so no card token
        // was ever stored for this customer and order GUID. The processor must answer with exactly
        // one error.
        var result = await _store.InScopeAsync(scope => scope.GetRequiredService<IPaymentMethod>().ProcessPaymentAsync(
            new ProcessPaymentRequest { CustomerId = shopper.Customer.Id, StoreId = 1, OrderGuid = Guid.NewGuid(), OrderTotal = 10 }));

        Assert.Equal("The card payment token could not be found. Please enter your card again.", Assert.Single(result.Errors));
    }

    [Fact]
    public async Task Refund_needs_a_capture_and_capture_and_void_need_an_authorization()
    {
        var (shopper, authorized) = await PlaceOrderAsync();
        Assert.Contains("The order has no PayPal capture to refund.", await shopper.OrderActionAsync(authorized, "refund"));

        // The block form restores authorize mode at its closing brace. A captured order has no
        // authorization ID, so capture and void are both refused and its status stays Paid.
        await using (await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.TransactMode = TransactMode.AuthorizeAndCapture))
        {
            var (_, captured) = await PlaceOrderAsync();
            Assert.Contains("No authorization ID found on order.", await shopper.OrderActionAsync(captured, "capture"));
            Assert.Contains("No authorization ID found on order.", await shopper.OrderActionAsync(captured, "void"));
            Assert.Equal(PaymentStatus.Paid, captured.PaymentStatus);
        }
    }
}
