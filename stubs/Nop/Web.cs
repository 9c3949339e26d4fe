// Stand-in for nopCommerce's Nop.Web.Framework and Nop.Web libraries: the MVC base classes, attributes, models and
// extensions that the PayPal Fastlane plug-in uses, written from its call sites. Sign-in and admin permissions are
// not rebuilt: the permission and store-access attributes let every request run.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller { }

    /// <summary>Selects the action when the posted form holds one of the given button names</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;

            return _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// Only sets the area; nopCommerce's admin base controller also has filters admitting only
    /// customers allowed into the admin.
    /// </summary>
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller { }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute
    {
        /// <summary>
        /// The permission name is ignored and nothing is checked; nopCommerce's filter refuses
        /// customers lacking that permission.
        /// </summary>
        public CheckPermissionAttribute(string permissionSystemName) { }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckAccessPublicStoreAttribute : Attribute
    {
        /// <summary>
        /// Does nothing; nopCommerce's filter, unless ignore is true, turns away customers not
        /// allowed to browse the public store.
        /// </summary>
        public CheckAccessPublicStoreAttribute(bool ignore = false) { }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class CheckAccessClosedStoreAttribute : Attribute
    {
        /// <summary>
        /// Does nothing; nopCommerce's filter, unless ignore is true, sends visitors of a closed
        /// store to its closed-store page.
        /// </summary>
        public CheckAccessClosedStoreAttribute(bool ignore = false) { }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
        {
            return Task.FromResult<IViewComponentResult>(View(viewName, model));
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>A plug-in's routes, registered by the host</summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// Sends the client's requests through the host's proxy setting ("Proxy:Address"): the scheme, host and port of
        /// each request are replaced by the proxy's; without the setting, requests go where they are addressed
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder)
        {
            return httpClientBuilder.AddHttpMessageHandler(services =>
                new ProxyHandler(services.GetRequiredService<IConfiguration>()["Proxy:Address"]));
        }

        private class ProxyHandler : DelegatingHandler
        {
            private readonly string _proxyAddress;

            public ProxyHandler(string proxyAddress)
            {
                _proxyAddress = proxyAddress;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // nopCommerce's WithProxy instead gives the client's handler a web proxy and keeps
                // the request address; here the address itself is rewritten.
                if (!string.IsNullOrEmpty(_proxyAddress) && request.RequestUri != null)
                {
                    var proxy = new Uri(_proxyAddress);
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = proxy.Scheme, Host = proxy.Host, Port = proxy.Port }.Uri;
                }

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace Nop.Web.Models.Checkout
{
    public record CheckoutPickupPointModel : Nop.Web.Framework.Models.BaseNopModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProviderSystemName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string CountryName { get; set; }
        public string ZipPostalCode { get; set; }
        public string OpeningHours { get; set; }
        public string PickupFee { get; set; }
    }
}
