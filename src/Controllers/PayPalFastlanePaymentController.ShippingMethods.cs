/*
 * Answers the checkout's shipping-method request for the current customer's cart. The destination
 * is the customer's saved shipping address or, failing that, one mapped from the request. The
 * method asks the shipping service for options, stores them as the customer's offered options and
 * returns each one with a tax-adjusted, formatted fee. The stored list is what
 * ProcessShippingOption later matches a chosen name against. Every failure, including exceptions,
 * comes back as JSON with Success false rather than as an HTTP error.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers
{
    public partial class PayPalFastlanePaymentController : BasePaymentController
    {
        /// <summary>
        /// Both attributes enforce the store's public-access and closed-store checks on this
        /// endpoint.
        /// </summary>
        [HttpPost]
        [CheckAccessPublicStoreAttribute(ignore: false)]
        [CheckAccessClosedStoreAttribute(ignore: false)]
        public async Task<IActionResult> GetShippingMethods([FromBody] GetShippingMethodsRequest request)
        {
            try
            {
                var currentCustomer = await _workContext.GetCurrentCustomerAsync();
                var currentStore = await _storeContext.GetCurrentStoreAsync();

                if (_showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync($"GetShippingMethods Method Called. Request: {JsonConvert.SerializeObject(request)}");
                }

                // Only the shopping-cart items for the current store are used; wishlist items are
                // excluded.
                var cart = await _shoppingCartService.GetShoppingCartAsync(currentCustomer, ShoppingCartType.ShoppingCart, currentStore.Id);

                if (!cart.Any())
                {
                    return Json(new GetShippingMethodsResponse { Success = false, Error = "Cart is empty" });
                }

                Address shippingAddress = null;

                // The saved shipping address wins. The request address is used only when the
                // customer has no saved address ID or that ID no longer resolves to an address.
                if (currentCustomer.ShippingAddressId > 0)
                    shippingAddress = await _addressService.GetAddressByIdAsync(currentCustomer.ShippingAddressId.Value);

                if (shippingAddress==null && request?.ShippingAddress!=null)
                    shippingAddress = await MapToAddress(request.ShippingAddress);

                // Without a destination no shipping options can be computed, so the request ends
                // here.
                if (shippingAddress==null)
                {
                    return Json(new GetShippingMethodsResponse { Success = false, Error = "Shipping address is null" });
                }

                // The empty provider name means options are requested from every active shipping
                // provider.
                var shippingOptionsResponse = await _shippingService.GetShippingOptionsAsync(cart, shippingAddress, currentCustomer, "", currentStore.Id);

                if (!shippingOptionsResponse.Success)
                {
                    // Provider errors are joined with spaces into a single error string for the
                    // client.
                    var errors = string.Join(" ", shippingOptionsResponse.Errors);

                    if (_showDebugInfo)
                    {
                        await _zendatraLogger.LogMessageAsync($"[DEBUG]: ShippingOptions has errors: {errors}");
                    }

                    return Json(new GetShippingMethodsResponse { Success = false, Error = errors});
                }

                // Saving the options under the standard offered-options attribute lets
                // ProcessShippingOption find the chosen option by name without asking the
                // providers again.
                await _genericAttributeService.SaveAttributeAsync(currentCustomer, NopCustomerDefaults.OfferedShippingOptionsAttribute, shippingOptionsResponse.ShippingOptions.ToList(), currentStore.Id);

                if (_showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync($"[DEBUG]: ShippingOptions: {JsonConvert.SerializeObject(shippingOptionsResponse.ShippingOptions)}");
                }

                var methods = new List<ShippingMethodDto>();

                foreach (var option in shippingOptionsResponse.ShippingOptions)
                {
                    // Each rate is first adjusted for the cart by the order total service and then
                    // passed through tax. The fee shown is therefore the gross price, and the tax
                    // rate is discarded.
                    var price = (await _orderTotalCalculationService.AdjustShippingRateAsync(option.Rate, cart)).shippingRate;

                    var (grossPrice, _) = await GetShippingPriceAsync(price, currentCustomer);

                    var formattedPrice = await FormatShippingPriceAsync(grossPrice);

                    // Value joins name and provider with " || ", for example "Ground ||
                    // ProviderName". ProcessShippingOption splits this form back into exactly two
                    // parts.
                    methods.Add(new ShippingMethodDto
                    {
                        Name = option.Name,
                        Description = option.Description,
                        Fee = formattedPrice,
                        SystemName = option.ShippingRateComputationMethodSystemName,
                        Value = $"{option.Name} || {option.ShippingRateComputationMethodSystemName}"
                    });
                }

                if (_showDebugInfo)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"[DEBUG]: ShippingMethods Count: {methods.Count}");
                    sb.AppendLine(JsonConvert.SerializeObject(methods));
                    await _zendatraLogger.LogMessageAsync(sb.ToString());
                }

                return Json(new GetShippingMethodsResponse { Success = true, ShippingMethods = methods});
            }
            catch (Exception ex)
            {
                // Exception details go only to the log. The client receives the generic message
                // from GetErrorMessageAsync.
                await _logger.ErrorAsync("GetShippingMethods failed", ex);

                return Json(new GetShippingMethodsResponse { Success = false, Error = await GetErrorMessageAsync() });
            }
        }

        /// <summary>
        /// Wrapper over the tax service that returns the shipping price with tax applied for this
        /// customer, together with the tax rate used.
        /// </summary>
        private async Task<(decimal grossPrice, decimal shippingTaxRate)> GetShippingPriceAsync(decimal price, Customer customer)
        {
            return await _taxService.GetShippingPriceAsync(price,customer);
        }
    }
}
