// Stand-in for nopCommerce's domain entities and settings (Nop.Core.Domain.*): only the members the
// PayPal Fastlane plug-in and the stand-in host use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// Unlike nopCommerce, whose entity properties have no initializers, this stub gives every new
    /// product fixed defaults: shippable, published and 10000 in stock.
    /// </summary>
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; } = true;
        public bool IsDownload { get; set; }
        public bool Published { get; set; } = true;
        public int StockQuantity { get; set; } = 10000;
    }

    public enum RecurringProductCyclePeriod
    {
        Days = 0,
        Weeks = 10,
        Months = 20,
        Years = 30
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// nopCommerce's Customer has no such flag. Guest status there comes from membership in the
        /// Guests customer role. Here it is a plain property that is true for every new customer.
        /// </summary>
        public bool IsGuest { get; set; } = true;
        public int? ShippingAddressId { get; set; }
        public int? BillingAddressId { get; set; }
        public DateTime? PaypalCardTransactionHistory { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string OfferedShippingOptionsAttribute => "OfferedShippingOptions";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
    }

    public class CustomerSettings : ISettings
    {
        public bool RequireRegistrationForDownloadableProducts { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        /// <summary>
        /// A fixed default of true here. In nopCommerce a new Country starts with AllowsShipping
        /// false.
        /// </summary>
        public bool AllowsShipping { get; set; } = true;
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }

        /// <summary>Units of this currency for one unit of the primary store currency</summary>
        public decimal Rate { get; set; } = 1;

        public int Decimals { get; set; } = 2;
    }

    public class CurrencySettings : ISettings
    {
        /// <summary>
        /// Defaults to currency 1 here. nopCommerce's settings class has no default, so the stored
        /// setting gives the value.
        /// </summary>
        public int PrimaryStoreCurrencyId { get; set; } = 1;
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity { }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Nop.Core.Domain.Payments.PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; } = 1;
        public decimal OrderSubtotal { get; set; }
        public decimal OrderShipping { get; set; }
        public decimal PaymentMethodAdditionalFee { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string ShippingMethod { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public int Quantity { get; set; }
    }

    public class GiftCard : BaseEntity
    {
        public string GiftCardCouponCode { get; set; }
        public decimal Amount { get; set; }
    }

    public class OrderSettings : ISettings
    {
        /// <summary>
        /// True by default here. nopCommerce's settings class leaves it false until a stored
        /// setting says otherwise.
        /// </summary>
        public bool AnonymousCheckoutAllowed { get; set; } = true;
        public decimal MinOrderSubtotalAmount { get; set; }
    }

    public class RewardPointsSettings : ISettings
    {
        public bool Enabled { get; set; }

        /// <summary>PointsForPurchases_Points are earned for each PointsForPurchases_Amount spent</summary>
        public decimal PointsForPurchases_Amount { get; set; } = 10;
        public int PointsForPurchases_Points { get; set; } = 1;
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Rate { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProviderSystemName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
        public string ZipPostalCode { get; set; }
        public string OpeningHours { get; set; }
        public decimal PickupFee { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; } = true;
        public bool FreeShippingOverXEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType
    {
        IncludingTax = 0,
        ExcludingTax = 10
    }

    public class TaxSettings : ISettings
    {
        public TaxDisplayType TaxDisplayType { get; set; } = TaxDisplayType.ExcludingTax;
        public bool ForceTaxExclusionFromOrderSubtotal { get; set; }
        public bool HideTaxInOrderSummary { get; set; }
        public bool HideZeroTax { get; set; }
        public bool ShippingIsTaxable { get; set; } = true;
        public bool PaymentMethodAdditionalFeeIsTaxable { get; set; }

        /// <summary>Percent, for every product of the host's data</summary>
        public decimal DefaultTaxRate { get; set; }
    }
}
