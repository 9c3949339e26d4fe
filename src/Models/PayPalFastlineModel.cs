/*
 * Carries what the checkout view needs to start the Fastlane widget: PayPal credentials and the
 * sandbox flag, customer details, shipping and pickup options, and country and state lists. The
 * lists start empty, so the view can loop over them without null checks.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Checkout;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    /// <summary>
    /// Represents the model of the Fastlane checkout widget
    /// </summary>
    public record PayPalFastlineModel : BaseNopModel
    {
        public string ClientId { get; set; }

        public string ClientToken { get; set; }

        public bool UseSandbox { get; set; }

        public string CustomerEmail { get; set; }

        public bool IsRegisteredCustomer { get; set; }

        public bool RequiresShipping { get; set; }

        public bool AllowPickUpInStore { get; set; }

        public List<CheckoutPickupPointModel> PickupPoints { get; set; } = new();

        public List<SelectListItem> AvailableCountries { get; set; } = new();

        public List<SelectListItem> AvailableStates { get; set; } = new();

        public List<string> Warnings { get; set; } = new();
    }
}
