/*
 * Checks the plugin's install lifecycle on the shared store host. The first test reads what
 * install left behind: the settings, the payment activation, a locale resource and the status text
 * on the home page. The second uninstalls through the host's plugin endpoint, checks that
 * settings, activation and resources are gone, and then reinstalls. Both tests are in the "store"
 * collection, so xUnit runs them one at a time over one StoreFixture, and the reinstall leaves the
 * host as the other test classes expect it.
 */
using MelveVo.Plugin.Payments.PayPalFastlane;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Xunit;

namespace PayPalFastlane.Tests;

[Collection("store")]
public class InstallTests
{
    private readonly StoreFixture _store;

    public InstallTests(StoreFixture store)
    {
        _store = store;
    }

    /// <summary>
    /// Resolves ILocalizationService in a fresh fixture scope for each lookup. The uninstall test
    /// relies on a missing resource coming back as its own key.
    /// </summary>
    private Task<string> ResourceAsync(string key) =>
        _store.InScopeAsync(scope => scope.GetRequiredService<ILocalizationService>().GetResourceAsync(key));

    [Fact]
    public async Task Install_saves_default_settings_adds_resources_and_activates_the_payment_method()
    {
        var settings = await _store.LoadSettingAsync<PayPalFastlaneSettings>();
        Assert.Equal(TransactMode.Authorize, settings.TransactMode);
        Assert.True(settings.UseSandbox);
        Assert.Equal("fastlane-demo-client", settings.ClientId);
        Assert.Contains(PayPalFastlaneDefaults.SystemName, (await _store.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
        Assert.Equal("Pay by card with PayPal Fastlane", await ResourceAsync("Plugins.Payments.MelveVo.PayPal.Fastlane.PaymentMethodDescription"));

        var page = await _store.NewClient().GetStringAsync("/");
        Assert.Contains("Installed and active. Pay by card with PayPal Fastlane. Recurring payments: NotSupported.", page);
        Assert.Contains("/Admin/PayPalFastlaneSettings/Configure", page);
    }

    [Fact]
    public async Task Uninstall_removes_settings_and_plugin_resources_and_deactivates_then_install_restores()
    {
        var client = _store.NewClient();
        try
        {
            var page = await (await client.PostAsync("/Host/Plugin", new FormUrlEncodedContent(new Dictionary<string, string> { ["operation"] = "uninstall" }))).Content.ReadAsStringAsync();
            Assert.Contains("Not installed.", page);
            Assert.Null((await _store.LoadSettingAsync<PayPalFastlaneSettings>()).ClientId);
            Assert.DoesNotContain(PayPalFastlaneDefaults.SystemName, (await _store.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            var key = "Plugins.Payments.PayPalFastlane.Error.General";
            Assert.Equal(key, await ResourceAsync(key));
        }
        finally
        {
            // This runs in finally so that a failed assertion above still reinstalls the plugin,
            // because every other class in the collection shares this host and needs the payment
            // method installed and active.
            await client.PostAsync("/Host/Plugin", new FormUrlEncodedContent(new Dictionary<string, string> { ["operation"] = "install" }));
        }

        Assert.Contains(PayPalFastlaneDefaults.SystemName, (await _store.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
    }
}
