/*
 * Serves the Fastlane checkout's AJAX calls that refresh order totals and save the shipping and
 * billing addresses the buyer enters. GetOrderTotals reloads the current cart, applies any chosen
 * shipping option and records this plugin as the selected payment method. It then builds formatted
 * subtotal, shipping, fee, tax, discount, gift card, reward point and total strings from
 * nopCommerce's calculation services. The address actions store addresses on the current customer;
 * for billing they fall back to the shipping address when none is given. Every action catches
 * exceptions, logs them and returns a JSON failure with a localized generic message instead of an
 * error status.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;
/// <summary>
/// Custom payment controller for PayPal Fastlane
/// </summary>
public partial class PayPalFastlanePaymentController : BasePaymentController
{
    /// <summary>
    /// Get order totals for updating payment button
    /// </summary>
    [HttpPost]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessPublicStore(false)]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessClosedStore(false)]
    public async Task<IActionResult> GetOrderTotals([FromBody] GetOrderTotalsRequest request)
    {
        // Any failure in the calculation services below returns Success false with a generic
        // message rather than an HTTP error.
        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync("GetOrderTotals called with ShippingOption: " + request?.ShippingOption);
            }

            // Get cart
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // An empty cart fails before any shipping option or customer attribute is written.
            if (!cart.Any())
            {
                return Json(new GetOrderTotalsResponse
                {
                    Success = false,
                    Error = "Shopping cart is empty"
                });
            }

            // Update shipping method if provided
            if (!string.IsNullOrEmpty(request?.ShippingOption))
            {
                // The option is applied before the totals are computed, so it feeds the shipping
                // and order totals. The payment method saved next is read from the customer's
                // attributes when the fee and the order total with fee are calculated.
                await ProcessShippingOption(cart, request.ShippingOption);
            }

            // Update selected payment method for fee calculation
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, 
                PayPalFastlaneDefaults.SystemName, store.Id);

            // Calculate order totals
            var response = new GetOrderTotalsResponse { Success = true };

            // Get tax display type
            var taxDisplayType = await _workContext.GetTaxDisplayTypeAsync();
            // The subtotal includes tax only when the customer sees tax-inclusive prices and the
            // store does not force tax out of the subtotal. IncludingTax with forced exclusion off
            // gives true; every other combination gives false.
            var includingTax = taxDisplayType == TaxDisplayType.IncludingTax && !_taxSettings.ForceTaxExclusionFromOrderSubtotal;

            // Subtotal
            var (subTotalDiscount, _, subTotalWithoutDiscount, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, includingTax);
            // The undiscounted subtotal is shown, and any subtotal discount is reported separately
            // as a negative line.
            response.Subtotal = await FormatPriceAsync(subTotalWithoutDiscount);
            
            if (subTotalDiscount > decimal.Zero)
            {
                // The minus sign is prepended to the formatted text, so a 5.00 discount displays
                // as a negative amount in the working currency.
                response.SubTotalDiscount = "-" + await FormatPriceAsync(subTotalDiscount);
            }

            // Shipping
            var shippingTotal = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart);
            // The shipping total is null when it cannot be calculated, which leaves Shipping unset
            // in the response.
            if (shippingTotal.HasValue)
            {
                response.Shipping = await FormatShippingPriceAsync(shippingTotal.Value);
            }

            // Payment method additional fee
            var paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, 
                PayPalFastlaneDefaults.SystemName);
            // Only a positive fee is shown. The first value of the tax service's tuple is the fee
            // as adjusted by the tax service for this customer.
            if (paymentMethodAdditionalFee > decimal.Zero)
            {
                var (paymentMethodAdditionalFeeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, 
                    customer);
                response.PaymentMethodAdditionalFee = await FormatPriceAsync(paymentMethodAdditionalFeeExclTax);
            }

            // Tax
            var displayTax = false;
            // Tax stays an empty string and DisplayTax stays false unless the checks below decide
            // to show it.
            var taxTotal = "";
            
            // Tax is computed unless the store hides tax in the summary while prices are shown
            // including tax.
            if (!_taxSettings.HideTaxInOrderSummary || taxDisplayType != TaxDisplayType.IncludingTax)
            {
                // Calculate actual tax for initial display
                var (taxAmount, _) = await GetTaxAsync(cart);

                // A zero tax is still shown unless the store hides zero tax. A 0.00 tax with
                // HideZeroTax on stays hidden; with it off the formatted zero is shown.
                if (taxAmount != decimal.Zero || !_taxSettings.HideZeroTax)
                {
                    displayTax = true;
                    taxTotal = await FormatPriceAsync(taxAmount);
                }
            }

            response.Tax = taxTotal;
            response.DisplayTax = displayTax;

            // Order total with discounts, gift cards, and reward points
            var (orderTotal, orderTotalDiscountAmount, _, appliedGiftCards, redeemedRewardPoints, redeemedRewardPointsAmount) = 
                await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);

            // Order discount
            if (orderTotalDiscountAmount > decimal.Zero)
            {
                response.OrderTotalDiscount = "-" + await FormatPriceAsync(orderTotalDiscountAmount);
            }

            // Gift cards
            if (appliedGiftCards != null && appliedGiftCards.Any())
            {
                // Each applied card is reloaded by id so its current balance is read. A card that
                // no longer exists is skipped.
                foreach (var gc in appliedGiftCards)
                {
                    var giftCard = await _giftCardService.GetGiftCardByIdAsync(gc.GiftCard.Id);
                    if (giftCard != null)
                    {
                        var remainingAmount = await _giftCardService.GetGiftCardRemainingAmountAsync(giftCard);
                        // Remaining is the balance after this order: a card with 50.00 left and
                        // 20.00 applied shows 30.00.
                        var remainingAmountBase = remainingAmount - gc.AmountCanBeUsed;
                            
                        response.GiftCards.Add(new GiftCardDto
                        {
                            CouponCode = gc.GiftCard.GiftCardCouponCode,
                            Amount = "-" + await FormatPriceAsync(gc.AmountCanBeUsed),
                            Remaining = await FormatPriceAsync(remainingAmountBase)
                        });
                    }
                }
            }

            // Reward points
            if (redeemedRewardPoints > 0)
            {
                // Both the point count and its monetary value are sent, so the client can show the
                // redemption line.
                response.RedeemedRewardPoints = redeemedRewardPoints;
                response.RedeemedRewardPointsAmount = "-" + await FormatPriceAsync(redeemedRewardPointsAmount);
            }

            // Order total
            if (orderTotal.HasValue)
            {
                // The total is formatted only when the calculation produced one. Otherwise Total
                // stays unset and no reward points are estimated.
                response.Total = await FormatPriceAsync(orderTotal.Value);
                
                // Calculate reward points to be earned from this purchase
                if (_rewardPointsSettings.Enabled && _rewardPointsSettings.PointsForPurchases_Amount > decimal.Zero)
                {
                    // Points to earn are estimated from the final total only when reward points
                    // are enabled and an amount per purchase point is configured.
                    var willEarnPoints = await _orderTotalCalculationService.CalculateRewardPointsAsync(customer, orderTotal.Value);
                    if (willEarnPoints > 0)
                    {
                        response.WillEarnRewardPoints = willEarnPoints;
                        // The localized RewardPoints.WillEarn text is used as a format string,
                        // with the point count as its first argument.
                        response.WillEarnRewardPointsFormatted = string.Format(
                            await _localizationService.GetResourceAsync("RewardPoints.WillEarn"),
                            willEarnPoints);
                    }
                }
            }

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"GetOrderTotals returning: Subtotal={response.Subtotal}, Shipping={response.Shipping}, Tax={response.Tax}, DisplayTax={response.DisplayTax}, Total={response.Total}");
            }

            return Json(response);
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the client receives the localized generic
            // error.
            await _logger.ErrorAsync("Error getting order totals", ex);
            return Json(new GetOrderTotalsResponse
            {
                Success = false,
                Error = await GetErrorMessageAsync()
            });
        }
    }

    /// <summary>
    /// Save shipping address to customer database immediately
    /// </summary>
    [HttpPost]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessPublicStore(false)]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessClosedStore(false)]
    public async Task<IActionResult> SaveShippingAddress([FromBody] SaveShippingAddressRequest request)
    {
        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"SaveShippingAddress called");
            }

            // A missing request or missing address returns a failure without touching the
            // customer.
            if (request?.ShippingAddress == null)
            {
                return Json(new SaveAddressResponse
                {
                    Success = false,
                    Error = "Shipping address is required"
                });
            }

            // Save or update shipping address
            var success = await ProcessAndSaveFastlaneAddressAsync(request.ShippingAddress, customer, request.Email, false);
            
            // The save helper gets false as its last argument here and true from
            // SaveBillingAddress. A false result is reported as a failure.
            if (!success)
            {
                return Json(new SaveAddressResponse
                {
                    Success = false,
                    Error = "Unable to save shipping address"
                });
            }

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"Shipping address saved successfully. Customer ShippingAddressId: {customer.ShippingAddressId}");
            }

            return Json(new SaveAddressResponse { Success = true });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Error saving shipping address", ex);
            return Json(new SaveAddressResponse
            {
                Success = false,
                Error = await GetErrorMessageAsync()
            });
        }
    }

    /// <summary>
    /// Save billing address to customer database immediately
    /// </summary>
    [HttpPost]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessPublicStore(false)]
    [Nop.Web.Framework.Mvc.Filters.CheckAccessClosedStore(false)]
    public async Task<IActionResult> SaveBillingAddress([FromBody] SaveBillingAddressRequest request)
    {
        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();

            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"SaveBillingAddress called. SameAsShipping: {request?.SameAsShipping}");
            }

            // If SameAsShipping is true, use shipping address
            if (request?.SameAsShipping == true)
            {
                // Billing is pointed at the same address record as shipping rather than a copy.
                // Without a saved shipping address the request fails.
                if (customer.ShippingAddressId.HasValue && customer.ShippingAddressId.Value > 0)
                {
                    customer.BillingAddressId = customer.ShippingAddressId;
                    await _customerService.UpdateCustomerAsync(customer);
                    
                    if (_showDebugInfo)
                    {
                        await _zendatraLogger.LogMessageAsync($"Using shipping address as billing. BillingAddressId: {customer.BillingAddressId}");
                    }
                }
                else
                {
                    return Json(new SaveAddressResponse
                    {
                        Success = false,
                        Error = "No billing address or shipping address available"
                    });
                }
            }
            else if (request?.BillingAddress != null)
            {
                // Save or update billing address
                var success = await ProcessAndSaveFastlaneAddressAsync(request.BillingAddress, customer, request.Email, true);
                
                // A failed billing save returns before any codes are looked up.
                if (!success)
                {
                    return Json(new SaveAddressResponse
                    {
                        Success = false,
                        Error = "Unable to save billing address"
                    });
                }

                if (_showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync($"Billing address saved successfully. Customer BillingAddressId: {customer.BillingAddressId}");
                }
            }
            else
            {
                // No billing address provided and not same as shipping - use shipping as fallback
                if (customer.ShippingAddressId.HasValue && customer.ShippingAddressId.Value > 0)
                {
                    // With neither a billing address nor SameAsShipping, the shipping address is
                    // reused the same way. The request fails only when the customer has no
                    // shipping address either.
                    customer.BillingAddressId = customer.ShippingAddressId;
                    await _customerService.UpdateCustomerAsync(customer);
                    
                    if (_showDebugInfo)
                    {
                        await _zendatraLogger.LogMessageAsync($"No billing address provided, using shipping as fallback. BillingAddressId: {customer.BillingAddressId}");
                    }
                }
                else
                {
                    return Json(new SaveAddressResponse
                    {
                        Success = false,
                        Error = "No billing address or shipping address available"
                    });
                }
            }

            // Get country and state codes from billing address for NopNewsLetterSubscription plugin compatibility
            string? countryCode = null;
            string? stateCode = null;

            // Codes are read from whichever address ended up as billing. Each stays null when the
            // address, its country or its state is missing.
            if (customer.BillingAddressId.HasValue && customer.BillingAddressId.Value > 0)
            {
                var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value);
                if (billingAddress != null)
                {
                    if (billingAddress.CountryId.HasValue)
                    {
                        var country = await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value);
                        // The two-letter ISO code such as "US" is returned. A country id with no
                        // matching country gives null.
                        countryCode = country?.TwoLetterIsoCode;
                    }

                    if (billingAddress.StateProvinceId.HasValue)
                    {
                        var state = await _stateProvinceService.GetStateProvinceByIdAsync(billingAddress.StateProvinceId.Value);
                        stateCode = state?.Abbreviation;
                    }
                }
            }

            // Success is returned even when both codes are null.
            return Json(new SaveAddressResponse 
            { 
                Success = true,
                CountryCode = countryCode,
                StateCode = stateCode
            });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Error saving billing address", ex);
            return Json(new SaveAddressResponse
            {
                Success = false,
                Error = await GetErrorMessageAsync()
            });
        }
    }
}
