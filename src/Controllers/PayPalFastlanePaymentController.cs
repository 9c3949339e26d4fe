using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using MelveVo.Plugin.Payments.PayPalFastlane.Validators;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Tax;
using Nop.Core.Domain.Directory;
using Newtonsoft.Json.Linq;
using static MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane.SetPaymentTokenResponse;
using Nop.Core.Domain.Messages;
using Microsoft.Extensions.Primitives;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

public partial class PayPalFastlanePaymentController : BasePaymentController
{
    #region Fields

    private readonly IOrderService _orderService;
    private readonly ICustomerService _customerService;
    private readonly IShippingService _shippingService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IAddressService _addressService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ILocalizationService _localizationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICurrencyService _currencyService;
    private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IShippingPluginManager _shippingPluginManager;
    private readonly ITaxService _taxService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly ILogger _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ShippingSettings _shippingSettings;
    private readonly TaxSettings _taxSettings;
    private readonly RewardPointsSettings _rewardPointsSettings;
    private readonly IPaymentService _paymentService;
    private readonly IGiftCardService _giftCardService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IPayPalService _payPalService;
    private readonly PayPalFastlaneApiClient _apiClient;
    private readonly PayPalFastlaneSettings _paypalPaymentSettings;
    private bool _showDebugInfo;
    private readonly ZENDATRALogger fnLogger;
    #endregion

    #region Ctor

    public PayPalFastlanePaymentController(IOrderService orderService,
        ICustomerService customerService,
        IShippingService shippingService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IAddressService addressService,
        IOrderProcessingService orderProcessingService,
        ILocalizationService localizationService,
        IGenericAttributeService genericAttributeService,
        ICurrencyService currencyService,
        IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        IShippingPluginManager shippingPluginManager,
        ITaxService taxService,
        IWorkContext workContext,
        IStoreContext storeContext,
        ILogger logger,
        IHttpContextAccessor httpContextAccessor,
        ShippingSettings shippingSettings,
        TaxSettings taxSettings,
        RewardPointsSettings rewardPointsSettings,
        IPaymentService paymentService,
        IGiftCardService giftCardService,
        IPriceFormatter priceFormatter,        
        IPayPalService paypalService,
        PayPalFastlaneApiClient apiClient,
        PayPalFastlaneSettings paypalPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _orderService = orderService;
        _shippingService = shippingService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _addressService = addressService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _genericAttributeService = genericAttributeService;
        _currencyService = currencyService;
        _orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _shippingPluginManager = shippingPluginManager;
        _taxService = taxService;
        _workContext = workContext;
        _storeContext = storeContext;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _shippingSettings = shippingSettings;
        _taxSettings = taxSettings;
        _rewardPointsSettings = rewardPointsSettings;
        _paymentService = paymentService;
        _giftCardService = giftCardService;
        _priceFormatter = priceFormatter;
        _payPalService = paypalService;
        _apiClient = apiClient;
        _paypalPaymentSettings = paypalPaymentSettings;
        _showDebugInfo = _paypalPaymentSettings.showDebugInfo;
        fnLogger = zendatraLogger;
    }

    #endregion

    #region Debug Info
    private async Task InfoTrace(string message)
    {
        try
        {
            if ( !_showDebugInfo)
                return;

            await fnLogger.LogAsync("INFO", "Fastlane", $"message:{message}");
        }
        catch
        {
        }
    }

