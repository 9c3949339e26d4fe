/*
 * Holds the plain request shapes for the Fastlane checkout steps: shipping and billing addresses,
 * which both reuse FastlaneShippingAddressModel, an email, a shipping option or method id, a
 * single-use payment token and a pickup point value. None of them carry logic or validation, so
 * any property may arrive null.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    // REQUEST/RESPONSE MODELS


    // Shipping API Models
    public class GetShippingMethodsRequest
    {
        public FastlaneShippingAddressModel ShippingAddress { get; set; }
    }

    public class GetOrderTotalsRequest
    {
        public string ShippingOption { get; set; }
    }

    public class SaveShippingAddressRequest
    {
        public FastlaneShippingAddressModel ShippingAddress { get; set; }
        public string Email { get; set; }
    }

    public class SaveBillingAddressRequest
    {
        public FastlaneShippingAddressModel BillingAddress { get; set; }
        public string Email { get; set; }
        public bool SameAsShipping { get; set; }
    }

    public class PlaceAccordionOrderRequest
    {
        public string PaymentToken { get; set; }
        public string Email { get; set; }
        public string ShippingMethodId { get; set; }
    }

    public class SavePickupPointRequest
    {
        /// <summary>
        /// Kept as a raw string; nothing here parses its format.
        /// </summary>
        public string PickupPointValue { get; set; }
    }
}
