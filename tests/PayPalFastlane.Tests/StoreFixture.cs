using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Configuration;
using Nop.Data;
using Nop.Services.Configuration;
using NopHost;
using PayPalStandIn;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>The PayPal stand-in and the stand-in host with the plug-in installed, each on a free loopback port</summary>
public sealed class StoreFixture : IAsyncLifetime
{
    public WebApplication PayPal { get; private set; }
    public WebApplication Host { get; private set; }
    public string PayPalUrl { get; private set; }
    public string HostUrl { get; private set; }

    /// <summary>The host's in-memory data</summary>
    public NopData Data => Host.Services.GetRequiredService<NopData>();

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        PayPalUrl = $"http://127.0.0.1:{FreePort()}";
        // webhook events reach the host only when a test has the stand-in send them again
        PayPal = PayPalApp.Build(new[] { $"--Urls={PayPalUrl}", "--WebhookDelayMilliseconds=3600000" });
        await PayPal.StartAsync();

        HostUrl = $"http://127.0.0.1:{FreePort()}";
        Host = await NopHostApp.BuildAsync(new[] { $"--Urls={HostUrl}", $"--Proxy:Address={PayPalUrl}", $"--Licence:ServerUrl={PayPalUrl}" });
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        await PayPal.StopAsync();
    }

    /// <summary>A browser of a new customer: it keeps its own cookies</summary>
    public HttpClient NewClient() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { BaseAddress = new Uri(HostUrl) };

    public Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work) => NopHostApp.InScopeAsync(Host.Services, work);

    public Task InScopeAsync(Func<IServiceProvider, Task> work) => NopHostApp.InScopeAsync(Host.Services, work);

    /// <summary>A client of the PayPal stand-in's REST API with the merchant's access token, as the merchant's own tools</summary>
    public async Task<HttpClient> PayPalApiAsync()
    {
        var payPal = new HttpClient { BaseAddress = new Uri(PayPalUrl) };
        payPal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("fastlane-demo-client:fastlane-demo-secret"u8.ToArray()));
        var response = await payPal.PostAsync("/v1/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" }));
        var token = JObject.Parse(await response.Content.ReadAsStringAsync());
        payPal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
        return payPal;
    }

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        InScopeAsync(scope => scope.GetRequiredService<ISettingService>().LoadSettingAsync<T>(storeId));
}

[CollectionDefinition("store")]
public class StoreCollection : ICollectionFixture<StoreFixture> { }
