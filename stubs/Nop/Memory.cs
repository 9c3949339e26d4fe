// Part of the nopCommerce stand-in: in-memory implementations of the services the PayPal Fastlane plug-in calls.
// They work for real on the data in NopData (settings, customers, addresses, carts, totals, shipping, orders).
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Services.Catalog;
using MsLogger = Microsoft.Extensions.Logging.ILogger<Nop.Services.Logging.Logger>;
using Microsoft.Extensions.Logging;

namespace Nop.Services.Configuration
{
    /// <summary>Settings stored per store as JSON values; store 0 holds the values for all stores</summary>
    public class SettingService : ISettingService
    {
        private readonly NopData _data;

        public SettingService(NopData data)
        {
            _data = data;
        }

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        private Setting Find(string key, int storeId) =>
            _data.Locked(() => _data.Settings.FirstOrDefault(s => s.Name == key && s.StoreId == storeId));

        private void Set(string key, object value, int storeId)
        {
            // Values are stored as JSON here. nopCommerce converts them to strings with type
            // converters, so the stored text can differ for lists and other complex types.
            var json = JsonConvert.SerializeObject(value);
            var setting = Find(key, storeId);
            if (setting != null)
                setting.Value = json;
            else
                _data.Insert(_data.Settings, new Setting { Name = key, Value = json, StoreId = storeId });
        }

        private void Delete(string key, int storeId)
        {
            _data.Locked(() => _data.Settings.RemoveAll(s => s.Name == key && s.StoreId == storeId));
        }

        public ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in SettingProperties(type))
            {
                var key = GetKey(type, property.Name);
                var setting = (storeId > 0 ? Find(key, storeId) : null) ?? Find(key, 0);
                if (setting != null)
                    property.SetValue(settings, JsonConvert.DeserializeObject(setting.Value, property.PropertyType));
            }

            return (ISettings)settings;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            return Task.FromResult((T)LoadSetting(typeof(T), storeId));
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                Set(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);

            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            Set(GetKey(keySelector), keySelector.Compile()(settings), storeId);
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                Delete(GetKey(keySelector), storeId);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return Task.FromResult(Find(GetKey(keySelector), storeId) != null);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = SettingProperties(typeof(T)).Select(p => GetKey(typeof(T), p.Name)).ToHashSet();
            _data.Locked(() => _data.Settings.RemoveAll(s => keys.Contains(s.Name)));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing here, while nopCommerce clears its settings cache.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public class AddressService : IAddressService
    {
        private readonly NopData _data;

        public AddressService(NopData data)
        {
            _data = data;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_data.GetById(_data.Addresses, addressId));

        public Task InsertAddressAsync(Address address)
        {
            _data.Insert(_data.Addresses, address);
            return Task.CompletedTask;
        }

        public Task UpdateAddressAsync(Address address)
        {
            _data.Update(_data.Addresses, address);
            return Task.CompletedTask;
        }
    }

    /// <summary>Attributes of entities per store: strings as they are, other values as JSON</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly NopData _data;

        public GenericAttributeService(NopData data)
        {
            _data = data;
        }

