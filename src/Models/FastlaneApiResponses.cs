/*
 * Response shapes returned to the browser during checkout, serialized with Newtonsoft.Json under
 * the camel-case names in each JsonProperty attribute. Every response type carries Success and a
 * nullable Error, so a caller can check Success first and read Error when it is false. Money
 * amounts are typed as strings rather than decimals, so values are passed as ready-made text,
 * while reward point counts stay integers. The two list-bearing types start with empty lists, so a
 * new instance serializes an empty array, not null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    public class GetShippingMethodsResponse
    {
        public GetShippingMethodsResponse()
        {
            // Starting with an empty list means a failed response with no methods added still
            // serializes as "shippingMethods": [].
            ShippingMethods = new List<ShippingMethodDto>();
        }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("shippingMethods")]
        public IList<ShippingMethodDto> ShippingMethods { get; set; }
    }

    public class GetOrderTotalsResponse
    {
        public GetOrderTotalsResponse()
        {
            // Same reason as the shipping list: an instance with no gift cards serializes an empty
            // array unless the property is set to null later.
            GiftCards = new List<GiftCardDto>();
        }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("subtotal")]
        public string? Subtotal { get; set; }

        [JsonProperty("subTotalDiscount")]
        public string? SubTotalDiscount { get; set; }

        [JsonProperty("shipping")]
        public string? Shipping { get; set; }

        [JsonProperty("paymentMethodAdditionalFee")]
        public string? PaymentMethodAdditionalFee { get; set; }

        [JsonProperty("tax")]
        public string? Tax { get; set; }

        /// <summary>
        /// Serialized separately from Tax, so the client can receive a tax string and still be told
        /// whether to show it.
        /// </summary>
        [JsonProperty("displayTax")]
        public bool DisplayTax { get; set; }

        [JsonProperty("orderTotalDiscount")]
        public string? OrderTotalDiscount { get; set; }

        [JsonProperty("giftCards")]
        public List<GiftCardDto> GiftCards { get; set; }

        /// <summary>
        /// A point count, while RedeemedRewardPointsAmount carries the matching money value as
        /// text.
        /// </summary>
        [JsonProperty("redeemedRewardPoints")]
        public int RedeemedRewardPoints { get; set; }

        [JsonProperty("redeemedRewardPointsAmount")]
        public string? RedeemedRewardPointsAmount { get; set; }

        [JsonProperty("total")]
        public string? Total { get; set; }

        [JsonProperty("willEarnRewardPoints")]
        public int WillEarnRewardPoints { get; set; }

        /// <summary>
        /// Text version of WillEarnRewardPoints; both are sent so the client does not format the
        /// number itself.
        /// </summary>
        [JsonProperty("willEarnRewardPointsFormatted")]
        public string? WillEarnRewardPointsFormatted { get; set; }
    }

    public class GiftCardDto
    {
        [JsonProperty("couponCode")]
        public string? CouponCode { get; set; }

        [JsonProperty("amount")]
        public string? Amount { get; set; }

        [JsonProperty("remaining")]
        public string? Remaining { get; set; }
    }

    public class SaveAddressResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        /// <summary>
        /// Country and state come back as codes, not the stored address as a whole.
        /// </summary>
        [JsonProperty("countryCode")]
        public string? CountryCode { get; set; }

        [JsonProperty("stateCode")]
        public string? StateCode { get; set; }
    }

    public class PlaceOrderResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        /// <summary>
        /// Nullable; with Success false and no redirect, the client has only Error to act on.
        /// </summary>
        [JsonProperty("redirectUrl")]
        public string? RedirectUrl { get; set; }
    }
}
