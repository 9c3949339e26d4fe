/*
 * Provides the Fastlane checkout actions that store a chosen pickup point and place the order,
 * plus private helpers for address mapping, hidden order notes and price formatting.
 * PlaceAccordionOrder reloads the cart and validates the minimum subtotal and the payment token.
 * It stores the token in both the session and a customer attribute, applies the chosen shipping
 * method, then calls nopCommerce's PlaceOrderAsync with a fresh order GUID. Success returns the
 * checkout-completed URL; failure returns the joined error messages.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Checkout;
using System;
using System.Linq;
using System.Threading.Tasks;
using NopCustomerDefaults = Nop.Core.Domain.Customers.NopCustomerDefaults;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

/// <summary>
/// Represents a controller that handles PayPal Fastlane payment requests
/// </summary>
public partial class PayPalFastlanePaymentController : BasePaymentController
{
    /// <summary>
    /// Store Pickup Point in customer attribute. 
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpPost]
    [CheckAccessPublicStore(false)]
    [CheckAccessClosedStore(false)]
    public async Task<IActionResult> SavePickupPoint([FromBody] SavePickupPointRequest request)
    {
        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();


            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync("Controller.SavePickupPoint: PickupPointId=" + request?.PickupPointValue);
            }


            // A missing request or empty value fails before the cart is loaded.
            if (string.IsNullOrEmpty(request?.PickupPointValue))
            {
                return Json(new SaveAddressResponse { Success = false, Error = "Pickup point required" });
            }

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            // An empty cart is rejected before the pickup point is applied.
            if (!cart.Any())
            {
                return Json(new SaveAddressResponse { Success = false, Error = "Cart is empty" });
            }

            // Apply selected pickup point to session for totals calculation
            await ProcessShippingOption(cart, request.PickupPointValue);

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync("Controller.SavePickupPoint: SUCCESS");
            }

            return Json(new SaveAddressResponse { Success = true });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("PayPal SavePickupPoint error", ex);
            return Json(new SaveAddressResponse { Success = false, Error = await GetErrorMessageAsync() });
        }
    }

    /// <summary>
    /// Place PayPal order
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpPost]
    [CheckAccessPublicStore(false)]
    [CheckAccessClosedStore(false)]
    public async Task<IActionResult> PlaceAccordionOrder([FromBody] PlaceAccordionOrderRequest request)
    {
        // Customer, store and cart are loaded outside the try block, so exceptions from these
        // calls are not turned into a JSON error response.
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        if (_showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync("Controller.PlaceAccordionOrder");
        }

        // Reload cart from DB (source of truth)
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            return Json(new PlaceOrderResponse { Success = false, Error = "Cart is empty" });
        }

        try
        {
            // Revalidate min order subtotal BEFORE placing
            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // The minimum subtotal is checked first, so a too-small cart fails with this
                // message even when no token was sent.
                return Json(new PlaceOrderResponse { Success = false, Error = "Minimum order amount not met." });
            }

            // A null request also lands here, because IsNullOrWhiteSpace(null) is true. The code
            // below can therefore dereference request directly.
            if (string.IsNullOrWhiteSpace(request?.PaymentToken))
            {
                return Json(new PlaceOrderResponse { Success = false, Error = "Payment token is required." });
            }
            // The token goes into the session here and into a store-scoped customer attribute
            // below, so it can be read from either place.
            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalFastlaneDefaults.PaymentToken, request.PaymentToken);

            //store token on the customer for persistence
            await _genericAttributeService.SaveAttributeAsync(customer, PayPalFastlaneDefaults.PaymentToken, request.PaymentToken, store.Id);

            //save selected payment method
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PayPalFastlaneDefaults.SystemName, store.Id);

            // Apply selected shipping method to session for totals calculation
            if (!string.IsNullOrEmpty(request.ShippingMethodId))
            {
                // The method is applied only when the client sent one; otherwise the customer's
                // existing shipping selection is used.
                await ProcessShippingOption(cart, request.ShippingMethodId);
            }

            // Reset shipping address to billing address if using pickup point
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // When in-store pickup is allowed and the customer has a saved pickup point, the
            // shipping address is cleared, so the order is placed without one.
            if (_shippingSettings.AllowPickupInStore && pickupPoint != null)
            {
                //reset shipp add to bill
                customer.ShippingAddressId = null;
                await _customerService.UpdateCustomerAsync(customer);
            }

            // Place order
            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PayPalFastlaneDefaults.SystemName,
                OrderGuid = Guid.NewGuid()
            };

            // A new GUID on every call means a retried request creates a separate order rather
            // than reusing the previous one.
            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

            if (placeOrderResult.Success)
            {
                // The stored payment request is reset with null only after the order has been
                // placed.
                await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);

                // Builds the URL of the CheckoutCompleted route for the new order's id.
                var completedUrl = Url.RouteUrl("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });

                if (_showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync($"Controller.PlaceAccordionOrder: SUCCESS OrderId={placeOrderResult.PlacedOrder.Id}");
                }

                return Json(new PlaceOrderResponse { Success = true, RedirectUrl = completedUrl });
            }

            // Failure
            var errorMsg = string.Join("; ", placeOrderResult.Errors);

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync("Controller.PlaceAccordionOrder: FAILED -> " + errorMsg);
            }

            // Errors are joined with "; ", so ["A", "B"] becomes "A; B", and an empty error list
            // gives an empty message.
            return Json(new PlaceOrderResponse { Success = false, Error = errorMsg });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("PayPal PlaceOrder failed", ex);
            return Json(new PlaceOrderResponse { Success = false, Error = await GetErrorMessageAsync() });
        }
    }

    #region Private methods

    /// <summary>
    /// Map PayPal address to Nop Address  
    /// </summary>
    /// <param name="addressModel"></param>
    /// <returns></returns>
    private async Task<Address> MapToAddress(FastlaneShippingAddressModel addressModel)
    {
        // Numeric ids from the client take precedence. The ISO code lookup runs only when
        // CountryId is blank, non-numeric or not above zero, so "0" falls back to CountryCode.
        int? countryId = null;
        int? stateProvinceId = null;

        if (!string.IsNullOrWhiteSpace(addressModel.CountryId) && int.TryParse(addressModel.CountryId, out var parsedCountryId) && parsedCountryId > 0)
        {
            countryId = parsedCountryId;

            // A numeric state id is used only alongside a valid numeric country id.
            if (!string.IsNullOrWhiteSpace(addressModel.StateId) && int.TryParse(addressModel.StateId, out var parsedStateId) && parsedStateId > 0)
            {
                stateProvinceId = parsedStateId;
            }
        }
        else if (!string.IsNullOrWhiteSpace(addressModel.CountryCode))
        {
            var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(addressModel.CountryCode);
            if (country is not null)
            {
                countryId = country.Id;

                if (!string.IsNullOrWhiteSpace(addressModel.StateCode))
                {
                    // The state abbreviation is resolved within the found country, so the same
                    // code belonging to another country is not matched.
                    var stateProvince = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(addressModel.StateCode, country.Id);
                    if (stateProvince is not null)
                    {
                        stateProvinceId = stateProvince.Id;
                    }
                }
            }
        }

        // An unresolved country or state stays null. Names, lines, city, postal code and phone are
        // copied as given, and no email is set on the address.
        return new Address
        {
            FirstName = addressModel.FirstName,
            LastName = addressModel.LastName,
            Address1 = addressModel.AddressLine1,
            Address2 = addressModel.AddressLine2,
            City = addressModel.City,
            StateProvinceId = stateProvinceId,
            CountryId = countryId,
            ZipPostalCode = addressModel.PostalCode,
            PhoneNumber = addressModel.Phone
        };
    }

    /// <summary>
    /// Insert order note
    /// </summary>
    /// <param name="order"></param>
    /// <param name="note"></param>
    /// <returns></returns>
    private async Task InsertOrderNoteAsync(Order order, string note)
    {
        // Notes are hidden from the customer and stamped with the current UTC time.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Creates string value (price with currency sign) representing a price in the working currency. 
    /// </summary>
    /// <param name="price"></param>
    /// <returns></returns>
    private async Task<string> FormatPriceAsync(decimal price)
    {
        // The input amount is converted from the primary store currency to the customer's working
        // currency before formatting.
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        var displayPrice = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, workingCurrency);

        // Formats with the currency sign and without a tax suffix.
        return await _priceFormatter.FormatPriceAsync(displayPrice, true, false);
    }

    #endregion
}
