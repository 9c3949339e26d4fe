/*
 * Plays one customer's browser against the store host: an HttpClient with its own cookie
 * container, so each Shopper is a separate guest with its own cart. Tests call AddToCartAsync,
 * then ShipAsync, then PlaceOrderAsync, in the order the checkout widget follows. CardTokenAsync
 * gets a single-use card token straight from PayPal at PayPalUrl, and OrderActionAsync runs the
 * admin order actions through the same client. StoreFixtureExtensions adds order lookup and
 * reversible settings changes.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>A customer's browser on the stand-in store: cart, checkout endpoints, card token, admin order actions</summary>
public class Shopper
{
    public const string Ground = "Ground || Shipping.FixedByWeightByTotal";
    private readonly StoreFixture _store;

    private readonly CookieContainer _cookies = new();

    public Shopper(StoreFixture store)
    {
        _store = store;
        // The handler shares _cookies, which lets Customer read the cookie the host sets on this
        // client.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = new Uri(store.HostUrl) };
    }

    public HttpClient Client { get; }

    /// <summary>The host's customer behind this browser's cookie</summary>
    public Customer Customer
    {
        get
        {
            // The cookie indexer gives null until a response has set Nop.customer, so reading
            // Customer before any request fails.
            var guid = Guid.Parse(_cookies.GetCookies(Client.BaseAddress)["Nop.customer"].Value);
            return _store.Data.Where(_store.Data.Customers, c => c.CustomerGuid == guid).Single();
        }
    }

    public async Task<string> CheckoutPageAsync() => await Client.GetStringAsync("/Host/Checkout");

    public static object Address(string postalCode = "10001") => new
    {
        FirstName = "Ann", LastName = "Lee", AddressLine1 = "5 Elm Street", City = "New York",
        PostalCode = postalCode, CountryCode = "US", StateCode = "NY", Phone = "555-0100"
    };

    /// <summary>
    /// Tuples keep field order and allow repeated keys, which a dictionary would not.
    /// </summary>
    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    public async Task AddToCartAsync(int productId, int quantity = 1) =>
        (await Client.PostAsync("/Host/AddToCart", Form(("productId", productId.ToString()), ("quantity", quantity.ToString())))).EnsureSuccessStatusCode();

    /// <summary>
    /// Posts the body as JSON to the plugin's public controller action and parses the answer as a
    /// JSON object. A non-success status throws before any parsing.
    /// </summary>
    public async Task<JObject> PostAsync(string action, object body)
    {
        var response = await Client.PostAsync($"/PayPalFastlanePayment/{action}", JsonContent.Create(body));
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Saves a shipping address, asks for the shipping methods and picks one, as the widget does</summary>
    public async Task<JObject> ShipAsync(string shippingOption = Ground)
    {
        // Each step's success flag is asserted, so a failed step stops the test here rather than
        // at order placement.
        Assert.True((bool)(await PostAsync("SaveShippingAddress", new { ShippingAddress = Address(), Email = "ann@example.com" }))["success"]);
        Assert.True((bool)(await PostAsync("GetShippingMethods", new { }))["success"]);
        return await PostAsync("GetOrderTotals", new { ShippingOption = shippingOption });
    }

    public async Task<string> CardTokenAsync(string number = "4111111111111111", string postalCode = "10001")
    {
        using var payPal = new HttpClient { BaseAddress = new Uri(_store.PayPalUrl) };
        // These are basic credentials for the same client ID that install saves, so the client
        // token is issued for the plugin's own account.
        var basic = Convert.ToBase64String("fastlane-demo-client:fastlane-demo-secret"u8.ToArray());
        var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "/v1/identity/generate-token")
        {
            Headers = { { "Authorization", "Basic " + basic } },
            Content = Form(("grant_type", "client_credentials"), ("response_type", "client_token"), ("domains[]", "127.0.0.1"))
        };
        var clientToken = (string)JObject.Parse(await (await payPal.SendAsync(tokenRequest)).Content.ReadAsStringAsync())["access_token"];
        // The client token from generate-token is the bearer for tokenizing the card. Numbers
        // starting with 3 get a four-digit security code, all others three digits.
        var cardRequest = new HttpRequestMessage(HttpMethod.Post, "/stand-in/fastlane/card-tokens")
        {
            Headers = { { "Authorization", "Bearer " + clientToken } },
            Content = JsonContent.Create(new { number, expiry = "2030-12", security_code = number.StartsWith("3") ? "1234" : "123", postal_code = postalCode })
        };
        var card = JObject.Parse(await (await payPal.SendAsync(cardRequest)).Content.ReadAsStringAsync());
        // The card object's id is the single-use payment token that PlaceOrderAsync sends.
        return (string)card["id"];
    }

    /// <summary>Places the order with the token; returns the endpoint's answer and the placed order (null when none)</summary>
    public async Task<(JObject Response, Order Order)> PlaceOrderAsync(string paymentToken, string shippingMethodId = Ground)
    {
        var response = await PostAsync("PlaceAccordionOrder", new { PaymentToken = paymentToken, ShippingMethodId = shippingMethodId });
        var redirect = (string)response["redirectUrl"];
        // The order ID is the redirect's last path segment, so a redirect ending in /42 loads
        // order 42. No redirect means no order was placed, and null is returned.
        var order = redirect == null ? null : _store.Order(int.Parse(redirect.Split('/').Last()));
        return (response, order);
    }

    /// <summary>Runs capture, refund, partialrefund or void from the admin order page; returns the page</summary>
    public async Task<string> OrderActionAsync(Order order, string operation, string amount = null)
    {
        // A success status is required even when the action is refused; callers read the refusal
        // text from the returned page.
        var response = await Client.PostAsync($"/Host/OrderAction/{order.Id}", Form(("operation", operation), ("amount", amount)));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }
}

public static class StoreFixtureExtensions
{
    public static Order Order(this StoreFixture store, int id)
    {
        // Tests assert on the returned order after later requests and expect the host's changes to
        // show in it.
        return store.Data.GetById(store.Data.Orders, id);
    }

    /// <summary>Changes settings for all stores; disposing puts the former values back</summary>
    public static async Task<IAsyncDisposable> ChangeSettingsAsync<T>(this StoreFixture store, Action<T> change) where T : ISettings, new()
    {
        var settings = await store.LoadSettingAsync<T>();
        // The JSON snapshot is taken before change runs because change mutates the same loaded
        // object. Restoring deserializes the snapshot into a fresh T and saves that.
        var former = JsonConvert.SerializeObject(settings);
        change(settings);
        await store.InScopeAsync(scope => scope.GetRequiredService<ISettingService>().SaveSettingAsync(settings));
        return new Restore(() => store.InScopeAsync(scope => scope.GetRequiredService<ISettingService>().SaveSettingAsync(JsonConvert.DeserializeObject<T>(former))));
    }

    /// <summary>
    /// Wraps the restore call so a caller can use await using to save the former settings back at
    /// the end of a scope.
    /// </summary>
    private class Restore(Func<Task> restore) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() => await restore();
    }
}
