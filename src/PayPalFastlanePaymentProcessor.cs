/*
 * Implements a nopCommerce payment method for PayPal Fastlane. At checkout it reads a payment
 * token from the session, or from a store-scoped customer attribute if the session has none, and
 * creates a PayPal order through IPayPalService. It then reads the order's authorization or
 * capture, or requests one, depending on the store's TransactMode, and turns PayPal status strings
 * into nopCommerce PaymentStatus values. Admin capture, refund and void each load the order's
 * store settings and point the shared API client at them with UseSettings before calling it;
 * PayPal and processing failures become errors on the result. Install and uninstall manage
 * settings, locale resources and the active payment method list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Helpers;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Common;


namespace MelveVo.Plugin.Payments.PayPalFastlane;

public class PayPalFastlanePaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Constructor
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly ICustomerService _customerService;
    private readonly IStoreService _storeService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IPayPalService _paypalService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IWebHelper _webHelper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;

    /// <summary>
    /// Settings injected at construction; used for the debug flag and the additional fee, while
    /// payment operations load the settings of the relevant store instead.
    /// </summary>
    private readonly PayPalFastlaneSettings _paypalPaymentSettings;
    /// <summary>
    /// One client instance serves every operation, so each method calls UseSettings with its
    /// store's settings before the first API call; skipping that would send requests with whatever
    /// settings were applied last.
    /// </summary>
    private readonly PayPalFastlaneApiClient _apiClient;
    /// <summary>
    /// Read once from the injected settings, so the debug flag of the store being processed is not
    /// consulted.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger? _zendatraLogger;

    public PayPalFastlanePaymentProcessor(ILocalizationService localizationService,
        ISettingService settingService,
        ICustomerService customerService,
        IStoreService storeService,
        IGenericAttributeService genericAttributeService,
        IPayPalService paypalService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IWebHelper webHelper,
        IHttpContextAccessor httpContextAccessor,
        ILogger logger,
        PayPalFastlaneSettings paypalPaymentSettings,
        PayPalFastlaneApiClient apiClient)
    {
        this._localizationService = localizationService;
        this._settingService = settingService;
        this._customerService = customerService;
        this._storeService = storeService;
        this._genericAttributeService = genericAttributeService;
        this._paypalService = paypalService;
        this._orderTotalCalculationService = orderTotalCalculationService;
        this._webHelper = webHelper;
        this._httpContextAccessor = httpContextAccessor;
        this._logger = logger;
        this._paypalPaymentSettings = paypalPaymentSettings;
        this._apiClient = apiClient;
        this._showDebugInfo = this._paypalPaymentSettings.showDebugInfo;
        this._zendatraLogger = new ZENDATRALogger(_showDebugInfo);
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Matches PayPal status text case-insensitively; a null, empty or unlisted status falls back
    /// to Pending. For example "COMPLETED" is lowercased to "completed" and becomes Paid, while
    /// "DECLINED" matches no case and stays Pending.
    /// </summary>
    private PaymentStatus MapStatus(string? status)
    {
        status = status ?? string.Empty;
        var result = PaymentStatus.Pending;
        switch (status.ToLowerInvariant())
        {
            case "pending":
                result = PaymentStatus.Pending;
                break;
            case "completed":
                result = PaymentStatus.Paid;
                break;
            case "authorized":
                result = PaymentStatus.Authorized;
                break;
            case "refunded":
                result = PaymentStatus.Refunded;
                break;
            case "partially_refunded":
                result = PaymentStatus.PartiallyRefunded;
                break;
            case "voided":
                result = PaymentStatus.Voided;
                break;
        }
        return result;

    }
    /// <summary>
    /// Writes only when debug output is on; many callers also test _showDebugInfo first so the
    /// interpolated message is not built when it would be discarded.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// COMPLETED gives Paid and PENDING gives Pending, compared case-insensitively. Any other
    /// status, including null, adds an error, which makes result.Success false, and returns before
    /// the capture id and result text are recorded.
    /// </summary>
    private static void ApplyCaptureResult(ProcessPaymentResult result, CaptureDetail capture)
    {
        switch (capture.Status?.ToUpperInvariant())
        {
            case "COMPLETED":
                result.NewPaymentStatus = PaymentStatus.Paid;
                break;
            case "PENDING":
                result.NewPaymentStatus = PaymentStatus.Pending;
                break;
            default:
                result.AddError($"Capture returned unexpected status: {capture.Status}");
                return;
        }

        result.CaptureTransactionId = capture.Id;
        result.CaptureTransactionResult = capture.Status;
    }
    /// <summary>
    /// Same pattern as ApplyCaptureResult for authorizations: CREATED gives Authorized, PENDING
    /// gives Pending, and anything else adds an error and records no authorization id.
    /// </summary>
    private static void ApplyAuthorizationResult(ProcessPaymentResult result, AuthorizationDetail authorization)
    {
        switch (authorization.Status?.ToUpperInvariant())
        {
            case "CREATED":
                result.NewPaymentStatus = PaymentStatus.Authorized;
                break;
            case "PENDING":
                result.NewPaymentStatus = PaymentStatus.Pending;
                break;
            default:
                result.AddError($"Authorization returned unexpected status: {authorization.Status}");
                return;
        }

        result.AuthorizationTransactionId = authorization.Id;
        result.AuthorizationTransactionResult = authorization.Status;
    }
    /// <summary>
    /// Copies AVS, CVV, payment method and payer account text onto the request's custom values so
    /// they appear with the order's payment details. The card brand is resolved first because the
    /// AVS text is formatted per brand. A null processor response passes null codes to the
    /// formatters.
    /// </summary>
    private static void StoreProcessorResponseDetails(
    ProcessPaymentRequest processPaymentRequest,
    ProcessorResponse? processorResponse,
    PaymentSourceResponse? paymentSource)
    {
        var cardBrand = PaymentDetailsHelper.GetCardBrand(paymentSource);

        SetOrderCustomValue(
            processPaymentRequest,
            PayPalFastlaneDefaults.AvsResultCustomValue,
            PaymentDetailsHelper.FormatAvs(processorResponse?.AvsCode, cardBrand));

        SetOrderCustomValue(
            processPaymentRequest,
            PayPalFastlaneDefaults.Cvv2ResultCustomValue,
            PaymentDetailsHelper.FormatCvv(processorResponse?.CvvCode));

        SetOrderCustomValue(
            processPaymentRequest,
            PayPalFastlaneDefaults.PaidWithCustomValue,
            PaymentDetailsHelper.FormatPaidWith(paymentSource, null));

        SetOrderCustomValue(
            processPaymentRequest,
            PayPalFastlaneDefaults.PayerAccountCustomValue,
            PaymentDetailsHelper.FormatPayerAccount(paymentSource));
    }
    /// <summary>
    /// Removes any entry with this name first, so a repeated call replaces the value instead of
    /// adding a duplicate; a null or whitespace value leaves the entry removed.
    /// </summary>
    private static void SetOrderCustomValue(
        ProcessPaymentRequest processPaymentRequest,
        string name,
        string? value)
    {
        processPaymentRequest.CustomValues.Remove(name);

        if (!string.IsNullOrWhiteSpace(value))
            processPaymentRequest.CustomValues.Add(
                new CustomValue(name, value, CustomValueDisplayLocation.Payment, false));
    }
    #endregion

    #region Methods
    /// <summary>
    /// Resolves the token, creates the PayPal order, then fills the result from the first purchase
    /// unit's authorization or capture. If the created order has none, it asks PayPal to authorize
    /// or capture the order. Errors are collected on the result and not thrown, except when the
    /// customer or store cannot be loaded.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        ArgumentNullException.ThrowIfNull(processPaymentRequest, nameof(processPaymentRequest));
        // These throws happen before the try block, so they propagate to the caller and the token
        // cleanup at the end does not run.
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
            ?? throw new NopException($"Cannot load customer '{processPaymentRequest.CustomerId}'");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId)
            ?? throw new NopException($"Cannot load store '{processPaymentRequest.StoreId}'");

        // There is no session outside an HTTP request; the customer attribute saved for this store
        // is the fallback source of the token.
        var session = _httpContextAccessor.HttpContext?.Session;
        var paymentToken = session == null ? null : await session.GetAsync<string>(PayPalFastlaneDefaults.PaymentToken);
        if (string.IsNullOrWhiteSpace(paymentToken))
            paymentToken = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaymentToken, store.Id);

        // The store's own settings decide TransactMode and are applied to the API client before
        // any call it makes below.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(processPaymentRequest.StoreId);
        _apiClient.UseSettings(paypalPaymentSettings);

        // Starts as Pending with no errors; any error added later turns Success false.
        var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
        PaymentSourceResponse? paymentSource = null;
        ProcessorResponse? processorResponse = null;

        try
        {
            // Thrown inside the try, so the general catch turns it into a result error carrying
            // the localized message, or an empty one if the resource lookup returns null.
            if (string.IsNullOrWhiteSpace(paymentToken))
                throw new NopException(await _localizationService.GetResourceAsync("Payment.PayPalFastlane.TokenResolveFailed") ?? string.Empty);

            // Only the token's length is logged, not the token itself.
            await LogDebugAsync($"Creating order with token: {paymentToken.Length}");
            var order = await _paypalService.CreatePaymentAsync(
                processPaymentRequest, paymentToken);
            if (_showDebugInfo)
                await LogDebugAsync($"Created order with status: {order.Id}, Status: {order.Status}");

            paymentSource = order.PaymentSource;

            // Authorize mode. The first authorization of the first purchase unit is used if the
            // created order already carries one; otherwise the order is authorized in a separate
            // call.
            if (paypalPaymentSettings.TransactMode == TransactMode.Authorize)
            {
                var authorization = order.PurchaseUnits
                    ?.FirstOrDefault()
                    ?.Payments
                    ?.Authorizations
                    ?.FirstOrDefault();

                if (authorization != null)
                {
                    ApplyAuthorizationResult(result, authorization);
                    processorResponse = authorization.ProcessorResponse;
                    if (_showDebugInfo)
                        await LogDebugAsync($"Authorization {authorization.Id} result: {authorization.Status}{PaymentDetailsHelper.FormatLogDetails(authorization.ProcessorResponse, paymentSource)}");
                }
                else
                {
                    var authorizedOrder = await _apiClient.AuthorizeOrderAsync(order.Id);
                    // Keeps the payment source from order creation if the authorize response
                    // carries none, so the stored card details are still available.
                    paymentSource = authorizedOrder?.PaymentSource ?? paymentSource;

                    // The property pattern is false for a null response or null or empty
                    // PurchaseUnits, which leaves authorization null and leads to the error
                    // branch.
                    authorization = authorizedOrder?.PurchaseUnits is { Count: > 0 }
                        ? authorizedOrder.PurchaseUnits[0].Payments?.Authorizations?.FirstOrDefault()
                        : null;

                    if (authorization != null)
                    {
                        ApplyAuthorizationResult(result, authorization);
                        processorResponse = authorization.ProcessorResponse;
                        if (_showDebugInfo)
                            await LogDebugAsync($"Authorization {authorization.Id} result: {authorization.Status}{PaymentDetailsHelper.FormatLogDetails(authorization.ProcessorResponse, paymentSource)}");
                    }
                    else
                    {
                        result.AddError($"Order did not have authorization");
                    }
                }
            }
            else
            {
                // Any TransactMode other than Authorize takes this capture path, with the same
                // lookup, fallback call and error handling as the authorization branch.
                var capture = order.PurchaseUnits
                    ?.FirstOrDefault()
                    ?.Payments
                    ?.Captures
                    ?.FirstOrDefault();

                if (capture != null)
                {
                    ApplyCaptureResult(result, capture);
                    processorResponse = capture.ProcessorResponse;
                    if (_showDebugInfo)
                        await LogDebugAsync($"Capture {capture.Id} result: {capture.Status}{PaymentDetailsHelper.FormatLogDetails(capture.ProcessorResponse, paymentSource)}");
                }
                else
                {
                    var capturedOrder = await _apiClient.CaptureOrderAsync(order.Id);
                    paymentSource = capturedOrder?.PaymentSource ?? paymentSource;

                    capture = capturedOrder?.PurchaseUnits is { Count: > 0 }
                        ? capturedOrder.PurchaseUnits[0].Payments?.Captures?.FirstOrDefault()
                        : null;

                    if (capture != null)
                    {
                        ApplyCaptureResult(result, capture);
                        processorResponse = capture.ProcessorResponse;
                        if (_showDebugInfo)
                            await LogDebugAsync($"Capture {capture.Id} result: {capture.Status}{PaymentDetailsHelper.FormatLogDetails(capture.ProcessorResponse, paymentSource)}");
                    }
                    else
                    {
                        result.AddError($"Order did not have capture");
                    }
                }
            }
        }

        catch (PayPalApiException ex)
        {
            // PayPal API failures also log the raw response body when debug is on; both catch
            // blocks put only the exception message on the result.
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"{ex.Message}, Response: {ex.ResponseContent}");
            result.AddError(ex.Message);
        }

        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"{ex.Message}, StackTrace: {ex.StackTrace}");
            result.AddError(ex.Message);
        }

        // Details are stored only for a successful payment. A failure while storing them is logged
        // and does not change the payment outcome.
        if (result.Success)
        {
            try
            {
                StoreProcessorResponseDetails(processPaymentRequest, processorResponse, paymentSource);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Fastlane {exc.Message}", exc);
            }
        }

        // The token is single-use: it is removed from the session and from the customer's
        // attributes whatever the outcome, so a retry needs a new token.
        session?.Remove(PayPalFastlaneDefaults.PaymentToken);

        // Only the first attribute whose key matches case-insensitively within this store is
        // deleted; the loop stops after it.
        var genericAttributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, nameof(Customer));
        foreach (var attribute in genericAttributes)
            if (attribute.StoreId == store.Id && attribute.Key.Equals(PayPalFastlaneDefaults.PaymentToken, StringComparison.InvariantCultureIgnoreCase))
            {
                await _genericAttributeService.DeleteAttributeAsync(attribute);
                break;
            }

        return result;
    }
    /// <summary>
    /// Nothing happens after the order is placed; all PayPal calls are made in ProcessPaymentAsync.
    /// </summary>
    public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        return Task.CompletedTask;
    }
    /// <summary>
    /// The method is never hidden, whatever the cart holds.
    /// </summary>
    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        return Task.FromResult(false);
    }
    /// <summary>
    /// The fee and percentage come from the settings injected at construction, not from settings
    /// loaded for a particular store.
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, _paypalPaymentSettings.AdditionalFee, _paypalPaymentSettings.AdditionalFeePercentage);
    }
    /// <summary>
    /// Captures an earlier authorization for the order's total. It requires the
    /// AuthorizationTransactionId saved when the payment was authorized.
    /// </summary>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        // This runs before the try block, so an exception while loading the order's settings
        // propagates to the caller instead of becoming a result error.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(order.StoreId);
        try
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Capturing order {capturePaymentRequest.Order?.Id} using PayPal Client ID: {paypalPaymentSettings.ClientId}");

            var authorizationId = order.AuthorizationTransactionId;
            if (string.IsNullOrEmpty(authorizationId))
            {
                result.AddError("No authorization ID found on order. Order may not be authorized.");
                return result;
            }

            // The order total is converted according to SupportMultiCurrency; when no currency
            // comes back, the code falls back to "USD".
            var (amount, currency) = await _paypalService.ConvertOrderAmountAsync(capturePaymentRequest.Order.OrderTotal, paypalPaymentSettings.SupportMultiCurrency, capturePaymentRequest.Order);

            _apiClient.UseSettings(paypalPaymentSettings);
            var captureResponse = await _apiClient.CaptureAuthorizationAsync(
                authorizationId,
                amount,
                currency?.CurrencyCode ?? "USD"
            );

            // DECLINED and ERROR are treated as failures. Any other status is recorded and mapped
            // through MapStatus, so "COMPLETED" gives Paid and "PENDING" gives Pending.
            var captureStatus = captureResponse.Status?.ToUpperInvariant();
            if (captureStatus == "DECLINED" || captureStatus == "ERROR")
            {
                result.AddError($"PayPal capture failed with status: {captureResponse.Status}");
                return result;
            }

            result.CaptureTransactionId = captureResponse.Id;
            result.CaptureTransactionResult = captureResponse.Status;
            result.NewPaymentStatus = MapStatus(captureResponse.Status);

            if (_showDebugInfo)
                await LogDebugAsync(
                    $"Capture {captureResponse.Id} result: {captureResponse.Status}{PaymentDetailsHelper.FormatLogDetails(captureResponse.ProcessorResponse, null)}");

            // The capture has already succeeded at this point, so a failure while adding payment
            // details is only logged and the result stays successful.
            try
            {
                await _paypalService.AddPaymentDetailsToOrderAsync(
                    order, captureResponse.ProcessorResponse, captureResponse.SupplementaryData?.RelatedIds?.OrderId);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Failed to update payment order details for order [{order.Id}]: {ex.Message}", ex);
            }
        }
        catch (PayPalApiException exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error capturing order {capturePaymentRequest.Order?.Id}: {exc.Message}");
                
            result.AddError($"PayPal capture error: {exc.Message}");
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error capturing order {capturePaymentRequest.Order?.Id}: {exc.Message}");
            
            // Adds a message only if no error is recorded yet, and prefers the inner exception's
            // message when there is one.
            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }
    /// <summary>
    /// Refunds the order's capture. A full refund passes a null amount; a partial refund passes the
    /// converted amount to refund.
    /// </summary>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(refundPaymentRequest.Order.StoreId);
        var result = new RefundPaymentResult();

        // Without a capture id there is nothing at PayPal to refund, so the method returns a
        // localized error without calling the API.
        if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
        {
            result.AddError(await _localizationService.GetResourceAsync("Payment.PayPalFastlane.RefundCaptureMissing"));
            return result;
        }

        try
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Refunding capture {refundPaymentRequest.Order.CaptureTransactionId}, amount={refundPaymentRequest.AmountToRefund}");

            var (amount, currency) = await _paypalService.ConvertOrderAmountAsync(refundPaymentRequest.AmountToRefund, paypalPaymentSettings.SupportMultiCurrency, refundPaymentRequest.Order);


            _apiClient.UseSettings(paypalPaymentSettings);

            decimal? refundAmount = null;
            if (refundPaymentRequest.IsPartialRefund)
            {
                refundAmount = amount;
            }

            var refund = await _apiClient.RefundCaptureAsync(
                refundPaymentRequest.Order.CaptureTransactionId,
                refundAmount,
                currency?.CurrencyCode ?? "USD"
            );

            //keep the refund id, so that the webhook does not record this refund a second time
            var refundIds = await _genericAttributeService.GetAttributeAsync<string>(refundPaymentRequest.Order, PayPalFastlaneDefaults.RefundIds);
            // Appends the new id with a space separator; TrimStart drops the leading space when no
            // ids were stored yet. For example, no earlier ids and refund "A1" gives "A1", and a
            // later refund "B2" gives "A1 B2".
            await _genericAttributeService.SaveAttributeAsync(refundPaymentRequest.Order, PayPalFastlaneDefaults.RefundIds, $"{refundIds} {refund.Id}".TrimStart());

            // Stays Pending unless PayPal reports the refund as completed. Then the order's
            // refunded total decides the status: with OrderTotal 100 and 30 already refunded,
            // refunding 70 reaches 100 and gives Refunded, while refunding 20 reaches 50 and gives
            // PartiallyRefunded.
            result.NewPaymentStatus = PaymentStatus.Pending;
            if (refund.Status.ToLowerInvariant() == "completed")
            {
                if (refundPaymentRequest.Order.RefundedAmount + refundPaymentRequest.AmountToRefund >= refundPaymentRequest.Order.OrderTotal)
                    result.NewPaymentStatus = PaymentStatus.Refunded;
                else
                    result.NewPaymentStatus = PaymentStatus.PartiallyRefunded;
            }

            if (_showDebugInfo)
                await LogDebugAsync($"Refund {refund.Id} result: {refund.Status}");
        }
        catch (PayPalApiException exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error refunding capture {refundPaymentRequest.Order.CaptureTransactionId}: {exc.Message}");

            result.AddError($"PayPal refund error: {exc.Message}");
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error refunding capture {refundPaymentRequest.Order.CaptureTransactionId}: {exc.Message}");
            // As in capture, an error is added only if none is recorded yet, preferring the inner
            // exception's message.
            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }
    /// <summary>
    /// Voids the order's PayPal authorization. The resulting status goes through MapStatus, so
    /// "VOIDED" gives Voided and an unrecognized status leaves the payment Pending.
    /// </summary>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        // Loaded before the try block, so a failure here propagates instead of being added to the
        // result.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(order.StoreId);
        try
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Voiding authorization for order {voidPaymentRequest.Order?.Id} using PayPal Client ID: {paypalPaymentSettings.ClientId}");

            var authorizationId = order.AuthorizationTransactionId;
            if (string.IsNullOrEmpty(authorizationId))
            {
                result.AddError("No authorization ID found on order. Order may not be authorized.");
                return result;
            }

            _apiClient.UseSettings(paypalPaymentSettings);

            var voidResponse = await _apiClient.VoidAuthorizationAsync(authorizationId);

            result.NewPaymentStatus = MapStatus(voidResponse.Status);

            if (_showDebugInfo)
                await LogDebugAsync($"Authorization voided: {voidResponse.Status}");
        }
        catch (PayPalApiException exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error voiding authorization for order {voidPaymentRequest.Order?.Id}: {exc.Message}");
                
            result.AddError($"PayPal void error: {exc.Message}");
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Error voiding authorization for order {voidPaymentRequest.Order?.Id}: {exc.Message}");
            
            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }
    /// <summary>
    /// Returns Pending without contacting PayPal; RecurringPaymentType reports recurring payments
    /// as not supported.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        return Task.FromResult(new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending });
    }
    /// <summary>
    /// Always fails with a fixed error message.
    /// </summary>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();
        result.Errors = new[] { "Recurring payments are not supported." };
        return Task.FromResult(result);
    }
    /// <summary>
    /// Throws for a null order; any other order is never offered a repeated post-processing step.
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));
        return Task.FromResult(false);
    }
    /// <summary>
    /// No form fields are checked, so validation never reports errors.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        return Task.FromResult<IList<string>>(new List<string>());
    }
    /// <summary>
    /// Returns an empty request because the payment token is read from the session or customer
    /// attribute during ProcessPaymentAsync, not from the form.
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        return Task.FromResult(new ProcessPaymentRequest());
    }
    public override string GetConfigurationPageUrl()
    {
        // GetStoreLocation supplies the store's base URL, to which the admin configure route is
        // appended.
        var storeLocation = _webHelper.GetStoreLocation();
        return $"{storeLocation}Admin/PayPalFastlaneSettings/Configure";
    }
    public Type GetPublicViewComponent()
    {
        // The view component that renders this method's checkout UI.
        return typeof(Components.PayPalFastlaneViewComponent);
    }
    /// <summary>
    /// Saves default settings (Authorize mode, sandbox, no fee, debug off) and adds the method to
    /// the active payment methods only when absent, so reinstalling does not add a duplicate entry.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();
        await _settingService.SaveSettingAsync(new PayPalFastlaneSettings
        {
            TransactMode = TransactMode.Authorize,
            UseSandbox = true,
            SerialNumber = "",
            AdditionalFee = decimal.Zero,
            showDebugInfo = false
        });
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }
        await base.InstallAsync();
    }
    public override async Task UninstallAsync()
    {
        // Removes the locale resources under the plugin's prefix, then the settings, then the
        // method's entry in the active list if present.
        await InstallLocaleResources.UnInstallAsync($"Plugins.{PayPalFastlaneDefaults.SystemName}");
        await _settingService.DeleteSettingAsync<PayPalFastlaneSettings>();
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }
        await base.UninstallAsync();
    }
    #endregion

    #region Properties
    /// <summary>
    /// Capture, partial and full refund, and void are all reported as supported; each is handled by
    /// the methods above.
    /// </summary>
    public bool SupportCapture
    {
        get { return true; }
    }
    public bool SupportPartiallyRefund
    {
        get { return true; }
    }
    public bool SupportRefund
    {
        get { return true; }
    }
    public bool SupportVoid
    {
        get { return true; }
    }
    public RecurringPaymentType RecurringPaymentType
    {
        get { return RecurringPaymentType.NotSupported; }
    }
    public PaymentMethodType PaymentMethodType
    {
        // Button type: nopCommerce treats this method as a button-style payment method and not as
        // a standard payment info form.
        get { return PaymentMethodType.Button; }
    }
    public bool SkipPaymentInfo
    {
        get { return false; }
    }
    /// <summary>
    /// The description text comes from a localized resource, which InstallAsync installs with the
    /// other locale resources.
    /// </summary>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.Payments.MelveVo.PayPal.Fastlane.PaymentMethodDescription");
    }
    #endregion
}
