/*
 * Registers the plugin's services with dependency injection at startup: a typed HTTP client for
 * the API client with a fixed timeout and proxy support, plus scoped services. Configure adds no
 * middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Each resolved PayPalFastlaneApiClient receives an HttpClient carrying this timeout.
        services.AddHttpClient<PayPalFastlaneApiClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(PayPalFastlaneDefaults.PaymentRequestTimeout);
        })
        .WithProxy();

        services.AddScoped<IOrderTotalCalculationPayPalService, OrderTotalCalculationPayPalService>();

        services.AddScoped<IPayPalService, PayPalService>();

        services.AddScoped<TestDataPlugin>();
        // A factory is used so the logger is constructed with true.
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Sets where this startup runs among other startup classes.
    /// </summary>
    public int Order => 10;
}
