/*
 * Turns an address chosen in Fastlane into a nopCommerce address and sets it as the customer's
 * billing or shipping address. The country is resolved first, preferring a numeric store country
 * ID and falling back to a two-letter ISO code; the state is resolved only as an optional extra.
 * Registered customers reuse a matching saved address when one exists, while guests always get a
 * new address row. The method returns false when the address or its country cannot be resolved,
 * and true once the customer record is updated.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers;

public partial class PayPalFastlanePaymentController : BasePaymentController
{
    /// <summary>
    /// isBillingAddress selects which of the customer's two address IDs is set. The email is copied
    /// onto the new address as given.
    /// </summary>
    private async Task<bool> ProcessAndSaveFastlaneAddressAsync(
        FastlaneShippingAddressModel fastlaneAddress,
        Customer customer,
        string? email,
        bool isBillingAddress)
    {
        // A null model is a normal outcome that returns false rather than throwing.
        if (fastlaneAddress == null)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"[ZENDATRA] ProcessAndSaveFastlaneAddressAsync — fastlaneAddress is null, exiting.");
            return false;
        }

        // Both IDs stay null unless a lookup succeeds. A null state is kept on the address instead
        // of failing the save.
        int? resolvedCountryId = null;
        int? resolvedStateId = null;

        // The numeric path is taken only for a positive integer. "0", "-1" or "US" in CountryId
        // all fall through to the CountryCode branch.
        if (!string.IsNullOrWhiteSpace(fastlaneAddress.CountryId) &&
            int.TryParse(fastlaneAddress.CountryId, out var countryIdVal) &&
            countryIdVal > 0)
        {
            var country = await _countryService.GetCountryByIdAsync(countryIdVal);
            // A positive ID that matches no country fails the whole save; the ISO code is not
            // tried as a second chance.
            if (country == null)
            {
                if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync("[ZENDATRA] Country ID not found in nopCommerce: " + fastlaneAddress.CountryId);
                return false;
            }
            resolvedCountryId = country.Id;

            // The state is looked up only by its ID. An unparsable or unknown ID leaves the state
            // empty.
            if (!string.IsNullOrWhiteSpace(fastlaneAddress.StateId) &&
                int.TryParse(fastlaneAddress.StateId, out var stateIdVal) &&
                stateIdVal > 0)
            {
                var stateById = await _stateProvinceService.GetStateProvinceByIdAsync(stateIdVal);
                if (stateById != null)
                    resolvedStateId = stateById.Id;
            }
        }
        else if (!string.IsNullOrWhiteSpace(fastlaneAddress.CountryCode))
        {
            // An ISO code that matches no country fails the save, just as an unknown ID does.
            var countryByCode = await _countryService.GetCountryByTwoLetterIsoCodeAsync(fastlaneAddress.CountryCode);
            if (countryByCode == null)
            {
                if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync("[ZENDATRA] ISO code not found in nopCommerce: " + fastlaneAddress.CountryCode);
                return false;
            }
            resolvedCountryId = countryByCode.Id;

            // A state code is matched by abbreviation within the resolved country, so the same
            // code can resolve differently per country. A miss only logs and keeps the state
            // empty.
            if (!string.IsNullOrWhiteSpace(fastlaneAddress.StateCode))
            {
                var stateByCode = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(
                    fastlaneAddress.StateCode,
                    countryByCode.Id);
                if (stateByCode != null)
                    resolvedStateId = stateByCode.Id;
                else if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync("[ZENDATRA] StateCode not found: " + fastlaneAddress.StateCode + " for Country: " + fastlaneAddress.CountryCode);
            }
        }
        else
        {
            // Without either country source there is nothing to save, so false is returned.
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"[ZENDATRA] Neither CountryId nor CountryCode provided.");
            return false;
        }

        // Missing name, street, city and postal code become empty strings, while Address2 and the
        // phone number stay null.
        var newAddress = new Address
        {
            FirstName = fastlaneAddress.FirstName ?? string.Empty,
            LastName = fastlaneAddress.LastName ?? string.Empty,
            Email = email,
            Address1 = fastlaneAddress.AddressLine1 ?? string.Empty,
            Address2 = fastlaneAddress.AddressLine2,
            City = fastlaneAddress.City ?? string.Empty,
            StateProvinceId = resolvedStateId,
            CountryId = resolvedCountryId,
            ZipPostalCode = fastlaneAddress.PostalCode ?? string.Empty,
            PhoneNumber = fastlaneAddress.Phone,
            CreatedOnUtc = DateTime.UtcNow
        };

        // Registered customers go through de-duplication against their saved addresses; guests
        // skip it.
        if (!await _customerService.IsGuestAsync(customer, true))
        {
            var customerAddresses = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);
            var existingAddress = customerAddresses
                .FirstOrDefault(a =>
                    a.Address1 == newAddress.Address1
                    && a.ZipPostalCode == newAddress.ZipPostalCode
                    && a.CountryId == newAddress.CountryId
                    && a.StateProvinceId == newAddress.StateProvinceId
                    && a.FirstName == newAddress.FirstName
                    && a.LastName == newAddress.LastName);

            // Reuse only repoints the chosen address ID. The stored address keeps its existing
            // city, phone and email.
            if (existingAddress != null)
            {
                if (isBillingAddress)
                    customer.BillingAddressId = existingAddress.Id;
                else
                    customer.ShippingAddressId = existingAddress.Id;

                await _customerService.UpdateCustomerAsync(customer);

                if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"[ZENDATRA] Registered — reused existing {(isBillingAddress ? "billing" : "shipping")} Address ID {existingAddress.Id}");
            }
            else
            {
                // The row is inserted before it is linked, so its generated ID exists when the
                // link is made and the customer's address ID is set.
                await _addressService.InsertAddressAsync(newAddress);
                await _customerService.InsertCustomerAddressAsync(customer, newAddress);

                if (isBillingAddress)
                    customer.BillingAddressId = newAddress.Id;
                else
                    customer.ShippingAddressId = newAddress.Id;

                await _customerService.UpdateCustomerAsync(customer);

                if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"[ZENDATRA] Registered — created and linked new {(isBillingAddress ? "billing" : "shipping")} Address ID {newAddress.Id}");
            }
        }
        else
        {
            // Guests always get a fresh address row, even if an identical one was added in an
            // earlier call.
            await _addressService.InsertAddressAsync(newAddress);
            await _customerService.InsertCustomerAddressAsync(customer, newAddress);

            if (isBillingAddress)
                customer.BillingAddressId = newAddress.Id;
            else
            {
                customer.ShippingAddressId = newAddress.Id;

                // A guest shipping address also fills an empty billing address, where 0 counts as
                // empty just like null. A billing call never touches the shipping ID.
                if (customer.BillingAddressId == null || customer.BillingAddressId == 0)
                    customer.BillingAddressId = newAddress.Id;
            }

            await _customerService.UpdateCustomerAsync(customer);

            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"[ZENDATRA] Guest — new {(isBillingAddress ? "billing" : "shipping")} Address ID {newAddress.Id}");
        }
        return true;
    }
}
