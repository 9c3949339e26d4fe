// Stand-in for nopCommerce's Nop.Services library: the service interfaces, payment requests and results,
// and plug-in base types that the PayPal Fastlane plug-in calls or implements, written from its call sites.
using System.Linq.Expressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// This stub lists the raw enum names with their integer values as Id and selects the
        /// current value; nopCommerce localizes the names and can exclude values.
        /// </summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObject) where TEnum : struct, Enum
        {
            var values = Enum.GetValues<TEnum>().Select(e => new { Id = Convert.ToInt32(e), Name = e.ToString() });
            return Task.FromResult(new SelectList(values, "Id", "Name", Convert.ToInt32(enumObject)));
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<bool> HasAnyDownloadableProductAsync(int[] productIds);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
        Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup);
        Task DeleteAttributeAsync(GenericAttribute attribute);
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        ISettings LoadSetting(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task UpdateCustomerAsync(Customer customer);
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<Address> GetAddressByIdAsync(int addressId);
        Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
        Task<IList<Address>> GetCustomerAddressesAsync(int customerId);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task InsertCustomerAddressAsync(Customer customer, Address address);
        Task SetCustomerBillingAddressAsync(Customer customer, Address address);
        Task SetCustomerShippingAddressAsync(Customer customer, Address address);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
        Task<Country> GetCountryByThreeLetterCodeAsync(string threeLetterIsoCode);
        Task<IList<Country>> GetAllCountriesForShippingAsync(int languageId = 0);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Orders
{
    public class AppliedGiftCard
    {
        public GiftCard GiftCard { get; set; }
        public decimal AmountCanBeUsed { get; set; }
    }

    public class PlaceOrderResult
    {
        public List<string> Errors { get; } = new();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task CheckOrderStatusAsync(Order order);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        Task<IList<string>> CaptureAsync(Order order);
        Task<IList<string>> RefundAsync(Order order, decimal? amountToRefund = null);
        Task<IList<string>> VoidAsync(Order order);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart);
        Task<(decimal shippingRate, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate, IList<ShoppingCartItem> cart, bool applyToPickupInStore = false);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<int> CalculateRewardPointsAsync(Customer customer, decimal amount);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
    }

    public interface IGiftCardService
    {
        Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);
        Task<decimal> GetGiftCardRemainingAmountAsync(GiftCard giftCard);
    }
}

namespace Nop.Services.Payments
{
    public enum CustomValueDisplayLocation
    {
        ShippingMethod,
        Payment
    }

    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment, bool displayToCustomer = false)
        {
            Name = name;
            Value = value;
            DisplayLocation = displayLocation;
            DisplayToCustomer = displayToCustomer;
        }

        public string Name { get; }
        public string Value { get; }
        public CustomValueDisplayLocation DisplayLocation { get; }
        public bool DisplayToCustomer { get; }
    }

    /// <summary>Values kept with an order, serialized to Order.CustomValuesXml</summary>
    public class CustomValues : Dictionary<string, CustomValue>
    {
        public void Add(CustomValue customValue)
        {
            this[customValue.Name] = customValue;
        }

        public string SerializeToXml()
        {
            return new XElement("CustomValues", Values.Select(v => new XElement("Value",
                new XAttribute("Name", v.Name), new XAttribute("DisplayLocation", v.DisplayLocation),
                new XAttribute("DisplayToCustomer", v.DisplayToCustomer), v.Value))).ToString();
        }

        public void FillByXml(string customValuesXml, bool treatExceptionAsValid = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;

            try
            {
                foreach (var element in XElement.Parse(customValuesXml).Elements("Value"))
                    Add(new CustomValue((string)element.Attribute("Name"), element.Value,
                        Enum.Parse<CustomValueDisplayLocation>((string)element.Attribute("DisplayLocation")),
                        (bool)element.Attribute("DisplayToCustomer")));
            }
            catch (Exception) when (treatExceptionAsValid)
            {
            }
        }
    }

    /// <summary>
    /// This stub's request carries only these fields; nopCommerce's request also holds card details
    /// and recurring-payment data.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    public abstract class PaymentResultBase
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();

        public void AddError(string error)
        {
            Errors.Add(error);
        }
    }

    public class ProcessPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResultBase { }

    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        /// <summary>
        /// Setting Installed here differs from nopCommerce, whose BasePlugin.InstallAsync does
        /// nothing because the plug-in service tracks installation.
        /// </summary>
        public virtual Task InstallAsync()
        {
            PluginDescriptor.Installed = true;
            return Task.CompletedTask;
        }

        public virtual Task UninstallAsync()
        {
            PluginDescriptor.Installed = false;
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Shipping
{
    public class GetShippingOptionResponse
    {
        public List<ShippingOption> ShippingOptions { get; } = new();
        public List<string> Errors { get; } = new();
        public bool Success => !Errors.Any();
    }

    public class GetPickupPointsResponse
    {
        public List<PickupPoint> PickupPoints { get; } = new();
        public List<string> Errors { get; } = new();
        public bool Success => !Errors.Any();
    }

    public interface IShippingRateComputationMethod : IPlugin { }

    public interface IShippingService
    {
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress,
            Customer customer = null, string allowedShippingRateComputationMethodSystemName = "", int storeId = 0);
        Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address,
            Customer customer = null, string providerSystemName = null, int storeId = 0);
    }

    public interface IShippingPluginManager
    {
        Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);
    }
}

namespace Nop.Services.Shipping.Pickup
{
    public interface IPickupPointProvider : IPlugin { }

    public interface IPickupPluginManager
    {
        Task<IList<IPickupPointProvider>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, Customer customer);
    }
}
