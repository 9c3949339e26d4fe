/*
 * Handles PayPal Fastlane traffic for a nopCommerce store: it exposes a state-list lookup, writes
 * Fastlane address data onto a customer's billing or shipping address, and receives PayPal
 * webhooks. The webhook action reads the raw body, checks the configured webhook id and PayPal's
 * signature, then routes by lowercased resource type to a handler. The capture, authorization and
 * refund handlers find the order by numeric id or custom order number through GetOrder, update
 * payment status and transaction ids, add an order note and stamp the customer's card transaction
 * time. Debug tracing and debug order notes depend on a flag read once from the plugin settings.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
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
    /// <summary>
    /// Client for the PayPal API; the webhook action uses it to verify each incoming event's
    /// signature against the configured webhook id.
    /// </summary>
    private readonly PayPalFastlaneApiClient _apiClient;
    private readonly PayPalFastlaneSettings _paypalPaymentSettings;
    /// <summary>
    /// Copied from the settings in the constructor and not reassigned here, so a settings change
    /// only reaches instances built afterwards; it gates every trace and debug order note.
    /// </summary>
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    #endregion

    #region Ctor

    /// <summary>
    /// All dependencies are injected by the container; the only work besides storing them is
    /// capturing the debug flag from the plugin settings.
    /// </summary>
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
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Debug Info
    /// <summary>
    /// Writes an INFO line through the plugin logger only when debug info is on; any logging
    /// exception is swallowed so tracing can never break a webhook or checkout step.
    /// </summary>
    private async Task InfoTrace(string message)
    {
        try
        {
            if ( !_showDebugInfo)
                return;

            await _zendatraLogger.LogAsync("INFO", "Fastlane", $"message:{message}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds a hidden (DisplayToCustomer = false) order note, but only in debug mode; insertion
    /// errors are swallowed, so callers get no signal when the note is not written.
    /// </summary>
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

    /// <summary>
    /// Compares two addresses field by field after trimming and ignoring case; only Address2 treats
    /// null as an empty string, so null vs "" is equal there but unequal in every other text field,
    /// while two nulls are equal everywhere. Example: " John " and "john" match, whereas a null
    /// City against "" does not.
    /// </summary>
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

    /// <summary>
    /// Applies a Fastlane address to the customer and returns true on success, false on a null
    /// address in the update branch or on any exception, which is logged as WARN rather than
    /// rethrown. With no linked address, the shipping case reuses a matching saved address or
    /// creates one, and the billing case does nothing and still returns true. With a linked
    /// address, billing reuses a match or creates one, while shipping overwrites the linked row.
    /// </summary>
    private async Task<bool> InstantiateAddressAsync(Customer customer, FastlaneShippingAddressModel fastlaneAddress, string email, bool isBillingAddress = false)
    {
        // A local logger instance built with the current debug flag, separate from the injected
        // one, used for the START, PASS and WARN entries of this call.
        var fnTempLogger = new ZENDATRALogger(_showDebugInfo);
        await fnTempLogger.LogAsync("INFO", "InstantiateAddressAsync [START]", $"customer:{customer.Id}, email:{email}, isBillingAddress:{isBillingAddress}");

        try
        {
            var countryCode = fastlaneAddress?.AddressCountryCode;
            // Tries the code as an ISO three-letter code first, then as two-letter; if neither
            // matches, country is null and the address gets no country (or 0 in the update
            // branch).
            var country = await _countryService.GetCountryByThreeLetterCodeAsync(countryCode) ?? await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);            

            // Picks the address currently linked as billing or shipping; an unset id becomes 0,
            // which finds nothing and sends control to the lookup-or-create branch.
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
                        // Fastlane's Name and FamilyName fill first and last name, AdminArea2
                        // becomes City and AdminArea1 was resolved as a state abbreviation within
                        // the country; missing names or email fall back to the customer's own
                        // values.
                        var newAddress = new Address
                        {
                            FirstName = fastlaneAddress.Name ?? customer.FirstName,
                            LastName = fastlaneAddress.FamilyName ?? customer.LastName,
                            Email = email ?? customer.Email,
                            Address1 = fastlaneAddress.AddressLine1,
                            Address2 = fastlaneAddress.AddressLine2,
                            City = fastlaneAddress.AdminArea2,
                            ZipPostalCode = fastlaneAddress.PostalCode,
                            CountryId = country?.Id,
                            StateProvinceId = state?.Id,
                            PhoneNumber = fastlaneAddress.PhoneNumber,
                            CreatedOnUtc = DateTime.UtcNow
                        };
                        // Hands the new, not yet saved address to the customer service as the
                        // shipping address; no separate insert happens in this method.
                        await _customerService.SetCustomerShippingAddressAsync(customer, newAddress);                        
                    }
                }                
            }
            else
            {
                // Reached only when the customer already has a linked address; without Fastlane
                // data there is nothing to overwrite it with, so the call reports failure.
                if (fastlaneAddress == null)
                {
                    return false;
                }

                // Initialize state using fastlaneAddress
                var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(fastlaneAddress.AdminArea1, country?.Id ?? 0);

                // Built once and used either as a fresh billing address or, in the shipping
                // branch, as the replacement content for the existing row.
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

                // The billing search below uses the same normalization as the shipping one: values
                // are lowercased, trimmed and stripped of all spaces, so "Main St" and " mainst "
                // compare equal, and a field that is null on both sides also counts as a match.
                // Among several matches the one with the highest Id wins.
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
                        // No saved address matched, so the freshly built address becomes the
                        // billing address.
                        await _customerService.SetCustomerBillingAddressAsync(customer, newAddress);
                    }

                    // Reloads whichever address is now linked as billing, matched or new, so the
                    // following update works on the stored row and newAddress carries that row's
                    // Id.
                    existingAddress = await _customerService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
                    newAddress.Id = existingAddress.Id;

                    await _addressService.UpdateAddressAsync(existingAddress);
                }
                else
                {
                    // Giving the replacement the existing Id turns the update below into an
                    // in-place overwrite of the currently linked shipping address instead of
                    // adding another address.
                    newAddress.Id = existingAddress.Id;

                    await _addressService.UpdateAddressAsync(newAddress);

                    // Re-links the overwritten row as shipping address after the update, keeping
                    // the customer's shipping id pointing at it.
                    await _customerService.SetCustomerShippingAddressAsync(customer, newAddress);
                }                               
            }

            // The PASS entry records the whole Fastlane address as JSON so the applied data can be
            // checked later.
            await fnTempLogger.LogAsync("INFO", "InstantiateAddressAsync [PASS]", JsonConvert.SerializeObject(fastlaneAddress));
            return true;
        }
        catch (Exception exc)
        {
            await fnTempLogger.LogAsync("WARN", "InstantiateAddressAsync failed", exc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Returns the states of a country as a JSON array of id and name pairs, names taken from the
    /// current working language; an unknown country id yields an empty array.
    /// </summary>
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

    /// <summary>
    /// Entry point for PayPal webhooks. It answers 200 when no webhook id is configured and also
    /// after any processing error (which is logged), and answers 400 only when the transmission id
    /// header is missing or signature verification fails.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> WebhookEventsHandler()
    {
        if (_showDebugInfo)
            await InfoTrace("Webhook received");

        try
        {
            // The body is read as text once because the same raw string is both sent for signature
            // verification and deserialized afterwards.
            string rawRequestString;
            using (var stream = new StreamReader(Request.Body, Encoding.UTF8))
            {
                rawRequestString = await stream.ReadToEndAsync();
            }

            // Without a configured webhook id there is nothing to verify against, so the event is
            // acknowledged and ignored rather than processed unverified.
            if (string.IsNullOrEmpty(_paypalPaymentSettings.WebhookId))
            {
                if (_showDebugInfo)
                    await InfoTrace($"Webhook validation skipped, WebhookId is not set in configuration");

                return Ok();
            }

            // A request without PayPal's transmission id header cannot be verified, so it is
            // rejected before calling the API.
            if (string.IsNullOrEmpty(Request.Headers["Paypal-Transmission-Id"]))
            {
                if (_showDebugInfo)
                    await InfoTrace($"Webhook validation skipped, no Paypal-Transmission-Id detected in headers");

                return BadRequest();
            }

            // Verification receives all request headers, the configured webhook id and the exact
            // body text; a false result ends the request with 400 and a warning.
            var isValid = await _apiClient.VerifyWebhookSignatureAsync(Request.Headers, _paypalPaymentSettings.WebhookId, rawRequestString);
            if (!isValid)
            {
                await _logger.WarningAsync($"Fastlane webhook signature verification failed.", null);
                return BadRequest();
            }

            if (_showDebugInfo)
                await InfoTrace($"Validation pass for Webhook - {rawRequestString}");

            var webhookEvent = JsonConvert.DeserializeObject<WebhookEvent>(rawRequestString);
            // Lowercased so the switch matches regardless of casing; a null event or resource type
            // falls through to the default branch and is ignored.
            var webhookResourceType = webhookEvent?.ResourceType?.ToLowerInvariant();
            if (_showDebugInfo)
                await InfoTrace($"Flow detected for Webhook:{webhookResourceType}");

            // Capture, authorization and refund events each go to their own handler, and a dispute
            // goes to a handler that does nothing; unknown types are only traced.
            switch (webhookResourceType)
            {
                case "capture":
                    await ProcessCaptureWebhookAsync(rawRequestString);
                    break;
                case "authorization":
                    await HandleFastlaneWebhookResultAsync(rawRequestString);
                    break;
                case "refund":
                    await ProcessWebhookEventAsync(rawRequestString);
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

            // Errors still return 200 after logging, so PayPal sees a successful delivery even
            // when handling failed.
            return Ok();
        }
    }

    /// <summary>
    /// Handles a capture event: a COMPLETED capture adds a capture note and, when the order can
    /// still be marked paid, stores the capture id and marks it paid. Any other status changes
    /// nothing on the order. In both cases, once the order is found, the customer's card
    /// transaction time is set to now.
    /// </summary>
    private async Task CaptureWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<CaptureReponse>(rawRequestString);
        var capture = webhookEvent.Resource;
        var order = await GetOrder(capture.CustomId, capture.InvoiceId);

        if (order != null)
        {
            if (string.Equals(capture.Status, "COMPLETED", StringComparison.OrdinalIgnoreCase))
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), PayPalFastlaneDefaults.Capture),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                // The capture id is written and saved before marking the order paid, and an order
                // that cannot be marked paid keeps its current state apart from the note.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    // mark order as paid
                    order.CaptureTransactionId = capture.Id;
                    await _orderService.UpdateOrderAsync(order);
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }
            }

            // Runs for every found order regardless of capture status.
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            customer.PaypalCardTransactionHistory = DateTime.UtcNow;

            await _customerService.UpdateCustomerAsync(customer);
        }
    }

    /// <summary>
    /// Handles an authorization event: only status CREATED sets the order to Authorized with the
    /// authorization id and a note; other statuses still stamp the customer's card transaction
    /// time.
    /// </summary>
    private async Task AuthorizationWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<AuthorizationResponse>(rawRequestString);
        var authorization = webhookEvent.Resource;
        var order = await GetOrder(authorization.CustomId, authorization.InvoiceId);

        if (order != null)
        {
            if (string.Equals(authorization.Status, "CREATED", StringComparison.OrdinalIgnoreCase))
            {
                // Status and transaction id are set in memory first and saved by the
                // UpdateOrderAsync call after the note is inserted.
                order.PaymentStatus = PaymentStatus.Authorized;
                order.AuthorizationTransactionId = authorization.Id;

                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), PayPalFastlaneDefaults.Auth),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
                await _orderService.UpdateOrderAsync(order);
            }

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            customer.PaypalCardTransactionHistory = DateTime.UtcNow;
            await _customerService.UpdateCustomerAsync(customer);
        }
    }

    /// <summary>
    /// Decides between partial and full refund by comparing the refunded amount with the order
    /// total converted for PayPal, and records a note either way.
    /// </summary>
    private async Task RefundWebhook(string rawRequestString)
    {
        var webhookEvent = JsonConvert.DeserializeObject<RefundResponse>(rawRequestString);
        var refund = webhookEvent.Resource;
        var order = await GetOrder(refund.CustomId, refund.InvoiceId);

        if (order != null)
        {
            // The total is converted the same way as other PayPal amounts, honouring the
            // multi-currency setting, so it is compared in the same currency as the refund.
            var (orderTotal, _) = await _payPalService.ConvertOrderAmountAsync(order.OrderTotal, _paypalPaymentSettings.SupportMultiCurrency, order);
            // Parsed with the invariant culture, so "40.50" always means forty and a half. With a
            // converted total of 100.00, a refund of "40.00" gives PartiallyRefunded, while
            // "100.00", a larger value or an unparseable amount gives Refunded.
            order.PaymentStatus = decimal.TryParse(refund.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var refundedAmount) && refundedAmount < orderTotal
                ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
            // The same partial-refund note text is inserted for both outcomes.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = PayPalFastlaneDefaults.GetText(await _workContext.GetWorkingLanguageAsync(), PayPalFastlaneDefaults.PartialRefund),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
            await _orderService.UpdateOrderAsync(order);
        }
    }

    /// <summary>
    /// Dispute events are accepted and acknowledged but cause no change.
    /// </summary>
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
        // A numeric custom id takes priority. If it is empty or not an integer, the invoice id is
        // looked up as a custom order number; for example customId "abc" with invoiceId "1001"
        // searches order number 1001. A numeric id that matches no order returns null without
        // trying the invoice id.
        Order order = null;

        if (!string.IsNullOrEmpty(customId) && int.TryParse(customId, out var orderId))
            order = await _orderService.GetOrderByIdAsync(orderId);
        else if (!string.IsNullOrEmpty(invoiceId))
            order = await _orderService.GetOrderByCustomOrderNumberAsync(invoiceId);

        return order;
    }

    #endregion
}
