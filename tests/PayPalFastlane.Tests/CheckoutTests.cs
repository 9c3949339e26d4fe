/*
 * Exercises the PayPal Fastlane checkout widget and its JSON endpoints over HTTP through the test
 * host, checking rendered HTML, JSON answers and the customer, cart and order data stored
 * afterwards. ShopperWithCartAsync gives each test a fresh Shopper with its own cart, and
 * Shopper.PostAsync calls an endpoint by action name and returns the JSON, read through fields
 * such as success and error. Endpoint tests mostly follow the checkout order: address, shipping
 * method or pickup point, totals, then placing the order. Setting changes are held in await using
 * scopes so they last only as long as the block.
 */
using System.Net.Http.Json;
using MelveVo.Plugin.Payments.PayPalFastlane;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>The checkout widget and the checkout endpoints, through the host over HTTP</summary>
[Collection("store")]
public class CheckoutTests
{
    /// <summary>
    /// Pickup options use the same "name || system name" value format as the widget's pickup
    /// options and the shipping options.
    /// </summary>
    private const string Pickup = "PickupInStore - Main street store || Pickup.PickupInStore";
    private readonly StoreFixture _store;

    public CheckoutTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Shortcut to the store's data, used to query generic attributes and cart items directly.
    /// </summary>
    private NopData Data => _store.Data;

    /// <summary>
    /// Every call creates a new Shopper, so each cart and customer is separate; with no arguments
    /// the cart holds one unit of product 1.
    /// </summary>
    private async Task<Shopper> ShopperWithCartAsync(int productId = 1, int quantity = 1)
    {
        var shopper = new Shopper(_store);
        await shopper.AddToCartAsync(productId, quantity);
        return shopper;
    }

    [Fact]
    public async Task Widget_renders_countries_pickup_points_and_a_client_token()
    {
        var page = await (await ShopperWithCartAsync()).CheckoutPageAsync();

        Assert.Contains("id=\"paypal-fastlane\"", page);
        Assert.Contains("<option value=\"1\">United States</option>", page);
        Assert.Contains("value=\"PickupInStore - Main street store || Pickup.PickupInStore\"", page);
        // The client token must be rendered inside its code element for the widget's script.
        Assert.Matches("<code id=\"fastlaneClientToken\">eyJ[A-Z0-9]+</code>", page);
        Assert.Contains("client-id=fastlane-demo-client", page);
    }

    [Fact]
    public async Task Widget_is_hidden_for_an_empty_cart_a_forbidden_guest_a_low_subtotal_warnings_and_a_zero_total()
    {
        // With an empty cart the widget is not rendered at all.
        Assert.DoesNotContain("paypal-fastlane", await new Shopper(_store).CheckoutPageAsync());
        // The next two carts, product 4 twice and product 5 once, cover the warning and zero-total
        // cases named in the test.
        Assert.DoesNotContain("paypal-fastlane", await (await ShopperWithCartAsync(4, 2)).CheckoutPageAsync());
        Assert.DoesNotContain("paypal-fastlane", await (await ShopperWithCartAsync(5)).CheckoutPageAsync());

        // A guest cart is hidden once anonymous checkout is switched off.
        await using (await _store.ChangeSettingsAsync<OrderSettings>(s => s.AnonymousCheckoutAllowed = false))
            Assert.DoesNotContain("paypal-fastlane", await (await ShopperWithCartAsync()).CheckoutPageAsync());

        // A minimum subtotal of 100 is above this cart's subtotal, so the widget is hidden.
        await using (await _store.ChangeSettingsAsync<OrderSettings>(s => s.MinOrderSubtotalAmount = 100))
            Assert.DoesNotContain("paypal-fastlane", await (await ShopperWithCartAsync()).CheckoutPageAsync());
    }

    [Fact]
    public async Task Widget_shows_the_licence_warning_when_the_licence_server_says_expired()
    {
        using var payPal = new HttpClient { BaseAddress = new Uri(_store.PayPalUrl) };
        (await payPal.PostAsJsonAsync("/licence/refusals", new { serial_number = "SN-EXPIRED", status = "Expired" })).EnsureSuccessStatusCode();
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.SerialNumber = "SN-EXPIRED");

        var page = await (await ShopperWithCartAsync()).CheckoutPageAsync();

