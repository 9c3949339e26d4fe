/*
 * Drives the plugin's admin configuration page over HTTP through the test host and checks both the
 * returned HTML and the settings stored afterwards. Each test uses a Shopper's client as the admin
 * browser and the shared StoreFixture to read settings and reach the fake PayPal API. Temporary
 * setting changes are taken with ChangeSettingsAsync inside await using, so each change is tied to
 * that block. PostConfigureAsync rebuilds the whole form from stored settings before applying a
 * test's changes, so one post alters only the fields the test names. The xUnit collection
 * attribute makes these tests run one after another on the same shared store.
 */
using System.Net.Http.Json;
using MelveVo.Plugin.Payments.PayPalFastlane;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Data;
using Nop.Services.Localization;
using Xunit;

namespace PayPalFastlane.Tests;

/// <summary>The admin configuration page, webhooks, the debug log and the licence client</summary>
[Collection("store")]
public class AdminTests
{
    /// <summary>
    /// Used both to GET the page and as the form's POST target; the clear-log test also checks that
    /// the redirect lands back here.
    /// </summary>
    private const string Configure = "/Admin/PayPalFastlaneSettings/Configure";
    private readonly StoreFixture _store;

    public AdminTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>Posts the configuration form with the current settings, changed by the given fields, and a button</summary>
    private async Task<string> PostConfigureAsync(Shopper admin, string button, params (string Key, string Value)[] changes)
    {
        // The form starts from the stored settings, so fields the test does not change are still
        // posted, with their current values.
        var settings = await _store.LoadSettingAsync<PayPalFastlaneSettings>();
        // The pressed button goes in as a field with an empty value, the way a browser sends a
        // named submit button. AdditionalFee uses the invariant culture so a value like 2.5 is
        // posted with a decimal point.
        var fields = new Dictionary<string, string>
        {
            ["ClientId"] = settings.ClientId, ["ClientSecret"] = settings.ClientSecret, ["Domain"] = settings.Domain,
            ["TransactModeId"] = ((int)settings.TransactMode).ToString(), ["UseSandbox"] = settings.UseSandbox.ToString(),
            ["AdditionalFee"] = settings.AdditionalFee.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["WebhookId"] = settings.WebhookId, ["showDebugInfo"] = settings.showDebugInfo.ToString(), ["SerialNumber"] = settings.SerialNumber,
            [button] = ""
        };
        // Changes are applied last, so they overwrite stored values and can add keys the stored
        // settings lack, such as ClientId_OverrideForStore.
        foreach (var (key, value) in changes)
            fields[key] = value;

        var response = await admin.Client.PostAsync(Configure, new FormUrlEncodedContent(fields));
        // A non-2xx answer throws here, so a failed post fails the test instead of returning an
        // error page to assert on.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Reads the webhook directly from the fake PayPal API, so the tests can confirm that the
    /// plugin's create and delete calls actually reached it.
    /// </summary>
    private async Task<HttpResponseMessage> GetWebhookAtPayPalAsync(string id)
    {
        using var payPal = await _store.PayPalApiAsync();
        return await payPal.GetAsync($"/v1/notifications/webhooks/{id}");
    }

    [Fact]
    public async Task Configure_page_shows_the_settings_with_labels_and_the_licence()
    {
        // Default settings give the demo client id, transact mode 0 selected as Authorize, and no
        // serial number, which shows as Unregistered.
        var page = await new Shopper(_store).Client.GetStringAsync(Configure);

        Assert.Contains("<label for=\"ClientId\">Client ID</label>", page);
        Assert.Contains("value=\"fastlane-demo-client\"", page);
        Assert.Contains("<option selected=\"selected\" value=\"0\">Authorize</option>", page);
        Assert.Contains("<td id=\"licence-status\">Unregistered</td>", page);
        Assert.Contains($"<td id=\"store-url\">{_store.HostUrl}/</td>", page);
        Assert.Contains("PayPal Fastlane is not registered.", page);
        Assert.Contains("name=\"createwebhook\"", page);
        // In the all-stores scope the page renders no per-store override checkboxes.
        Assert.DoesNotContain("ClientId_OverrideForStore", page);
    }

    [Fact]
    public async Task Save_normalizes_the_domain_saves_the_settings_and_registers_the_serial_again()
    {
        // The change lambda does nothing; the scope is held only so that disposing it can put back
        // the settings this save overwrites.
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(_ => { });

        // The domain comes in with a scheme, a www prefix, upper case and a path, and is stored as
        // example.com; the serial " SN-1 " is stored trimmed as SN-1.
        var page = await PostConfigureAsync(new Shopper(_store), "save",
            ("ClientId", "new-client"), ("Domain", "https://www.Example.com/shop"), ("SerialNumber", " SN-1 "));

        var settings = await _store.LoadSettingAsync<PayPalFastlaneSettings>();
        Assert.Equal(("new-client", "example.com", "SN-1"), (settings.ClientId, settings.Domain, settings.SerialNumber));
        Assert.Contains("The changes have been saved", page);
        Assert.Contains("value=\"example.com\"", page);
        // Saving asks the licence server about the serial again, and SN-1 is refused, so the
        // status reads BadSerialNumber.
        Assert.Contains("<td id=\"licence-status\">BadSerialNumber</td>", page);
        Assert.Contains("The PayPal Fastlane serial number was refused.", page);
    }

    [Fact]
    public async Task Save_in_a_store_scope_overrides_only_the_checked_settings_for_that_store()
    {
        var admin = new Shopper(_store);
        // Switches this admin client to the scope of store 1, so the next saves write
        // store-specific values.
        await admin.Client.GetAsync("/Host/StoreScope?storeId=1");
        try
        {
            // Only ClientId is marked as overridden, so the fee of 3 is not stored for store 1,
            // whose fee reads back as 0.
            var page = await PostConfigureAsync(admin, "save", ("ClientId", "store-client"), ("ClientId_OverrideForStore", "true"), ("AdditionalFee", "3"));
            Assert.Contains("name=\"ClientId_OverrideForStore\"", page);
            Assert.Equal(("store-client", 0m), ((await _store.LoadSettingAsync<PayPalFastlaneSettings>(1)).ClientId, (await _store.LoadSettingAsync<PayPalFastlaneSettings>(1)).AdditionalFee));
            Assert.Equal("fastlane-demo-client", (await _store.LoadSettingAsync<PayPalFastlaneSettings>()).ClientId);

            // Saving again without the override flag drops the store 1 value, so store 1 falls
            // back to the all-stores client id.
            await PostConfigureAsync(admin, "save", ("ClientId", "store-client"));
            Assert.Equal("fastlane-demo-client", (await _store.LoadSettingAsync<PayPalFastlaneSettings>(1)).ClientId);
        }
        finally
        {
            // Deletes every store 1 setting under the data lock, so later tests in the collection
            // see only the all-stores values.
            _store.Data.Locked(() => _store.Data.Settings.RemoveAll(s => s.StoreId == 1));
        }
    }

    [Fact]
    public async Task Create_and_delete_webhook_at_paypal()
    {
        var admin = new Shopper(_store);

        // createwebhook stores the id PayPal returns; the check below looks that id up at the fake
        // API.
        await PostConfigureAsync(admin, "createwebhook");
        var webhookId = (await _store.LoadSettingAsync<PayPalFastlaneSettings>()).WebhookId;
        Assert.False(string.IsNullOrEmpty(webhookId));
        var webhook = JObject.Parse(await (await GetWebhookAtPayPalAsync(webhookId)).Content.ReadAsStringAsync());
        Assert.Equal($"{_store.HostUrl}/Plugins/FNS_PayPalFastLane/Controllers/WebhookListen", (string)webhook["url"]);
        Assert.Contains(webhook["event_types"], t => (string)t["name"] == "PAYMENT.CAPTURE.COMPLETED");

        // deletewebhook clears the stored id to an empty string, and the fake API then answers 404
        // for the old id.
        await PostConfigureAsync(admin, "deletewebhook");
        Assert.Equal("", (await _store.LoadSettingAsync<PayPalFastlaneSettings>()).WebhookId);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await GetWebhookAtPayPalAsync(webhookId)).StatusCode);
    }

    [Fact]
    public async Task Webhook_failures_are_shown()
    {
        var admin = new Shopper(_store);
        // A wrong client secret makes the create call fail and the unknown id UNKNOWN makes the
        // delete call fail; both come back as messages on the page rather than as error responses.
        await using (await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.ClientSecret = "wrong"))
            Assert.Contains("The webhook could not be created at PayPal.", await PostConfigureAsync(admin, "createwebhook"));

        await using (await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.WebhookId = "UNKNOWN"))
            Assert.Contains("The webhook could not be deleted at PayPal.", await PostConfigureAsync(admin, "deletewebhook"));
    }

    [Fact]
    public async Task Debug_log_file_is_written_served_and_cleared()
    {
        var admin = new Shopper(_store);
        // Clearing first means the log holds only lines written during this test.
        await admin.Client.PostAsync("/Admin/PayPalFastlaneSettings/ClearLogFile", null);
        await using var _ = await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.showDebugInfo = true);
        var shopper = new Shopper(_store);
        // Adding to the cart and choosing shipping runs GetOrderTotals with the Ground option,
        // which writes the logged line asserted below while debug output is on.
        await shopper.AddToCartAsync(1);
        await shopper.ShipAsync();

        var file = await admin.Client.GetAsync("/Admin/PayPalFastlaneSettings/GetLogFile");
        Assert.Equal("text/plain", file.Content.Headers.ContentType.MediaType);
        Assert.Equal("Payments.PayPalFastlane.log", file.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("GetOrderTotals called with ShippingOption: Ground || Shipping.FixedByWeightByTotal", await file.Content.ReadAsStringAsync());

        var cleared = await admin.Client.PostAsync("/Admin/PayPalFastlaneSettings/ClearLogFile", null);
        // HttpClient follows the redirect, so the final request URI shows that clearing returns to
        // the configuration page.
        Assert.EndsWith(Configure, cleared.RequestMessage.RequestUri.AbsolutePath);
        var none = await admin.Client.GetAsync("/Admin/PayPalFastlaneSettings/GetLogFile");
        // With the log cleared there is no file to send, so the response is an HTML page, not
        // text/plain.
        Assert.Equal("text/html", none.Content.Headers.ContentType.MediaType);
    }

    [Fact]
    public async Task Extend_trial_shows_the_licence_servers_refusal()
    {
        var page = await new Shopper(_store).Client.GetStringAsync("/Admin/PayPalFastlaneSettings/ExtendTrial");

        Assert.Contains("<p class=\"notification-error\" style=\"color:red\">The trial period cannot be extended.</p>", page);
    }

    [Fact]
    public async Task Licence_status_maps_the_licence_servers_answer()
    {
        // The fake PayPal host also serves the licence endpoints; posting a refusal makes later
        // licence checks for that serial answer with the given status.
        using var payPal = new HttpClient { BaseAddress = new Uri(_store.PayPalUrl) };
        (await payPal.PostAsJsonAsync("/licence/refusals", new { serial_number = "SN-TRIAL", status = "TrialExpired" })).EnsureSuccessStatusCode();
        // Registered is not accepted as a refusal status.
        Assert.False((await payPal.PostAsJsonAsync("/licence/refusals", new { serial_number = "SN-TRIAL", status = "Registered" })).IsSuccessStatusCode);
        await using (await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.SerialNumber = "SN-TRIAL"))
            Assert.Contains("<td id=\"licence-status\">TrialExpired</td>", await new Shopper(_store).Client.GetStringAsync(Configure));

        await using (await _store.ChangeSettingsAsync<PayPalFastlaneSettings>(s => s.SerialNumber = "SN-1"))
        {
            var (status, errors) = await _store.InScopeAsync(async scope =>
            {
                // Points the licence client at a free local port, so its request fails to connect.
                var noServer = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Licence:ServerUrl"] = $"http://127.0.0.1:{StoreFixture.FreePort()}" }).Build();
                var client = new TestDataPlugin(noServer, scope.GetRequiredService<IHttpClientFactory>(), scope.GetRequiredService<ILocalizationService>(),
                    scope.GetRequiredService<Nop.Services.Configuration.ISettingService>(), scope.GetRequiredService<IStoreContext>());
                return (await client.GetLicenseStatusAsync(), client.GetErrors().Count);
            });
            // A failed connection maps to ContactToSupport and records exactly one error.
            Assert.Equal((LicenseStatus.ContactToSupport, 1), (status, errors));
        }

        // Unknown maps to BadProof; a false first argument gives BadSerialNumber even when the
        // status reads Registered; status matching ignores case.
        Assert.Equal(LicenseStatus.BadProof, TestDataPlugin.MapAnswer(true, "Unknown"));
        Assert.Equal(LicenseStatus.BadSerialNumber, TestDataPlugin.MapAnswer(false, "Registered"));
        Assert.Equal(LicenseStatus.Registered, TestDataPlugin.MapAnswer(true, "registered"));
    }
}
