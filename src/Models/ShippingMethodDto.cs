/*
 * Describes one shipping option as serialized by Newtonsoft.Json under camelCase keys. Every
 * field, including the fee, is a ready-made string, so no arithmetic or currency formatting
 * happens here.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    // REQUEST/RESPONSE MODELS
    public class ShippingMethodDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("fee")]
        public string Fee { get; set; }

        [JsonProperty("systemName")]
        public string SystemName { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