        private GenericAttribute Find(BaseEntity entity, string key, int storeId) => _data.Locked(() =>
            _data.GenericAttributes.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name
                && a.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase) && a.StoreId == storeId));

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = Find(entity, key, storeId);
            if (attribute == null)
                return Task.FromResult(defaultValue);

            return Task.FromResult(typeof(TPropType) == typeof(string)
                ? (TPropType)(object)attribute.Value
                : JsonConvert.DeserializeObject<TPropType>(attribute.Value));
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var attribute = Find(entity, key, storeId);
            // As in SettingService, non-string values are written as JSON. nopCommerce instead
            // stores the string its type converters produce.
            var text = value is string s ? s : value == null ? null : JsonConvert.SerializeObject(value);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    _data.Locked(() => _data.GenericAttributes.Remove(attribute));
            }
            else if (attribute != null)
                attribute.Value = text;
            else
                _data.Insert(_data.GenericAttributes, new GenericAttribute
                {
                    EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId
                });

            return Task.CompletedTask;
        }

        public Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup)
        {
            return Task.FromResult<IList<GenericAttribute>>(_data.Where(_data.GenericAttributes, a => a.EntityId == entityId && a.KeyGroup == keyGroup));
        }

        public Task DeleteAttributeAsync(GenericAttribute attribute)
        {
            _data.Locked(() => _data.GenericAttributes.Remove(attribute));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Customers
{
    public class CustomerService : ICustomerService
    {
        private readonly NopData _data;

        public CustomerService(NopData data)
        {
            _data = data;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_data.GetById(_data.Customers, customerId));

        public Task UpdateCustomerAsync(Customer customer)
        {
            _data.Update(_data.Customers, customer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the Customer.IsGuest flag and ignores onlyActiveCustomerRoles. nopCommerce instead
        /// checks whether the customer belongs to the Guests role.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true) => Task.FromResult(customer.IsGuest);

        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_data.GetById(_data.Addresses, addressId));

        public Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
        {
            var ids = _data.Where(_data.CustomerAddresses, ca => ca.CustomerId == customerId).Select(ca => ca.AddressId).ToHashSet();
            return Task.FromResult<IList<Address>>(_data.Where(_data.Addresses, a => ids.Contains(a.Id)));
        }

        public Task<IList<Address>> GetCustomerAddressesAsync(int customerId) => GetAddressesByCustomerIdAsync(customerId);

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            Task.FromResult(customer.BillingAddressId is int id ? _data.GetById(_data.Addresses, id) : null);

        public Task InsertCustomerAddressAsync(Customer customer, Address address)
        {
            _data.Locked(() => _data.CustomerAddresses.Add(new CustomerAddress { CustomerId = customer.Id, AddressId = address.Id }));
            return Task.CompletedTask;
        }

        private async Task<Address> LinkAsync(Customer customer, Address address)
        {
            if (address.Id == 0)
            {
                _data.Insert(_data.Addresses, address);
                await InsertCustomerAddressAsync(customer, address);
            }

            return address;
        }

        public async Task SetCustomerBillingAddressAsync(Customer customer, Address address)
        {
            customer.BillingAddressId = (await LinkAsync(customer, address)).Id;
            await UpdateCustomerAsync(customer);
        }

        public async Task SetCustomerShippingAddressAsync(Customer customer, Address address)
        {
            customer.ShippingAddressId = (await LinkAsync(customer, address)).Id;
            await UpdateCustomerAsync(customer);
        }
    }
}

namespace Nop.Services.Directory
{
    public class CountryService : ICountryService, IStateProvinceService
    {
        private readonly NopData _data;

        public CountryService(NopData data)
        {
            _data = data;
        }

        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(_data.GetById(_data.Countries, countryId));

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) => Task.FromResult(_data.Where(_data.Countries,
            c => c.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());

        public Task<Country> GetCountryByThreeLetterCodeAsync(string threeLetterIsoCode) => Task.FromResult(_data.Where(_data.Countries,
            c => c.ThreeLetterIsoCode.Equals(threeLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());

        public Task<IList<Country>> GetAllCountriesForShippingAsync(int languageId = 0) =>
            Task.FromResult<IList<Country>>(_data.Where(_data.Countries, c => c.AllowsShipping));

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => Task.FromResult(_data.GetById(_data.StateProvinces, stateProvinceId));

        public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) => Task.FromResult(_data.Where(_data.StateProvinces,
            s => s.Abbreviation.Equals(abbreviation, StringComparison.InvariantCultureIgnoreCase) && (countryId == null || s.CountryId == countryId)).FirstOrDefault());

        public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0) =>
            Task.FromResult<IList<StateProvince>>(_data.Where(_data.StateProvinces, s => s.CountryId == countryId));
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly NopData _data;

        public CurrencyService(NopData data)
        {
            _data = data;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(_data.GetById(_data.Currencies, currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) => Task.FromResult(_data.Where(_data.Currencies,
            c => c.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());

        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
            Task.FromResult(amount * (targetCurrency?.Rate ?? 1));
    }
}

namespace Nop.Services.Localization
{
    public class LocalizationService : ILocalizationService
    {
        private readonly NopData _data;
        private readonly IWorkContext _workContext;

        public LocalizationService(NopData data, IWorkContext workContext)
        {
            _data = data;
            _workContext = workContext;
        }

        /// <summary>The resource's value in the working language; the key itself when there is none</summary>
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            var resource = _data.Where(_data.LocaleStringResources, r => r.LanguageId == language.Id
                && r.ResourceName.Equals(resourceKey, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            return resource?.ResourceValue ?? resourceKey;
        }

        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity
        {
            // Always returns the entity's own property value. nopCommerce first looks up a
            // localized value for the working language and falls back to this one.
            return Task.FromResult(keySelector.Compile()(entity));
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            _data.Locked(() =>
            {
                foreach (var language in _data.Languages)
                foreach (var (name, value) in resources)
                {
                    var resource = _data.LocaleStringResources.FirstOrDefault(r => r.LanguageId == language.Id
                        && r.ResourceName.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                    if (resource != null)
                        resource.ResourceValue = value;
                    else
                        _data.LocaleStringResources.Add(new LocaleStringResource
                        {
                            Id = _data.LocaleStringResources.Select(r => r.Id).DefaultIfEmpty().Max() + 1,
                            LanguageId = language.Id, ResourceName = name, ResourceValue = value
                        });
                }
            });

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            _data.Locked(() => _data.LocaleStringResources.RemoveAll(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase)));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Logging
{
    /// <summary>Writes to the host's log</summary>
    public class Logger : ILogger
    {
        private readonly MsLogger _logger;

        public Logger(MsLogger logger)
        {
            _logger = logger;
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null)
        {
            // The customer argument is ignored by all three methods. nopCommerce stores it with
            // the log entry.
            _logger.LogInformation(exception, "{Message}", message);
            return Task.CompletedTask;
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
        {
            _logger.LogWarning(exception, "{Message}", message);
            return Task.CompletedTask;
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            _logger.LogError(exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    /// <summary>Keeps notifications in TempData ("nop.notifications"), where the views read them</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void Add(string type, string message)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = tempData.Peek(TempDataKey) is string json ? JsonConvert.DeserializeObject<List<string[]>>(json) : new List<string[]>();
            list.Add(new[] { type, message });
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// The encode argument is ignored by both methods. nopCommerce keeps it with the
        /// notification so the message is HTML-encoded when shown.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Add("success", message);

        public void ErrorNotification(string message, bool encode = true) => Add("error", message);
    }
}

namespace Nop.Services.Stores
{
    public class StoreService : IStoreService
    {
        private readonly NopData _data;

        public StoreService(NopData data)
        {
            _data = data;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_data.GetById(_data.Stores, storeId));
    }
}

namespace Nop.Services.Catalog
{
    public class ProductService : IProductService
    {
        private readonly NopData _data;

        public ProductService(NopData data)
        {
            _data = data;
        }

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) =>
            Task.FromResult<IList<Product>>(_data.Where(_data.Products, p => productIds.Contains(p.Id)));

        public Task<bool> HasAnyDownloadableProductAsync(int[] productIds) =>
            Task.FromResult(_data.Where(_data.Products, p => productIds.Contains(p.Id) && p.IsDownload).Any());
    }

    public class PriceService : IPriceCalculationService, IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, currency?.Decimals ?? 2, MidpointRounding.AwayFromZero));

        /// <summary>Formats a price that is already in the working currency, e.g. "12.50 USD"</summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            var currency = await _workContext.GetWorkingCurrencyAsync();
            // Uses the invariant culture and the currency's Decimals only, and ignores showTax.
            // nopCommerce formats with the currency's display locale or custom format and can add
            // a tax suffix.
            var text = price.ToString("N" + currency.Decimals, CultureInfo.InvariantCulture);
            return showCurrency ? $"{text} {currency.CurrencyCode}" : text;
        }

        public Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency) => FormatPriceAsync(price, showCurrency, false);
    }
}

namespace Nop.Core
{
    /// <summary>The current customer (cookie "Nop.customer"), store, currency, language and admin store scope</summary>
    public class WorkContext : IWorkContext, IStoreContext, IWebHelper
    {
        public const string CustomerCookie = "Nop.customer";
        public const string CurrencyAttribute = "CurrencyId";
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";
        private readonly NopData _data;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IServiceProvider _serviceProvider;
        private Customer _customer;

        public WorkContext(NopData data, IHttpContextAccessor httpContextAccessor, IServiceProvider serviceProvider)
        {
            _data = data;
            _httpContextAccessor = httpContextAccessor;
            _serviceProvider = serviceProvider;
        }

        private IGenericAttributeService Attributes => _serviceProvider.GetRequiredService<IGenericAttributeService>();

        public Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return Task.FromResult(_customer);

            var context = _httpContextAccessor.HttpContext;
            if (context != null && Guid.TryParse(context.Request.Cookies[CustomerCookie], out var guid))
                _customer = _data.Where(_data.Customers, c => c.CustomerGuid == guid).FirstOrDefault();

            if (_customer == null)
            {
                _customer = new Customer { CustomerGuid = Guid.NewGuid(), IsGuest = true };
                _data.Insert(_data.Customers, _customer);
                if (context != null && !context.Response.HasStarted)
                    context.Response.Cookies.Append(CustomerCookie, _customer.CustomerGuid.ToString());
            }

            return Task.FromResult(_customer);
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            // Only the customer's attribute and the primary currency are consulted. nopCommerce
            // also limits the choice to published currencies of the current store.
            var currencyId = await Attributes.GetAttributeAsync<int>(await GetCurrentCustomerAsync(), CurrencyAttribute);
            var primaryId = _serviceProvider.GetRequiredService<CurrencySettings>().PrimaryStoreCurrencyId;
            return _data.GetById(_data.Currencies, currencyId) ?? _data.GetById(_data.Currencies, primaryId);
        }

        /// <summary>
        /// Always the first language, whatever the customer chose. nopCommerce picks the working
        /// language from the customer and the store.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(_data.Locked(() => _data.Languages.First()));

        public Task<TaxDisplayType> GetTaxDisplayTypeAsync() =>
            Task.FromResult(_serviceProvider.GetRequiredService<TaxSettings>().TaxDisplayType);

        /// <summary>
        /// Always the first store. nopCommerce matches the store to the request's host.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_data.Locked(() => _data.Stores.First()));

        public async Task<int> GetActiveStoreScopeConfigurationAsync() =>
            await Attributes.GetAttributeAsync<int>(await GetCurrentCustomerAsync(), StoreScopeAttribute);

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request != null
                ? $"{request.Scheme}://{request.Host}{request.PathBase}/"
                : _data.Locked(() => _data.Stores.First()).Url.TrimEnd('/') + "/";
        }
    }
}