    private async Task OrderNote(Order order, string note)
    {
        try
        {
            if (!_showDebugInfo)
                return;

            var orderNote = new Nop.Core.Domain.Orders.OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);
        }
        catch
        {
        }
    }
    #endregion

    #region Helpers

    private async Task<string> GetFastlaneSelectedShippingMethodNameAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        var genericAttributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, nameof(Customer));
        var shippingOption = genericAttributes?.FirstOrDefault(x => x.Key == NopCustomerDefaults.SelectedShippingOptionAttribute);

        if (shippingOption == null || string.IsNullOrEmpty(shippingOption.Value))
            return null;

        var parts = shippingOption.Value.Split('_');
        var systemName = parts.Length > 2 ? parts[2] : shippingOption.Value;

        var shippingRateComputationMethodsResult = await _shippingService.LoadActiveShippingRateComputationMethodsAsync(customer, 0);
        var shippingMethods = new List<ShippingOption>();

        foreach (var srcmProvider in shippingRateComputationMethodsResult)
        {
            var srcm = srcmProvider.Value;

            var sroList = await srcm.GetShippingOptionsAsync(shoppingCart.ToList(), customer.BillingAddressId == null ? null : await _addressService.GetAddressByIdAsync((int)customer.BillingAddressId), customer, store.Id);

            if (srcm.PluginDescriptor.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase))
            {
                var shippingMethod = sroList.ShippingOptions.FirstOrDefault(x => x.Name == shippingOption.Value);
                if (shippingMethod != null)
                    return shippingMethod.Name;
            }
        }

        return null;
    }

    private bool AreAddressesSame(Address source, Address target)
    {
        return
            string.Equals(source.FirstName?.Trim(), target.FirstName?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.LastName?.Trim(), target.LastName?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.Email?.Trim(), target.Email?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.Address1?.Trim(), target.Address1?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.Address2?.Trim() ?? "", target.Address2?.Trim() ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.City?.Trim(), target.City?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.ZipPostalCode?.Trim(), target.ZipPostalCode?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(source.PhoneNumber?.Trim(), target.PhoneNumber?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            source.CountryId == target.CountryId &&
            source.StateProvinceId == target.StateProvinceId;
    }

    private async Task<bool> InstantiateAddressAsync(Customer customer, FastlaneShippingAddressModel fastlaneAddress, string email, bool isBillingAddress = false)
    {
        FnLogger fnTempLogger = new FnLogger();
        fnTempLogger.Info("InstantiateAddressAsync [START]", new { customer, fastlaneAddress, email, isBillingAddress });

        try
        {
            var countryCode = fastlaneAddress?.AddressCountryCode;
            var country = await _countryService.GetCountryByThreeLetterCodeAsync(countryCode);            

            var existingAddress = isBillingAddress
                ? await _customerService.GetAddressByIdAsync(customer.BillingAddressId ?? 0)
                : await _customerService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            if (existingAddress == null)
            {
                if( isBillingAddress == false)// Estando en modo Express Shortcut, el nopcommerce se limita a utilizar el objeto address
                {
                    // Retrieve all shipping addresses
                    var addresses = await _customerService.GetCustomerAddressesAsync(customer.Id);

                    // If address exist use existing address, else create new address
                    existingAddress = addresses.Where(
                        address =>
                        address.FirstName?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.Name?.Trim().ToLower().Replace(" ", "") &&
                        address.LastName?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.FamilyName?.ToLower().Trim().Replace(" ", "")  &&
                        address.Email?.ToLower().Trim().Replace(" ", "") == email?.ToLower().Trim().Replace(" ", "") &&
                        address.Address1?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AddressLine1?.ToLower().Trim().Replace(" ", "")  &&
                        address.Address2?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AddressLine2?.ToLower().Trim().Replace(" ", "") &&
                        address.City?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AdminArea2?.ToLower().Trim().Replace(" ", "")  &&
                        address.ZipPostalCode?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.PostalCode?.ToLower().Trim().Replace(" ", "") &&
                        address.CountryId == country?.Id &&
                        address.PhoneNumber?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.PhoneNumber?.Trim().Replace(" ", ""))
                        .OrderByDescending(address => address.Id)
                        .FirstOrDefault();

                    // If address was found set in customer.ShippingAddressId = existingAddress.Id
                    if (existingAddress != null) await _customerService.SetCustomerShippingAddressAsync(customer, existingAddress);
                    else
                    {
                        // Instantiate new address using fastLane data                        
                        var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(fastlaneAddress.AdminArea1, country?.Id ?? 0);
                        var newAddress = new Address
                        {
                            FirstName = fastlaneAddress.Name ?? customer.FirstName,
                            LastName = fastlaneAddress.FamilyName ?? customer.LastName,
                            Email = email ?? customer.Email,
                            Address1 = fastlaneAddress.AddressLine1,
                            Address2 = fastlaneAddress.AddressLine2,
                            City = fastlaneAddress.AdminArea2,
                            ZipPostalCode = fastlaneAddress.PostalCode,
                            CountryId = country.Id,
                            StateProvinceId = state?.Id,
                            PhoneNumber = fastlaneAddress.PhoneNumber,
                            CreatedOnUtc = DateTime.UtcNow
                        };
                        await _customerService.SetCustomerShippingAddressAsync(customer, newAddress);                        
                    }
                }                
            }
            else
            {
                if (fastlaneAddress == null)
                {
                    return false;
                }

                // Initialize state using fastlaneAddress
                var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(fastlaneAddress.AdminArea1, country?.Id ?? 0);

                var newAddress = new Address
                {
                    FirstName = fastlaneAddress.Name ?? customer.FirstName,
                    LastName = fastlaneAddress.FamilyName ?? customer.LastName,
                    Email = email ?? customer.Email,
                    CountryId = country?.Id ?? 0,
                    StateProvinceId = state?.Id,
                    City = fastlaneAddress.AdminArea2,
                    Address1 = fastlaneAddress.AddressLine1,
                    Address2 = fastlaneAddress.AddressLine2,
                    ZipPostalCode = fastlaneAddress.PostalCode,
                    PhoneNumber = fastlaneAddress.PhoneNumber,
                    CreatedOnUtc = DateTime.UtcNow
                };

                if (isBillingAddress == true)
                {
                    // Retrieve all shipping addresses
                    var addresses = await _customerService.GetCustomerAddressesAsync(customer.Id);

                    // If address exist use existing address, else create new address
                    existingAddress = addresses.Where(
                        address =>
                        address.FirstName?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.Name?.Trim().ToLower().Replace(" ", "") &&
                        address.LastName?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.FamilyName?.ToLower().Trim().Replace(" ", "") &&
                        address.Email?.ToLower().Trim().Replace(" ", "") == email?.ToLower().Trim().Replace(" ", "") &&
                        address.Address1?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AddressLine1?.ToLower().Trim().Replace(" ", "") &&
                        address.Address2?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AddressLine2?.ToLower().Trim().Replace(" ", "") &&
                        address.City?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.AdminArea2?.ToLower().Trim().Replace(" ", "") &&
                        address.ZipPostalCode?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.PostalCode?.ToLower().Trim().Replace(" ", "") &&
                        address.CountryId == country?.Id &&
                        address.PhoneNumber?.ToLower().Trim().Replace(" ", "") == fastlaneAddress.PhoneNumber?.Trim().Replace(" ", ""))
                        .OrderByDescending(address => address.Id)
                        .FirstOrDefault();

                    // If address was found set in customer.BillingAddressId = existingAddress.Id
                    if (existingAddress != null) await _customerService.SetCustomerBillingAddressAsync(customer, existingAddress);
                    else
                    {                       
                        await _customerService.SetCustomerBillingAddressAsync(customer, newAddress);
                    }

                    existingAddress = await _customerService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
                    newAddress.Id = existingAddress.Id;

                    await _addressService.UpdateAddressAsync(existingAddress);
                }
                else
                {
                    newAddress.Id = existingAddress.Id;

                    await _addressService.UpdateAddressAsync(newAddress);

                    await _customerService.SetCustomerShippingAddressAsync(customer, newAddress);
                }                               
            }

            fnTempLogger.Info("InstantiateAddressAsync [PASS]", new { fastlaneAddress });
            return true;
        }
        catch (Exception exc)
        {
            fnTempLogger.Warn("InstantiateAddressAsync failed", exc);
            return false;
        }
    }

    [HttpGet]
    [CheckAccessPublicStore(ignore: false)]
    [CheckAccessClosedStore(ignore: false)]
    public async Task<IActionResult> GetStatesByCountryId(int countryId)
    {
        var result = (await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, (await _workContext.GetWorkingLanguageAsync()).Id))
            .Select(s => new { id = s.Id, name = s.Name }).ToList();

        return Json(result);
    }

    #endregion

    #region Webhook

    [HttpPost]
    public async Task<IActionResult> WebhookEventsHandler()
    {
        if (_showDebugInfo)
            await InfoTrace("Webhook received");

        try
        {
            var rawRequestString = string.Empty;
            using (var stream = new StreamReader(Request.Body, Encoding.UTF8))
            {
                var body = await stream.ReadToEndAsync();
                rawRequestString = body;
            }

            if (string.IsNullOrEmpty(_paypalPaymentSettings.WebhookId))
            {
                if (_showDebugInfo)
                    await InfoTrace($"Webhook validation skipped, WebhookId is not set in configuration");

                return Ok();
            }

            if (string.IsNullOrEmpty(Request.Headers["Paypal-Transmission-Id"]))
            {
                if (_showDebugInfo)
                    await InfoTrace($"Webhook validation skipped, no Paypal-Transmission-Id detected in headers");

                return BadRequest();
            }

            var isValid = await _apiClient.VerifyWebhookSignatureAsync(Request.Headers, _paypalPaymentSettings.WebhookId, rawRequestString);
            if (!isValid)
            {
                await _logger.WarningAsync($"Fastlane webhook signature verification failed.", null);
                return BadRequest();
            }

            if (_showDebugInfo)
                await InfoTrace($"Validation pass for Webhook - {rawRequestString}");

            var webhookEvent = JsonConvert.DeserializeObject<WebhookEvent>(rawRequestString);
            var webhookResourceType = webhookEvent?.ResourceType?.ToLowerInvariant();
            if (_showDebugInfo)
                await InfoTrace($"Flow detected for Webhook:{webhookResourceType}");

            switch (webhookResourceType)
            {
                case "capture":
                    await CaptureWebhook(rawRequestString);
                    break;
                case "authorization":
                    await AuthorizationWebhook(rawRequestString);
                    break;
                case "refund":
                    await RefundWebhook(rawRequestString);
                    break;
                case "dispute":
                    await DisputeWebhook(rawRequestString);
                    break;
                default:
                    if (_showDebugInfo)
                        await InfoTrace($"No flow detected for webhook {webhookResourceType}");
                    break;
            }


            return Ok();
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Fastlane - Webhook failed.", exc);
            if (_showDebugInfo)
                await InfoTrace($"ERROR in webhook:{exc.InnerException?.Message ?? exc.Message} - {exc.StackTrace}");

            return Ok();
        }
    }

    private async Task CaptureWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<CaptureReponse>(rawRequestString);
        var capture = webhookEvent.Resource;
        var order = await GetOrder(capture.CustomId, capture.InvoiceId);

        if (order != null)
        {
            if (string.Equals(capture.Status, "PENDING", StringComparison.OrdinalIgnoreCase))
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.Capture),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    // mark order as paid
                    order.AuthorizationTransactionId = capture.Id;
                    await _orderService.UpdateOrderAsync(order);
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }
            }

            var transactions = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            transactions.PaypalCardTransactionHistory = DateTime.UtcNow;

            await _customerService.UpdateCustomerAsync(transactions);
        }
    }

    private async Task AuthorizationWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<AuthorizationResponse>(rawRequestString);
        var authorization = webhookEvent.Resource;
        var order = await GetOrder(authorization.CustomId, authorization.InvoiceId);

        if (order != null)
        {
            if (string.Equals(authorization.Status, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                order.PaymentStatus = PaymentStatus.Authorized;
                order.AuthorizationTransactionId = authorization.Id;

                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.Auth),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }

            var transactions = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            transactions.PaypalCardTransactionHistory = DateTime.UtcNow;
            await _customerService.UpdateCustomerAsync(transactions);
        }
    }

    private async Task RefundWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<RefundResponse>(rawRequestString);
        var refund = webhookEvent.Resource;
        var order = await GetOrder(refund.CustomId, refund.InvoiceId);

        if (order != null)
        {
            order.PaymentStatus = PaymentStatus.Refunded;
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), MelveVo.Plugin.Payments.PayPalFastlane.PayPalFastlaneDefaults.PartialRefund),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
            await _orderService.UpdateOrderAsync(order);
        }
    }

    private async Task DisputeWebhook(string rawRequestString)
    {
        await Task.CompletedTask;
        //Disputes are out of context, at the moment PayPal webhook notifies disputes only by e-mail.
    }

    /// <summary>
    /// Gets an order.
    /// </summary>
    /// <param name="customId">The unique identifier of the order in the nopCommerce database.</param>
    /// <param name="invoiceId">The invoice reference of the order.</param>
    /// <returns>An onject of the order.</returns>
    private async Task<Order> GetOrder(string customId, string invoiceId)
    {
        Order order = null;

        if (!string.IsNullOrEmpty(customId) && int.TryParse(customId, out var orderId))
            order = await _orderService.GetOrderByIdAsync(orderId);
        else if (!string.IsNullOrEmpty(invoiceId))
            order = await _orderService.GetOrderByCustomOrderNumberAsync(invoiceId);

        return order;
    }

    #endregion

    #region Shipping

    private async Task<string> NormalizeShippingRateComputationMethodSystemName(string shippingRateComputationMethodSystemName)
    {
        try
        {
            if (shippingRateComputationMethodSystemName.Contains("ItemBased"))
            {
                return PayPalFastlaneDefaults.ItemWeightBasedShippingMethod;
            }
            else if (shippingRateComputationMethodSystemName.Contains("Web"))
            {
                return PayPalFastlaneDefaults.ByTotalShippingMethod;
            }
            else
            {
                return shippingRateComputationMethodSystemName ?? PayPalFastlaneDefaults.ByTotalShippingMethod;
            }
        }
        catch
        {
            return PayPalFastlaneDefaults.ByTotalShippingMethod;
        }
    }

    private async Task<bool> CartHasPhysicalItemAsync(IList<ShoppingCartItem> cart,string shippingoption)
    {
        try
        {
            var productsRequireShipping = cart.Select(e => _shoppingCartService.GetProductByShoppingCartItemAsync(e)).Where(e => e.Result?.IsShipEnabled?? false).ToList().Count();		
            return productsRequireShipping > 0;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Get shipping methods requested by PayPal
    /// </summary>
    /// <param name="request">request message</param>
    [HttpPost]
    [CheckAccessPublicStoreAttribute(ignore: false)]
    [CheckAccessClosedStoreAttribute(ignore: false)]
    public async Task<IActionResult> GetShippingMethods([FromBody] GetShippingMethodsRequest request)
    {
        this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", "000 ENTRY.");
        this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"010 request:{request.SerializeObject()}.");
        try
        {
            string shippingRateComputationMethodSystemName = PayPalFastlaneDefaults.ByTotalShippingMethod;

            // Default getting shipping methods
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var newAddress = new Address();
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"020 Default getting shipping methods.");

            // List of active shippingRateComputationMethodsResult
            var shippingRateComputationMethodsResult = await _shippingService.LoadActiveShippingRateComputationMethodsAsync(customer, 0);

            // Shopping Cart
            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // If not commit to a shipping method, post back on address change from Fastlane
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"030 request.ShippingOption:{request.ShippingOption}.");
            if (request.ShippingOption == PayPalFastlaneDefaults.DefaultOptionId)
            {
                // Check if exist shipping address, else create a new one
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"040 Check if exist shipping address, else create a new one.");
                if (customer.ShippingAddressId == null)
                {
                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"050 No customer.ShippingAddressId == null");
                    // New address definition using new Fastlane address
                    var country = await _countryService.GetCountryByThreeLetterCodeAsync(request.CountryCode);
                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"060 Address:{request.CountryCode}-{request.Region}-{request.City}-{request.AddressLine1}-{request.AddressLine2}");

                    // Using AdminArea1 from Fastlane
                    var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(request.Region);

                    newAddress = new Address
                    {
                        FirstName = customer.FirstName,
                        LastName = customer.LastName,
                        Email = customer.Email,
                        PhoneNumber = customer.Phone,
                        CountryId = country?.Id ?? 0,
                        StateProvinceId = state?.Id,
                        County = "",
                        City = request.City,
                        Address1 = request.AddressLine1,
                        Address2 = request.AddressLine2,
                        ZipPostalCode = request.PostalCode,
                        CreatedOnUtc = DateTime.UtcNow
                    };
                }
                else
                {
                    // Retrieve customer shipping address
                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"080 customer.ShippingAddressId:{customer.ShippingAddressId}");
                    var shipping = await _customerService.GetAddressByIdAsync((int)customer.ShippingAddressId);

                    newAddress = new Address
                    {
                        FirstName = shipping.FirstName,
                        LastName = shipping.LastName,
                        Email = shipping.Email,
                        Company = shipping.Company,
                        CountryId = shipping.CountryId,
                        StateProvinceId = shipping.StateProvinceId,
                        County = shipping.County,
                        City = shipping.City,
                        Address1 = shipping.Address1,
                        Address2 = shipping.Address2,
                        ZipPostalCode = shipping.ZipPostalCode,
                        PhoneNumber = request.PhoneNumber ?? shipping.PhoneNumber,
                        CreatedOnUtc = shipping.CreatedOnUtc
                    };
                }

                if (request.PhoneNumber != null)
                {
                    var shipping = await this.scanAndGetCustomerShippingAddress(newAddress);
                    if (shipping.Id != (customer.ShippingAddressId ?? 0))
                        await _customerService.SetCustomerShippingAddressAsync(customer, shipping);
                    else 
                        await _addressService.UpdateAddressAsync(newAddress = shipping);
                }
                var hasPhysicalItem = await CartHasPhysicalItemAsync(shoppingCart, request.ShippingOption);
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"083 hasPhysicalItem:{hasPhysicalItem}");

                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"085 _shippingSettings:{_shippingSettings.SerializeObject()}");

                var ShippingUsingAddress = hasPhysicalItem ? _shippingSettings.FreeShippingOverXEnabled ? true : _shippingSettings.ShippingOriginAddressSet : false;
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090 ShippingUsingAddress:{ShippingUsingAddress}");
                _ = (_shippingSettings.ShippingOriginAddressSet ? this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.1 ShippingUsingAddress:{ShippingUsingAddress} ShippingOriginAddress") : this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.2 ShippingUsingAddress:{ShippingUsingAddress} ShippingOriginAddress"));
                _ = (_shippingSettings.FreeShippingOverXEnabled ? this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.3 ShippingUsingAddress:{ShippingUsingAddress} FreeShippingOverX") : this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.4 ShippingUsingAddress:{ShippingUsingAddress} FreeShippingOverX"));
                _ = (hasPhysicalItem ? this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.5 ShippingUsingAddress:{ShippingUsingAddress} hasPhysicalItem") : this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"090.6 ShippingUsingAddress:{ShippingUsingAddress} hasPhysicalItem"));

                // Validate is cart has physical products and the shippingRateComputationMethodsResult is active before search the regular shipping methods
                if (shippingRateComputationMethodsResult.Count > 0 && ShippingUsingAddress)
                {
                    // Calculate shipping methods using address
                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"100 emmit ShippingRateComputationMethodSystemName {(shippingRateComputationMethodsResult?.FirstOrDefault()?.Metadata?.PluginDescriptor?.SystemName ?? PayPalFastlaneDefaults.ByTotalShippingMethod)}.");
                    var shippingRateComputationMethodSystemName1 = await NormalizeShippingRateComputationMethodSystemName(shippingRateComputationMethodsResult.FirstOrDefault()?.Metadata?.PluginDescriptor?.SystemName ?? PayPalFastlaneDefaults.ByTotalShippingMethod);

                    try
                    {
                        var response = await _payPalService.GetShippingMethodsAsync(newAddress, shippingRateComputationMethodSystemName1);
                        if (response?.ShippingMethods?.Count > 0)
                            return Ok(response);
                        else
                        {
                            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"110 Shipping response null");
                            
                        }
                    }
                    catch (Exception exc)
                    {
                        this.fnLogger.LogAsync("ERROR", "Fastlane GetShippingMethods Shipping", $"{exc.Message}");
                        await _logger.ErrorAsync($"PayPalFastlaneParamsValidator failed.\n{exc.Message}", exc);
                    }
                    return Ok(new GetShippingMethodsResponse
                    {
                        Code = "SHIPPING_ADDRESS_UNSERVICEABLE",
                        Message = "Could not find any shipping method for the seleceted shipping address in checkout."
                    });

                }
                else
                {
                    // Create shipping using WebShippingOption settings instead of a liked shipping method
                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"115 Create shipping mehod by ShippingOptions.");
                    var webShippingOption = await _payPalService.GetWebShippingOption(newAddress);
                    

                    this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"116 currentCustomer reLogin: {request.Customer?.reLogin}.");                    
                    var semaphore = new System.Threading.SemaphoreSlim(1, 1);
                    await semaphore.WaitAsync();
                    var cases = 0;
                    try
                    {
                        if (request.Customer != null && request.Customer.reLogin == true)
                        {
                            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"117 customer.reLogin == true");                    
                            if (string.IsNullOrEmpty(customer.PayPalFastlaneJWT)) cases = 1;
                            customer.PayPalFastlaneJWT = _paypalPaymentSettings.jwtToken = "";
                        }
                        else 
                        {
                            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"118 customer.reLogin != true");                    
                            if (string.IsNullOrEmpty(_paypalPaymentSettings.jwtToken)) cases = 2;
                            _paypalPaymentSettings.jwtToken = request.Customer?.jwtToken ?? customer.PayPalFastlaneJWT;
                        }
                        this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"119 customer.jwtToken set:{!string.IsNullOrEmpty(customer.PayPalFastlaneJWT)}");                    
                        this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"120 _paypalPaymentSettings.jwtToken set: {!string.IsNullOrEmpty(_paypalPaymentSettings.jwtToken)}");                    
                    }
                    catch (Exception exc)
                    {
                        this.fnLogger.LogAsync("ERROR", "Fastlane GetShippingMethods Shipping", $"200 {exc.Message}");                    
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                    if(cases == 0)
                    {
                        this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"121 cases: {cases}");
                        return Ok(new GetShippingMethodsResponse
                        {
                            webShippingOption = webShippingOption,   // Cheapest option or the only available
                            shippingOption = GetListOfShippingMethodWithCost(webShippingOption, new List<WebShippingOption>(), request)
                        });
                    }
                    else
                    {
                        this.fnLogger.LogAsync("WARN", "Fastlane GetShippingMethods Shipping", "122 Request re-login and Download Svelte V3");
                        throw new Exception("Request re-login and Download Svelte V3");
                    }
                    
                }
                
            }

            // Continue with standard process
            // Case the full address is provided and a simple click shipping options
            var addressSelectShippingOptions = request.PostalCode != null && request.AddressLine1 != null && request.AddressLine2 != null ||
                        request.OrerShipping != null;

            // Process selected shipping
            if (!addressSelectShippingOptions)
            {
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"130 Process selected shipping .");
                shippingRateComputationMethodSystemName =
                    shippingRateComputationMethodsResult.Count <= 0 ? PayPalFastlaneDefaults.ByTotalShippingMethod :
                    await NormalizeShippingRateComputationMethodSystemName(
                        shippingRateComputationMethodsResult.FirstOrDefault()?.Metadata?.PluginDescriptor?.SystemName ?? PayPalFastlaneDefaults.ByTotalShippingMethod);
            }

            // Continue with regular process
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"140 Continue with regular process.");
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"150 customer.ShippingAddressId:{customer.ShippingAddressId}.");
            var genericAttributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, nameof(Customer));
            var shippingOption = genericAttributes?.FirstOrDefault(x => x.Key == NopCustomerDefaults.SelectedShippingOptionAttribute);

            if (shippingOption == null || string.IsNullOrEmpty(shippingOption.Value))
            {
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"160 Use request.ShippingOption:{request.ShippingOption}.");
                var parts = request.ShippingOption.Split('_');
                shippingRateComputationMethodSystemName = parts.Length > 2 ? parts[2] : request.ShippingOption;
            }
            else
            {
                var parts = shippingOption.Value.Split('_');
                shippingRateComputationMethodSystemName = parts.Length > 2 ? parts[2] : shippingOption.Value;
            }

            // Update normalized shippingRateComputationMethodSystemName
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"170 normalize shippingRateComputationMethodSystemName:{shippingRateComputationMethodSystemName}.");
            shippingRateComputationMethodSystemName = await NormalizeShippingRateComputationMethodSystemName(shippingRateComputationMethodSystemName);
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"180 normalized shippingRateComputationMethodSystemName:{shippingRateComputationMethodSystemName}.");
            var webShippingMethods = await _payPalService.GetShippingMethodsAsync(newAddress, shippingRateComputationMethodSystemName);
            this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"190 Continue and create and return result response.");
            if (webShippingMethods?.ShippingMethods?.Count > 0)
            {
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"191 webShippingMethods != null ShippingMethods.Count={webShippingMethods?.ShippingMethods?.Count}.");
                var response = new GetShippingMethodsResponse()
                {
                    payPalShippingMethod = webShippingMethods.ShippingMethods[0],  // Selected shipping option
                    removeShippingAddress = shippingRateComputationMethodSystemName == PayPalFastlaneDefaults.ByTotalShippingMethod,
                };

                // Create a list of shipping methods with cost
                response.shippingOption = GetListOfShippingMethodWithCost(null, webShippingMethods.ShippingMethods, request);

                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"192 req: {request.SerializeObject()}");
                // Return shipping response
                return Ok(response);
            }
            else
            {
                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"193 webShippingMethods == null !shippingOption.Selected.");
                var response = new GetShippingMethodsResponse()
                {
                    // Process selected shipping
                    payPalShippingMethod = new ShippingMethod_PayPal()
                    {
                        Id = request.ShippingOption,
                        Type = "SHIPPING",
                        Label = await GetFastlaneSelectedShippingMethodNameAsync() ?? "Reviewing Preferences",
                        Selected = true,
                        Amount = new AmountSelectedShipping
                        {
                            Currency = new CurrencyCodePayPal { CurrencyCode = genericAttributes.FirstOrDefault(x => x.Key == NopCustomerDefaults.SelectedShippingOptionAttribute && x.Value == shippingOption.Value)?.StoreId == 1 ? "USD" : "USD" },
                            Value = shippingOption?.Selected == true && shippingOption.Value != "Null"
                                ? (await GetCurrentShippingCost()).ToString("F2", CultureInfo.InvariantCulture)
                                : "0.00"
                        }
                    },
                    removeShippingAddress = shippingRateComputationMethodSystemName == PayPalFastlaneDefaults.ByTotalShippingMethod,
                };

                // Create a list of shipping methods with cost
                response.shippingOption = GetListOfShippingMethodWithCost(null, webShippingMethods.ShippingMethods, request);

                this.fnLogger.LogAsync("INFO", "Fastlane GetShippingMethods Shipping", $"193 use webShippingMethods response: {response.SerializeObject()}");
                // Return shipping response
                return Ok(response);
            }
        }
        catch (Exception exc)
        {
            this.fnLogger.LogAsync("ERROR", "Fastlane GetShippingMethods Shipping", $"{exc.Message}");
            await _logger.ErrorAsync($"PayPalFastlaneParamsValidator failed.\n{exc.Message}", exc);
            return Ok(new GetShippingMethodsResponse
            {
                Code = "SHIPPING_ADDRESS_UNSERVICEABLE",
                Message = "Could not find any shipping method for the seleceted shipping address in checkout."
            });
        }
    }

    #endregion
}