        Assert.Contains("The PayPal Fastlane licence has expired.", page);
        // With the licence expired, the widget renders the warning instead of the order button.
        Assert.DoesNotContain("PlaceAccordionOrder", page);
    }

    [Fact]
    public async Task GetStatesByCountryId_lists_the_states_of_a_country()
    {
        var states = await new Shopper(_store).Client.GetStringAsync("/PayPalFastlanePayment/GetStatesByCountryId?countryId=2");

        Assert.Equal("[{\"id\":4,\"name\":\"Ontario\"}]", states);
    }

    [Fact]
    public async Task SaveShippingAddress_adds_a_guest_address_and_reuses_a_registered_customers_address()
    {
        var guest = await ShopperWithCartAsync();
        // A guest's first save sets the shipping address and uses the same address for billing.
        Assert.True((bool)(await guest.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address(), Email = "g@example.com" }))["success"]);
        var first = guest.Customer.ShippingAddressId;
        Assert.Equal(first, guest.Customer.BillingAddressId);
        // A second save by the guest adds a new address even when the data is the same.
        await guest.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address(), Email = "g@example.com" });
        Assert.NotEqual(first, guest.Customer.ShippingAddressId);

        var jane = new Shopper(_store);
        await jane.Client.GetAsync("/Host/SignIn?email=jane@example.com");
        // A signed-in customer saving the same address twice gets the existing address back
        // instead of a new one.
        await jane.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address("98101"), Email = "jane@example.com" });
        var janes = jane.Customer.ShippingAddressId;
        await jane.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address("98101"), Email = "jane@example.com" });
        Assert.Equal(janes, jane.Customer.ShippingAddressId);

        // The country code XX is not found, so the address is not saved and the endpoint returns
        // an error.
        var refused = await guest.PostAsync("SaveShippingAddress", new { ShippingAddress = new { FirstName = "No", CountryCode = "XX" } });
        Assert.Equal("Unable to save shipping address", (string)refused["error"]);
    }

    [Fact]
    public async Task SaveBillingAddress_same_as_shipping_own_fallback_and_none()
    {
        // A new shopper has neither a billing nor a shipping address, so there is nothing to fall
        // back to.
        var none = await new Shopper(_store).PostAsync("SaveBillingAddress", new { SameAsShipping = false });
        Assert.Equal("No billing address or shipping address available", (string)none["error"]);

        var shopper = await ShopperWithCartAsync();
        await shopper.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address() });
        var ownBilling = new
        {
            SameAsShipping = false,
            BillingAddress = new { FirstName = "Ann", LastName = "Lee", AddressLine1 = "9 King St", City = "Toronto", PostalCode = "M5H", CountryCode = "CA", StateCode = "ON" }
        };
        // An explicit billing address returns its own country and state codes and becomes a
        // separate address from shipping.
        var own = await shopper.PostAsync("SaveBillingAddress", ownBilling);
        Assert.Equal(("CA", "ON"), ((string)own["countryCode"], (string)own["stateCode"]));
        Assert.NotEqual(shopper.Customer.ShippingAddressId, shopper.Customer.BillingAddressId);

        // SameAsShipping false with no billing address falls back to the shipping address.
        await shopper.PostAsync("SaveBillingAddress", new { SameAsShipping = false });
        Assert.Equal(shopper.Customer.ShippingAddressId, shopper.Customer.BillingAddressId);

        await shopper.PostAsync("SaveBillingAddress", ownBilling);
        // SameAsShipping true replaces the separate billing address with the shipping address
        // again.
        var same = await shopper.PostAsync("SaveBillingAddress", new { SameAsShipping = true });
        Assert.Equal(("US", "NY"), ((string)same["countryCode"], (string)same["stateCode"]));
        Assert.Equal(shopper.Customer.ShippingAddressId, shopper.Customer.BillingAddressId);
    }

    [Fact]
    public async Task GetShippingMethods_offers_options_with_tax_in_the_working_currency()
    {
        // The empty cart is checked before the shipping address.
        Assert.Equal("Cart is empty", (string)(await new Shopper(_store).PostAsync("GetShippingMethods", new { }))["error"]);
        var shopper = await ShopperWithCartAsync();
        Assert.Equal("Shipping address is null", (string)(await shopper.PostAsync("GetShippingMethods", new { }))["error"]);

        await using var _ = await _store.ChangeSettingsAsync<TaxSettings>(s => s.TaxDisplayType = TaxDisplayType.IncludingTax);
        await shopper.Client.GetAsync("/Host/Currency?code=EUR");
        // One item: Ground is 5.00 + 1.00 = 6.00 USD, 6.48 with 8 % tax, times 0.9 gives 5.832,
        // shown as 5.83 EUR.
        var methods = await shopper.PostAsync("GetShippingMethods", new { ShippingAddress = Shopper.Address() });

        // Ground: 5.00 + 1.00 per item, 8 % tax, 0.9 EUR per USD
        Assert.Equal("5.83 EUR", (string)methods["shippingMethods"][0]["fee"]);
        Assert.Equal(Shopper.Ground, (string)methods["shippingMethods"][0]["value"]);
        // Offered options are stored in one generic attribute per customer, and that single record
        // must also list the other methods.
        var offered = Data.Where(Data.GenericAttributes, a => a.EntityId == shopper.Customer.Id && a.Key == NopCustomerDefaults.OfferedShippingOptionsAttribute);
        Assert.Contains("Next day air", Assert.Single(offered).Value);
    }

    [Fact]
    public async Task GetOrderTotals_applies_the_chosen_shipping_method()
    {
        Assert.Equal("Shopping cart is empty", (string)(await new Shopper(_store).PostAsync("GetOrderTotals", new { }))["error"]);
        // One item with Ground is enough for the endpoint to succeed.
        Assert.True((bool)(await (await ShopperWithCartAsync()).PostAsync("GetOrderTotals", new { ShippingOption = Shopper.Ground }))["success"]);
        // Two units of product 1 plus one of product 2 make the three items behind the 3 x 2.00 in
        // the shipping rate.
        var shopper = await ShopperWithCartAsync(1, 2);
        await shopper.AddToCartAsync(2);
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.AdditionalFee = 2);

        // Taxed amount is 45.00 + 26.00 + 2.00 = 71.00; 8 % of it is 5.68, and 71.00 + 5.68 =
        // 78.68.
        var totals = await shopper.ShipAsync("Next day air || Shipping.FixedByWeightByTotal");

        // 45.00 subtotal, 20.00 + 3 x 2.00 shipping, 2.00 fee, 8 % tax on 71.00
        Assert.Equal(("45.00 USD", "26.00 USD", "2.00 USD", "5.68 USD", "78.68 USD"),
            ((string)totals["subtotal"], (string)totals["shipping"], (string)totals["paymentMethodAdditionalFee"], (string)totals["tax"], (string)totals["total"]));
    }

    [Fact]
    public async Task SavePickupPoint_puts_the_pickup_fee_in_the_totals_and_the_order()
    {
        var shopper = await ShopperWithCartAsync(1, 2);
        // The pickup point is checked before anything is saved.
        Assert.Equal("Pickup point required", (string)(await shopper.PostAsync("SavePickupPoint", new { }))["error"]);
        await shopper.PostAsync("SaveShippingAddress", new { ShippingAddress = Shopper.Address() });

        Assert.True((bool)(await shopper.PostAsync("SavePickupPoint", new { PickupPointValue = Pickup }))["success"]);
        var totals = await shopper.PostAsync("GetOrderTotals", new { });
        // 28.62 is 26.50 with 8 % tax (2.12), so subtotal plus the 1.50 pickup fee comes to 26.50.
        Assert.Equal(("1.50 USD", "28.62 USD"), ((string)totals["shipping"], (string)totals["total"]));

        var (_, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync(), Pickup);
        Assert.Equal(("Pickup at Main street store", 1.50m), (order.ShippingMethod, order.OrderShipping));
        // With a pickup order the customer is left without a shipping address.
        Assert.Null(shopper.Customer.ShippingAddressId);
    }

    [Fact]
    public async Task PlaceAccordionOrder_places_the_order_and_redirects_to_the_completed_page()
    {
        var shopper = await ShopperWithCartAsync(1, 2);
        // Sets a shipping option first, which placing the order needs.
        await shopper.ShipAsync();

        var (response, order) = await shopper.PlaceOrderAsync(await shopper.CardTokenAsync());

        Assert.Equal($"/checkout/completed/{order.Id}", (string)response["redirectUrl"]);
        // The default transact mode is Authorize, so the placed order shows Authorized.
        Assert.Contains($"Order #{order.Id} has been placed. Payment status: Authorized.", await shopper.Client.GetStringAsync((string)response["redirectUrl"]));
        // Placing the order empties the shopper's cart.
        Assert.Empty(Data.Where(Data.ShoppingCartItems, i => i.CustomerId == shopper.Customer.Id));
    }

    [Fact]
    public async Task PlaceAccordionOrder_refuses_an_empty_cart_a_low_subtotal_and_a_missing_token()
    {
        // The empty cart is checked before the payment token.
        Assert.Equal("Cart is empty", (string)(await new Shopper(_store).PostAsync("PlaceAccordionOrder", new { PaymentToken = "x" }))["error"]);

        var shopper = await ShopperWithCartAsync();
        await shopper.ShipAsync();
        Assert.Equal("Payment token is required.", (string)(await shopper.PostAsync("PlaceAccordionOrder", new { }))["error"]);

        await using var _ = await _store.ChangeSettingsAsync<OrderSettings>(s => s.MinOrderSubtotalAmount = 100);
        // With a token present, the minimum subtotal of 100 is what blocks the order.
        Assert.Equal("Minimum order amount not met.", (string)(await shopper.PostAsync("PlaceAccordionOrder", new { PaymentToken = "x" }))["error"]);
    }
}
