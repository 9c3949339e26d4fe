// Stand-in host: does nopCommerce's part for the PayPal Fastlane plug-in and no more. It registers the in-memory
// services and the data of hostdata.json, runs the plug-in's INopStartup, maps its IRouteProvider routes, adds the
// plug-in assembly (with its compiled views) as an application part, reads plugin.json into the plug-in's
// descriptor, installs the plug-in and serves on 127.0.0.1.
using System.Reflection;
using MelveVo.Plugin.Payments.PayPalFastlane;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace NopHost;

public static class NopHostApp
{
    private static readonly Assembly PluginAssembly = typeof(PayPalFastlanePaymentProcessor).Assembly;

    public static async Task<WebApplication> BuildAsync(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(NopHostApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.AddJsonFile("nophost.json", optional: false).AddCommandLine(args);
        configure?.Invoke(builder);

        var root = builder.Environment.ContentRootPath;
        var data = JsonConvert.DeserializeObject<NopData>(File.ReadAllText(Path.Combine(root, "hostdata.json")));
        // the store is reached at the address the host listens on
        if (builder.Configuration["Urls"] is { Length: > 0 } urls)
            data.Stores[0].Url = urls.Split(';')[0].TrimEnd('/') + "/";
        var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(root, "plugin.json")));
        AddServices(builder.Services, data, descriptor);

        foreach (var startup in PluginAssembly.GetTypes().Where(t => typeof(INopStartup).IsAssignableFrom(t) && !t.IsAbstract)
                     .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
            startup.ConfigureServices(builder.Services, builder.Configuration);

        var app = builder.Build();
        EngineContext.Create(app.Services);
        app.UseSession();
        app.UseRouting();
        foreach (var routeProvider in PluginAssembly.GetTypes().Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && !t.IsAbstract)
                     .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
        // nopCommerce maps this route name and pattern to its checkout controller; here the host's
        // Completed page serves it, so URLs generated from the route name reach that page.
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId}", new { controller = "Host", action = "Completed" });
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Host}/{action=Index}/{id?}");

        // Runs on every start, since the data is read afresh from hostdata.json; nopCommerce
        // installs a plug-in once and records it as installed.
        await InstallPluginAsync(app.Services);
        return app;
    }

    private static void AddServices(IServiceCollection services, NopData data, PluginDescriptor descriptor)
    {
        services.AddSingleton(data);
        services.AddSingleton(descriptor);
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddHttpContextAccessor();
        services.AddDistributedMemoryCache();
        services.AddSession();
        services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
        {
            // nopCommerce loads plug-in assemblies from its Plugins folder through its plugin
            // manager; here the referenced assembly is added directly, skipped when a part of that
            // name is already registered.
            foreach (var assembly in new[] { typeof(NopHostApp).Assembly, PluginAssembly })
                if (manager.ApplicationParts.All(p => p.Name != assembly.GetName().Name))
                    foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                        manager.ApplicationParts.Add(part);
        });

        services.AddScoped<WorkContext>();
        services.AddScoped<IWorkContext>(sp => sp.GetRequiredService<WorkContext>());
        services.AddScoped<IStoreContext>(sp => sp.GetRequiredService<WorkContext>());
        services.AddScoped<IWebHelper>(sp => sp.GetRequiredService<WorkContext>());
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<CountryService>();
        services.AddScoped<ICountryService>(sp => sp.GetRequiredService<CountryService>());
        services.AddScoped<IStateProvinceService>(sp => sp.GetRequiredService<CountryService>());
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<Nop.Services.Logging.ILogger, Logger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<PriceService>();
        services.AddScoped<IPriceCalculationService>(sp => sp.GetRequiredService<PriceService>());
        services.AddScoped<IPriceFormatter>(sp => sp.GetRequiredService<PriceService>());
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<OrderTotalCalculationService>();
        services.AddScoped<IOrderTotalCalculationService>(sp => sp.GetRequiredService<OrderTotalCalculationService>());
        services.AddScoped<ITaxService>(sp => sp.GetRequiredService<OrderTotalCalculationService>());
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<ShippingService>();
        services.AddScoped<IShippingService>(sp => sp.GetRequiredService<ShippingService>());
        services.AddScoped<IShippingPluginManager>(sp => sp.GetRequiredService<ShippingService>());
        services.AddScoped<IPickupPluginManager>(sp => sp.GetRequiredService<ShippingService>());

        // settings classes are injected loaded for the current store
        foreach (var type in new[] { typeof(ISettings).Assembly, PluginAssembly }.SelectMany(a => a.GetTypes())
                     .Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
                .LoadSetting(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id));

        // the plug-in's payment method, created with its descriptor as nopCommerce's plugin manager does
        foreach (var type in PluginAssembly.GetTypes().Where(t => typeof(IPaymentMethod).IsAssignableFrom(t) && !t.IsAbstract))
            services.AddScoped(sp =>
            {
                var paymentMethod = (IPaymentMethod)ActivatorUtilities.CreateInstance(sp, type);
                paymentMethod.PluginDescriptor = descriptor;
                return paymentMethod;
            });
    }

    /// <summary>Runs work in a new scope, with EngineContext resolving from it</summary>
    public static async Task<T> InScopeAsync<T>(IServiceProvider services, Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = services.CreateAsyncScope();
        EngineContext.UseScope(scope.ServiceProvider);
        try
        {
            return await work(scope.ServiceProvider);
        }
        finally
        {
            EngineContext.UseScope(null);
        }
    }

    public static Task InScopeAsync(IServiceProvider services, Func<IServiceProvider, Task> work) =>
        InScopeAsync(services, async scope =>
        {
            await work(scope);
            return true;
        });

    /// <summary>Installs the plug-in, then enters the host's PayPal credentials and domain as an admin would</summary>
    public static Task InstallPluginAsync(IServiceProvider services) => InScopeAsync(services, async scope =>
    {
        await scope.GetRequiredService<IPaymentMethod>().InstallAsync();

        var configuration = scope.GetRequiredService<IConfiguration>();
        var settingService = scope.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<PayPalFastlaneSettings>();
        settings.ClientId = configuration["PayPal:ClientId"];
        settings.ClientSecret = configuration["PayPal:ClientSecret"];
        settings.Domain = new Uri((await scope.GetRequiredService<IStoreContext>().GetCurrentStoreAsync()).Url).Host;
        await settingService.SaveSettingAsync(settings);
    });

    public static Task UninstallPluginAsync(IServiceProvider services) =>
        InScopeAsync(services, scope => scope.GetRequiredService<IPaymentMethod>().UninstallAsync());
}
