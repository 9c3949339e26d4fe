/*
 * Applies a shipping choice sent from the checkout to the current customer as nopCommerce generic
 * attributes. ProcessShippingOption accepts either an empty value, which clears the selection, or
 * a combined "name || provider" string as built by GetShippingMethods, with a pickup-in-store form
 * handled separately. The name is first matched against the offered options that
 * GetShippingMethods stored, and the shipping service is asked again only if that fails. The
 * result is false after an option or pickup point is saved, and true whenever the selection ends
 * up cleared.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers
{
    public partial class PayPalFastlanePaymentController : BasePaymentController
    {
        /// <summary>
        /// All attributes are saved for the current store, so a selection made in one store does
        /// not carry over to another.
        /// </summary>
        private async Task<bool> ProcessShippingOption(IList<ShoppingCartItem> cart, string shippingoption)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // Debug lines are collected in one builder and written with a single InfoTrace call at
            // most exits.
            var debug = new StringBuilder();

            // Empty shippingoption? clear chosen shipping metadata so no stale shipping is applied
            if (string.IsNullOrEmpty(shippingoption))
            {
                // Log when debug output is enabled
                if (_showDebugInfo)
                {
                    debug.AppendLine($"Empty shippingoption - clearing any selected shipping option.");
                    await InfoTrace(debug.ToString());
                }

                // Clear selected shipping option
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);

                // Clearing the selection counts as a cleared outcome, so true is returned.
                return true;
            }

            debug.AppendLine($"Processing shippingoption param: {shippingoption}");

            // Keep only the text from the pickup marker on, if present
            if (shippingoption.Contains("PickupInStore"))
            {
                // Any text before the marker is dropped, so "x PickupInStore..." becomes
                // "PickupInStore..." and the later StartsWith check can match it.
                shippingoption = shippingoption.Substring(shippingoption.IndexOf("PickupInStore"));
                debug.AppendLine($"Contained wrapping tag. Stripped to plain value: {shippingoption}");
            }

            // Check for dynamic/managed which will be sent as combined "optionName || optionValue"
            var splitted = shippingoption.Split(new[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two non-empty parts are required. "Ground || " leaves only "Ground" once
            // empty entries are removed, so it falls to the else branch. A value with two
            // separators gives three parts and is rejected too.
            if (splitted.Length == 2)
            {
                var splittedOptionName = splitted[0];
                // The second part is passed through GetBase64EncodedStringAsync, and that result
                // is later used as the provider filter for the shipping service. An empty result
                // clears the selection.
                var splittedOptionValue = await GetBase64EncodedStringAsync(splitted[1]);
                debug.AppendLine($"Splitted option: {splitted[0]} || {splitted[1]} || Encoded -> {splittedOptionValue}");
                if (string.IsNullOrEmpty(splittedOptionName) || string.IsNullOrEmpty(splittedOptionValue))
                {
                    debug.AppendLine($"first or second string of split is NULL");
                    await InfoTrace(debug.ToString());

                    await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                    return true;
                }

                // The pickup branch runs only when pickup in store is enabled. Otherwise a pickup
                // value is treated like any other option name.
                if (_shippingSettings.AllowPickupInStore && shippingoption.StartsWith("PickupInStore", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Extract pickup point name from first array split
                    var pickupPoint = shippingoption.Substring(16).Split(new[] { " || " }, StringSplitOptions.None);
                    // Substring(16) drops the 13-character marker plus the next three characters.
                    // The rest must split into exactly a point name and a provider name; anything
                    // else clears both the shipping option and the pickup point.
                    if (pickupPoint.Length != 2)
                    {
                        debug.AppendLine($"Pickup point selection invalid.");
                        await InfoTrace(debug.ToString());
                        await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                        await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
                        return true;
                    }

                    // The split keeps empty parts, so a missing name or provider is caught here.
                    if (string.IsNullOrEmpty(pickupPoint[0]) || string.IsNullOrEmpty(pickupPoint[1]))
                    {
                        debug.AppendLine($"Pick-up point parameters name and or value missing.");
                        await InfoTrace(debug.ToString());
                        await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                        await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
                        return true;
                    }

                    debug.AppendLine($"Selected pickup point: {pickupPoint[0]} || {pickupPoint[1]}");

                    // Let _shippingService find correct pickup point list (named first array split) and find the point with this name (second array split)
                    var pickupPointsResponse = await _shippingService.GetPickupPointsAsync(cart, await _customerService.GetCustomerBillingAddressAsync(customer), customer, pickupPoint[1], store.Id);
                    var savedPoints = pickupPointsResponse.PickupPoints.ToList();

                    // The point must match by exact, case-sensitive name; no match clears both
                    // attributes.
                    var pickUpPoint = savedPoints.FirstOrDefault(p => p.Name == pickupPoint[0]);

                    if (pickUpPoint == null)
                    {
                        await InfoTrace(debug.ToString());
                        await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                        await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
                        return true;
                    }

                    // The pickup point becomes a shipping option whose name uses the localized
                    // pickup display format and whose rate is the pickup fee.
                    var shippingOption = new ShippingOption
                    {
                        Name = string.Format(await _localizationService.GetResourceAsync("Checkout.PickupPoints.DisplayFormat"), pickUpPoint.Name),
                        Rate = pickUpPoint.PickupFee,
                        Description = pickUpPoint.Description,
                        ShippingRateComputationMethodSystemName = pickUpPoint.ProviderSystemName
                    };
                    await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, shippingOption, store.Id);

                    // The option and the point are saved together so the two attributes describe
                    // the same choice.
                    await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, pickUpPoint, store.Id);

                    await InfoTrace(debug.ToString());

                    // False signals that a pickup selection was saved.
                    return false;
                }

                // No pickup in store so Clear the previously saved chosen pickup point (if any) before saving shipping
                if (_shippingSettings.AllowPickupInStore)
                    await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);

                ShippingOption? chosenShippingOption = null;

                // These are the options GetShippingMethods stored. A missing or empty list goes
                // straight to the service lookup.
                var offeredShippingOptions = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, store.Id);

                // Check if chosen shipping option is among the offered options
                if (offeredShippingOptions != null && offeredShippingOptions.Count > 0)
                {
                    debug.AppendLine($"Found {offeredShippingOptions.Count()} offered shipping options:");
                    foreach (var option in offeredShippingOptions)
                        debug.AppendLine($"Option {option.Name} - {option.ShippingRateComputationMethodSystemName}");

                    // Matching is by exact name only and the provider part is not compared. If two
                    // providers offer the same name, the first in the list is chosen.
                    chosenShippingOption = offeredShippingOptions.Find(x => x.Name == splittedOptionName);
                    if (chosenShippingOption == null)
                        debug.AppendLine($"Chosen option not among offered options");
                }

                // otherwise get all nopCommerce shipping options for customer, cart and shippingoption (only if a code/method is given)
                if (chosenShippingOption == null)
                {
                    debug.AppendLine($"Fetching fetch available options from service");
                    // The fallback uses the saved shipping address, or ID 0 when none is set, and
                    // passes the encoded second part as the provider filter.
                    var response = await _shippingService.GetShippingOptionsAsync(cart, await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0), customer, splittedOptionValue, store.Id);
                    var availableShippingOptions = response.ShippingOptions.ToList();

                    debug.AppendLine($"Fetched {availableShippingOptions.Count()} shipping options:");
                    foreach (var option in availableShippingOptions)
                        debug.AppendLine($"Option {option.Name} - {option.ShippingRateComputationMethodSystemName}");

                    chosenShippingOption = availableShippingOptions.Find(x => x.Name == splittedOptionName);
                }

                // An unknown name clears the selection instead of failing the request.
                if (chosenShippingOption == null)
                {
                    debug.AppendLine($"Unable to process selected option");
                    // nothing found => remove selection and continue without error
                    await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                    await InfoTrace(debug.ToString());
                    return true;
                }

                debug.AppendLine($"Selected shipping option: {chosenShippingOption.Name}");
                // found => save it as selected shipping option for the customer
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, chosenShippingOption, store.Id);
                await InfoTrace(debug.ToString());

                // False signals that a shipping option was saved for the customer.
                return false;

            }
            else
            {
                // A value that does not split into two parts leaves no selection, and true is
                // returned below.
                debug.AppendLine($"Selection wrongfull split sequence");
                await InfoTrace(debug.ToString());

                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            }
            return true;
        }
    }
}
