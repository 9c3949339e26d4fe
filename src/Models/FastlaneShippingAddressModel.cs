using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models
{
    /// <summary>
    /// Represents an address entered in the Fastlane checkout widget
    /// </summary>
    public class FastlaneShippingAddressModel
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string City { get; set; }

        public string PostalCode { get; set; }

        /// <summary>
        /// Gets or sets the nopCommerce country identifier; when empty, CountryCode (ISO two-letter) is used
        /// </summary>
        public string CountryId { get; set; }

        public string StateId { get; set; }

        public string CountryCode { get; set; }

        public string StateCode { get; set; }

        public string Phone { get; set; }

        // PayPal's names for the same fields
        [JsonIgnore]
        public string AddressCountryCode => CountryCode;

        [JsonIgnore]
        public string Name => FirstName;

        [JsonIgnore]
        public string FamilyName => LastName;

        [JsonIgnore]
        public string AdminArea2 => City;

        [JsonIgnore]
        public string AdminArea1 => StateCode;

        [JsonIgnore]
        public string PhoneNumber => Phone;
    }
}
