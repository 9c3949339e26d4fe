/*
 * Builds Fastlane card orders, submits them to PayPal, and later adds payment details to placed
 * nopCommerce orders. CreatePaymentAsync checks the customer, store and cart, converts the order
 * total through ConvertAmountAsync, and builds a FastlaneOrderRequest with one purchase unit and
 * an optional shipping block. It sends that request through the shared PayPalFastlaneApiClient.
 * AddPaymentDetailsToOrderAsync reads the order's custom values XML, may fetch the PayPal order to
 * learn its payment source, and writes AVS, CVV, paid-with and payer-account entries back into
 * that XML. Debug logging is gated by a flag read once from the injected settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Helpers;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Security;
using System.Collections.Generic;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Services
{
    public class PayPalService : IPayPalService
    {
        #region Fields
        
        private readonly CurrencySettings _currencySettings;        
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ISettingService _settingService;
        
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IAddressService _addressService;
        private readonly IShoppingCartService _shoppingCartService;

        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;        

        private readonly ShoppingCartSettings _shoppingCartSettings;
            
        /// <summary>
        /// Shared API client. AddPaymentDetailsToOrderAsync calls UseSettings with the order's
        /// store settings before fetching, while CreatePaymentAsync calls the client without doing
        /// so.
        /// </summary>
        private readonly PayPalFastlaneApiClient _apiClient;
        private readonly PayPalFastlaneSettings _payPalFastlaneSettings;                
        /// <summary>
        /// Copied from the injected settings in the constructor. Every debug branch below checks
        /// this copy, not the per-store settings loaded inside the methods.
        /// </summary>
        bool showDebugInfo = false;
        
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor

        public PayPalService(CurrencySettings currencySettings,
            ICurrencyService currencyService,
            ICustomerService customerService,
            IPriceCalculationService priceCalculationService,
            ISettingService settingService,
            
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IAddressService addressService,
            IShoppingCartService shoppingCartService,
            IStoreService storeService,
            IWorkContext workContext,
            ShoppingCartSettings shoppingCartSettings,
            PayPalFastlaneApiClient apiClient,
            PayPalFastlaneSettings paypalPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _currencySettings = currencySettings;            
            _currencyService = currencyService;
            _customerService = customerService;
            _priceCalculationService = priceCalculationService;
            _settingService = settingService;
            
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _addressService = addressService;
            _shoppingCartService = shoppingCartService;

            _storeService = storeService;
            _workContext = workContext;

            _shoppingCartSettings = shoppingCartSettings;
            
            _apiClient = apiClient;
            _payPalFastlaneSettings = paypalPaymentSettings;
            showDebugInfo = _payPalFastlaneSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion
        
        #region Utilities

        /// <summary>
        /// Single gate for debug output: it returns without logging when the flag is off or no
        /// logger was injected, so callers can call it unconditionally.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!showDebugInfo || _zendatraLogger == null) return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Calculate subscription starting date
        /// </summary>
        /// <param name="period">Cycle period</param>
        /// <param name="length">Cycle lenght</param>
        /// <returns>yyyy-MM-dd</returns>
        protected string GetStartDate(RecurringProductCyclePeriod period, int length)
        {
            // Starts from UTC shifted back seven hours and moves forward by length units of the
            // period; a period not listed leaves the shifted time as it is. Example: Weeks with
            // length 2 adds 7 × 2 = 14 days.
            var startDate = DateTime.UtcNow.AddHours(-7);
            switch (period)
            {
                case RecurringProductCyclePeriod.Days:
                    startDate = startDate.AddDays(length);
                    break;

                case RecurringProductCyclePeriod.Weeks:
                    startDate = startDate.AddDays(7 * length);
                    break;

                case RecurringProductCyclePeriod.Months:
                    startDate = startDate.AddMonths(length);
                    break;

                case RecurringProductCyclePeriod.Years:
                    startDate = startDate.AddYears(length);
                    break;
            }

            // Only the date part is returned, so the time of day is dropped.
            return startDate.ToString("yyyy-MM-dd");
        }

        #endregion
        #region Methods

        /// <summary>
        /// Create order on paypal
        /// </summary>
        /// <param name="processPaymentRequest">Process payment request</param>
        /// <param name="paymentToken">Single-use card payment token</param>
        /// <returns></returns>
        public async Task<FastlaneOrderResponse> CreatePaymentAsync(ProcessPaymentRequest processPaymentRequest, string paymentToken)
        {        
            //get customer entity by id
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            // These lookups run outside the try block, so their exceptions reach the caller
            // unwrapped and are never debug-logged.
            if (customer == null)
                throw new Exception("Customer not found");

            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store == null)
                throw new Exception("Storage not found");

            // Defaults to the primary store currency. The per-store settings below may replace it
            // with the working currency, and its code is what ConvertAmountAsync receives.
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);            
            
            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);

            // Only standard cart items for the payment's store are checked; an empty cart stops
            // the method before any conversion or API call.
            if (!shoppingCart.Any())
                throw new Exception("There is no item in shopping cart");              
                   
            // The per-store settings choose which currency code is passed on. ConvertAmountAsync
            // uses that code only when the injected settings' SupportMultiCurrency is also true.
            var settings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(processPaymentRequest.StoreId);            
            if (settings.SupportMultiCurrency)
            {
                currency = await _workContext.GetWorkingCurrencyAsync();
            }

            try
            {
                // Convert amount and currency consistently
                var (convertedAmount, convertedCurrency) = await ConvertAmountAsync(
                    processPaymentRequest.OrderTotal,
                    _payPalFastlaneSettings.SupportMultiCurrency,
                    currency.CurrencyCode);
                
                // Load shipping address if available
                Address? shippingAddress = null;
                // A saved shipping address id decides two things: whether a shipping block is
                // attached, and whether the preference sent is SET_PROVIDED_ADDRESS or
                // NO_SHIPPING.
                if (customer.ShippingAddressId.HasValue)
                {
                    shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value);
                }

                
                // Fastlane v2 order request (no external SDK types)
                var orderRequest = new FastlaneOrderRequest
                {
                    Intent = _payPalFastlaneSettings.TransactMode == TransactMode.Authorize ? "AUTHORIZE" : "CAPTURE",
                    PurchaseUnits = new List<PurchaseUnit>
                    {
                        new PurchaseUnit
                        {
                            // The order GUID fills the reference, custom and invoice ids alike, so
                            // the PayPal order can be matched to this order by any of them.
                            ReferenceId = processPaymentRequest.OrderGuid.ToString(),
                            CustomId = processPaymentRequest.OrderGuid.ToString(),
                            InvoiceId = processPaymentRequest.OrderGuid.ToString(),
                            Amount = new Amount
                            {
                                CurrencyCode = convertedCurrency.CurrencyCode,
                                Value = PayPalFastlaneApiClient.FormatAmount(convertedAmount, convertedCurrency.CurrencyCode)
                            },
                        }
                    },
                    PaymentSource = new PaymentSource
                    {
                        Card = new CardPaymentSource
                        {
                            SingleUseToken = paymentToken
                        }
                    },
                    ApplicationContext = new ApplicationContext
                    {
                        BrandName = store.Name,
                        ShippingPreference = shippingAddress == null ? "NO_SHIPPING" : "SET_PROVIDED_ADDRESS"
                    }
                };
                
                // Hydrate State Name as Abbreviation
                if (shippingAddress != null)
                {
                    // A missing id is passed as 0; when no country or state comes back, the
                    // fallbacks below apply.
                    var country = await _countryService.GetCountryByIdAsync(shippingAddress.CountryId ?? 0);
                    var state = await _stateProvinceService.GetStateProvinceByIdAsync(shippingAddress.StateProvinceId ?? 0);                    

                    string? adminArea1 = null;
                    if (state != null)
                    {
                        // Prefers the state abbreviation and falls back to the full name when the
                        // abbreviation is blank. With no state the value stays null, and
                        // NullValueHandling.Ignore leaves it out of the debug JSON.
                        adminArea1 = !string.IsNullOrWhiteSpace(state.Abbreviation)
                            ? state.Abbreviation
                            : state.Name;
                    }


                    // Example: first name Ann with an empty last name gives "Ann ", which is
                    // trimmed to "Ann"; a missing country becomes "US".
                    orderRequest.PurchaseUnits[0].Shipping = new ShippingDetail
                    {                        
                        Name = new ShippingName
                        {
                            FullName = $"{shippingAddress.FirstName} {shippingAddress.LastName}".Trim()
                        },
                        Address = new ShippingAddress
                        {
                            AddressLine1 = shippingAddress.Address1,
                            AddressLine2 = shippingAddress.Address2,
                            AdminArea2 = shippingAddress.City,                            
                            AdminArea1 = adminArea1,
                            PostalCode = shippingAddress.ZipPostalCode,
                            CountryCode = country?.TwoLetterIsoCode ?? "US"
                        }
                    };
                }                

                // Debug-safe serialized body (payment token masked)
                if (showDebugInfo)
                {
                    // Nulls are skipped and the output is indented. Every occurrence of the
                    // payment token is replaced before logging, so the token is absent from the
                    // logged text.
                    var reqJson = JsonConvert.SerializeObject(orderRequest, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Newtonsoft.Json.Formatting.Indented
                    });                    
                    await LogDebugAsync($"paypalOrderRequest: {reqJson.Replace(paymentToken, "[PAYMENT_TOKEN]")}");
                }

                // Call PayPal
                var paypalOrderResponse = await _apiClient.CreateOrderAsync(orderRequest);

                // A response without an id counts as failure. The exception thrown here is caught
                // by the general handler below and rethrown with the same message.
                if (string.IsNullOrEmpty(paypalOrderResponse.Id))
                {                    
                    if (showDebugInfo)
                    {
                        // Writes straight to the logger rather than through LogDebugAsync, but
                        // only inside the same flag check.
                        await _zendatraLogger.LogMessageAsync("Fastlane order unsuccessful. No order id returned.");
                    }

                    throw new Exception("Fastlane order unsuccessful. No order id returned. Please try again.");
                }

                if (showDebugInfo)
                {
                    await LogDebugAsync($"paypalOrderResponse:Status: {paypalOrderResponse.Status}");
                }

                // Return the order response
                return paypalOrderResponse;
            }
            catch (PayPalApiException ppEx)
            {                
                // PayPal API failures are rethrown as a plain Exception that carries only the
                // message. The raw response content appears only in the debug log.
                if (showDebugInfo)
                {
                    await LogDebugAsync($"Class: PayPalService; Exception: {ppEx.Message}; responseContent: {ppEx.ResponseContent}");
                }

                throw new Exception(ppEx.Message);
            }
            catch (Exception exc)
            {
                if (showDebugInfo)
                {
                    await LogDebugAsync($"Class: PayPalService; Exception: {exc.Message}");
                }
                
                // Any other failure is also rewrapped with its message only, so callers see a
                // plain Exception and not the original type.
                throw new Exception(exc.Message);
            }
        }
        
        /// <summary>
        /// Convert specified amount
        /// </summary>
        /// <param name="oldamount">Amount</param>
        /// <param name="supportMultiCurrency">Whether support multi currency</param>
        /// <param name="customerCurrencyCode">Customer currency Code</param>
        /// <returns>A task that represents the asynchronous operation values ​​that
        /// are the amount of the conversion and currency used</returns>
        public virtual async Task<(decimal amount, Currency currency)> ConvertAmountAsync(decimal oldamount, bool supportMultiCurrency, string customerCurrencyCode)
        {
            // Starts from the primary store currency and switches to the currency matching
            // customerCurrencyCode only when multi-currency is on. The amount is then converted
            // out of the primary currency and optionally rounded.
            decimal amount = oldamount;
            //get currency of specified code
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (supportMultiCurrency)
            {
                currency = await _currencyService.GetCurrencyByCodeAsync(customerCurrencyCode);
            }

            //convert price
            amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

            //round price
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

            // Example: with a target currency rate of 0.9, 100.00 becomes 90.00. Rounding then
            // applies only if RoundPricesDuringCalculation is set.
            return (amount, currency);
        }
                        
        /// <summary>
        /// Convert the order amount according to the currency of the order
        /// </summary>
        /// <param name="oldamount"></param>
        /// <param name="supportMultiCurrency"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public virtual async Task<(decimal amount, Currency currency)> ConvertOrderAmountAsync(decimal oldamount, bool supportMultiCurrency, Order order)
        {
            // uses the exchange rate at the time of the order
            if (!supportMultiCurrency)
                return await ConvertAmountAsync(oldamount, supportMultiCurrency, order.CustomerCurrencyCode);

            //get currency of specified code
            var currency = (await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode))
                ?? throw new NopException($"{order.CustomerCurrencyCode} currency not found (order id: {order.Id})");

            // Uses the rate stored on the order, not the current one; for example, 50.00 at a
            // stored rate of 1.2 gives 60.00. When multi-currency is off, the method instead
            // delegates to ConvertAmountAsync, which ignores the order's code and converts into
            // the primary store currency.
            var amount = oldamount * order.CurrencyRate;

            //round price
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

            // Returns the currency found by the order's code, so callers format the amount in that
            // currency. An unknown code has already thrown NopException before any arithmetic.
            return (amount, currency);
        }
                
        /// <summary>
        /// Adds any PayPal-specific custom values to the order.
        /// Returns true if the order was modified and should be persisted.
        /// </summary>
        /// <param name="order">Order to update</param>
        /// <param name="processorResponse">Authorized transaction response (optional)</param>
        /// <param name="paypalOrderId">PayPal Order ID to look up the payment source for PaidWith and Account (optional)</param>
        /// <returns>True if custom values were updated, otherwise false.</returns>
        public virtual async Task<bool> AddPaymentDetailsToOrderAsync(
            Order order,
            ProcessorResponse processorResponse,
            string paypalOrderId)
        {
            // A null order throws. processorResponse and paypalOrderId may be null, and
            // processorResponse is only dereferenced where addAvs or addCvv guarantee a code.
            ArgumentNullException.ThrowIfNull(order);

            var customValues = new CustomValues();
            // Existing values are loaded first, so entries already on the order are kept and only
            // missing ones are added.
            customValues.FillByXml(order.CustomValuesXml, treatExceptionAsValid: false);

            // Non-empty XML that yields no values is left alone rather than replaced with a newly
            // built set.
            if (!string.IsNullOrWhiteSpace(order.CustomValuesXml) && !customValues.Any())
            {
                return false;
            }

            // AVS and CVV are added only when the processor supplied a code and the order lacks
            // that entry, so a repeated call never overwrites an earlier result.
            var addAvs = !string.IsNullOrWhiteSpace(processorResponse?.AvsCode)
                && !customValues.TryGetValue(PayPalFastlaneDefaults.AvsResultCustomValue, out _);
            var addCvv = !string.IsNullOrWhiteSpace(processorResponse?.CvvCode)
                && !customValues.TryGetValue(PayPalFastlaneDefaults.Cvv2ResultCustomValue, out _);

            // Returns early when neither code is new and there is either no usable PayPal order id
            // or a paid-with entry already exists. Example: an order that already holds AVS, CVV
            // and paid-with returns false without any API call.
            if (!addAvs && !addCvv && (!PayPalFastlaneApiClient.IsValidOrderId(paypalOrderId) || customValues.TryGetValue(PayPalFastlaneDefaults.PaidWithCustomValue, out _)))
            {
                return false;
            }

            PaymentSourceResponse? paymentSource = null;
            // The lookup feeds only the card brand, paid-with and payer-account values. It runs
            // whenever the id is valid, even if only AVS or CVV is being added.
            if (PayPalFastlaneApiClient.IsValidOrderId(paypalOrderId))
            {
                try
                {
                    var settings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(order.StoreId);
                    // The shared client is switched to the order's store settings before the
                    // fetch.
                    _apiClient.UseSettings(settings);
                    var fetched = await _apiClient.GetOrderAsync(paypalOrderId);
                    paymentSource = fetched?.PaymentSource;
                }
                catch (Exception ex)
                {
                    // A failed fetch is only logged, and only with debug on. paymentSource stays
                    // null, and the helpers below then format from no source.
                    await LogDebugAsync(
                        $"PayPal: order _{order.Id}. Could not fetch PayPal order {paypalOrderId} for Paid With / payer_account. {ex.Message}");
                }
            }

            // The card brand comes from a payment source that may be null, and it is used only in
            // formatting the AVS entry.
            var cardBrand = PaymentDetailsHelper
                .GetCardBrand(paymentSource);


            if (addAvs)
            {
                SetCustomValue(
                    PayPalFastlaneDefaults.AvsResultCustomValue,
                    PaymentDetailsHelper.FormatAvs(processorResponse.AvsCode, cardBrand));
            }

            if (addCvv)
            {
                SetCustomValue(
                    PayPalFastlaneDefaults.Cvv2ResultCustomValue,
                    PaymentDetailsHelper.FormatCvv(processorResponse.CvvCode));
            }

            // Paid-with and payer-account are filled only when absent. A blank result leaves the
            // entry missing, so a later call with a valid order id can try again.
            if (!customValues.TryGetValue(PayPalFastlaneDefaults.PaidWithCustomValue, out _))
            {
                SetCustomValue(PayPalFastlaneDefaults.PaidWithCustomValue, PaymentDetailsHelper.FormatPaidWith(paymentSource, null));
            }

            if (!customValues.TryGetValue(PayPalFastlaneDefaults.PayerAccountCustomValue, out _))
            {
                SetCustomValue(PayPalFastlaneDefaults.PayerAccountCustomValue, PaymentDetailsHelper.FormatPayerAccount(paymentSource));
            }            

            // The rebuilt XML replaces the order's field, but nothing is saved here; the true
            // result tells the caller to persist the order.
            order.CustomValuesXml = customValues.SerializeToXml();

            await LogDebugAsync(
                $"PayPal: order _{order.Id}. Added payment details.{PaymentDetailsHelper.FormatLogDetails(processorResponse, paymentSource)}");

            return true;

            // Local helper that replaces an entry by name. The old value is removed first, and a
            // blank new value leaves the entry absent instead of storing an empty string.
            void SetCustomValue(string name, string value)
            {
                customValues.Remove(name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    customValues.Add(new CustomValue(name, value));
                }
            }
        }
                
        #endregion
    }
}
