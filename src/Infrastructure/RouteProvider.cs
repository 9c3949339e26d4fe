using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure;

/// <summary>
/// Registers the route of the webhook URL that the plugin registers at PayPal
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute("Plugin.Payments.PayPalFastlane.WebhookListen",
            "Plugins/FNS_PayPalFastLane/Controllers/WebhookListen",
            new { controller = "PayPalFastlanePayment", action = "WebhookEventsHandler" });
    }

    public int Priority => 0;
}
