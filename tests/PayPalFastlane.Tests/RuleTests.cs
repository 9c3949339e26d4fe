/*
 * Checks the rules the payment jobs rest on, mostly without a checkout. It covers how
 * PaymentDetailsHelper words AVS, CVV and payer details per card network and wallet, and how
 * FormatAmount uses each currency's decimals. It also checks that a yen order goes through and
 * that an expired cached access token makes the API client fetch a new one instead of sending the
 * stale one.
 */
using MelveVo.Plugin.Payments.PayPalFastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Helpers;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Payments;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>The rules the payment jobs rest on</summary>
[Collection("store")]
public class RuleTests
{
    private readonly StoreFixture _store;

    public RuleTests(StoreFixture store)
    {
        _store = store;
    }

    [Fact]
    public void Payment_details_are_formatted_per_card_network_and_wallet()
    {
        var amex = new PaymentSourceResponse { Card = new CardResponse { Brand = "AMEX", LastDigits = "0005", Type = "DEBIT" } };
        // The same AVS code reads differently per network: AMEX "A" and VISA "A" give different
        // texts. The code is trimmed first, and an unknown code such as "Q" comes back unchanged.
        Assert.Equal("A = Cardholder address only correct", PaymentDetailsHelper.FormatAvs("A", PaymentDetailsHelper.GetCardBrand(amex)));
        Assert.Equal("A = Address only matches", PaymentDetailsHelper.FormatAvs(" A ", "VISA"));
        Assert.Equal("Q", PaymentDetailsHelper.FormatAvs("Q", "VISA"));
        Assert.Null(PaymentDetailsHelper.FormatCvv(" "));
        // Brand and type are put into display case, so AMEX and DEBIT become "Amex … (Debit)". A
        // card source has no payer account, so that text is null.
        Assert.Equal("Card: Amex ending in 0005 (Debit)", PaymentDetailsHelper.FormatPaidWith(amex, null));
        Assert.Null(PaymentDetailsHelper.FormatPayerAccount(amex));

        var payPal = new PaymentSourceResponse { PayPal = new WalletResponse { EmailAddress = "ann@example.com", AccountId = "QY1", AccountStatus = "VERIFIED" } };
        // For a PayPal wallet, the second argument "paylater" decides the paid-with text.
        Assert.Equal("PayPal Pay Later", PaymentDetailsHelper.FormatPaidWith(payPal, "paylater"));
        Assert.Equal("ann@example.com (PayPal • ID: QY1 • VERIFIED)", PaymentDetailsHelper.FormatPayerAccount(payPal));
        Assert.Equal("@ann (Venmo)", PaymentDetailsHelper.FormatPayerAccount(new PaymentSourceResponse { Venmo = new WalletResponse { UserName = "ann" } }));
    }

    [Fact]
    public async Task Amounts_take_the_decimals_of_their_currency_and_a_yen_order_is_accepted()
    {
        Assert.Equal("12.50", PayPalFastlaneApiClient.FormatAmount(12.5m, "USD"));
        Assert.Equal("8586", PayPalFastlaneApiClient.FormatAmount(8586m, "JPY"));
        // JPY and HUF are written without decimals. 1234.5 HUF yields 1235, so the midpoint rounds
        // up rather than to the even 1234.
        Assert.Equal("1235", PayPalFastlaneApiClient.FormatAmount(1234.5m, "HUF"));

        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.SupportMultiCurrency = true);
        var shopper = new Shopper(_store);
        // With SupportMultiCurrency on, this shopper's session switches to yen before the cart is
        // filled, so the order is placed in JPY.
        await shopper.Client.GetAsync("/Host/Currency?code=JPY");
        await shopper.AddToCartAsync(1, 2);
        await shopper.AddToCartAsync(2);
        await shopper.ShipAsync();

        var (response, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync());

        Assert.True((bool)response["success"], (string)response["error"]);
        Assert.Equal("JPY", order.CustomerCurrencyCode);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
    }

    [Fact]
    public async Task An_expired_cached_access_token_is_acquired_again()
    {
        var message = await _store.InScopeAsync(async scope =>
        {
            var settings = scope.GetRequiredService<PayPalFastlaneSettings>();
            var cache = scope.GetRequiredService<IStaticCacheManager>();
            // Rebuilds the client's cache key from three parts: the client ID, the first 8 hex
            // digits of the secret's SHA-256 hash, and the sandbox flag. This makes the stale
            // entry land where the client looks.
            var secretHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(settings.ClientSecret))).Substring(0, 8);
            var key = cache.PrepareKey(MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure.Cache.ModelCacheEventConsumer.ACCESS_TOKEN_CacheKey, settings.ClientId, secretHash, settings.UseSandbox);
            // Removing the entry first makes GetAsync run its factory, which stores a token whose
            // ExpiresAtUnixSeconds of 1 lies long in the past.
            await cache.RemoveAsync(key);
            await cache.GetAsync(key, () => Task.FromResult(new PayPalFastlaneApiClient.PayPalTokenCacheEntry { Token = "stale", ExpiresAtUnixSeconds = 1 }));

            // A not-found message for UNKNOWN1, rather than an authorization failure, shows the
            // call went out with a freshly acquired token.
            var exception = await Assert.ThrowsAsync<PayPalApiException>(() => scope.GetRequiredService<PayPalFastlaneApiClient>().GetOrderAsync("UNKNOWN1"));
            return exception.Message;
        });

        Assert.Equal("Specified resource ID UNKNOWN1 does not exist.", message);
    }
}
