/*
 * Decides whether to show the PayPal Fastlane payment widget for the current customer's cart in
 * the current store, and builds its model when it does. InvokeAsync runs a fixed series of gates:
 * empty cart, license lookup and expiry, guest checkout rules, minimum subtotal, per-item cart
 * warnings, and zero totals. The first gate that fails returns empty content, except an expired
 * license, which renders the view with a warning instead. When every gate passes, the model gets
 * customer and settings data, optional pickup points, a cached shipping-country list and a client
 * token from the API client, and the PaymentInfo view is rendered. Diagnostics go through
 * LogMessage, which depends on the debug flag captured in the constructor and on the optional
 * ZENDATRALogger.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Helpers;
using MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure.Cache;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Tax;
using Nop.Web.Framework.Components;
using Nop.Web.Models.Checkout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Components
{
    /// <summary>
    /// Represents the view component for PayPal Fastlane payment plugin
    /// </summary>
    [ViewComponent(Name = "PayPalFastlane")]
    public class PayPalFastlaneViewComponent : NopViewComponent
    {
        #region Fields

        private readonly IProductService _productService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICustomerService _customerService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly ILogger _logger;
        private readonly RewardPointsSettings _rewardPointsSettings;
        private readonly OrderSettings _orderSettings;
        private readonly CustomerSettings _customerSettings;
        private readonly PayPalFastlaneSettings _PayPalFastlanePaymentSettings;
        private readonly PayPalFastlaneApiClient _apiClient;
        private readonly IPickupPluginManager _pickupPluginManager;
        private readonly IShippingService _shippingService;
        private readonly ShippingSettings _shippingSettings;
        private readonly ITaxService _taxService;
        private readonly ICurrencyService _currencyService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Source of the license status and of the licence message shown when the license has
        /// expired.
        /// </summary>
        private readonly TestDataPlugin _vsn;
        /// <summary>
        /// Set once in the constructor from the plugin settings, so a settings change does not
        /// affect an instance that already exists.
        /// </summary>
        private bool _showDebugInfo = false;
        /// <summary>
        /// Optional debug logger; LogMessage writes nothing while it is null.
        /// </summary>
        private readonly ZENDATRALogger? _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Stores the injected services and settings; zendatraLogger may be null, and the debug
        /// flag is read here.
        /// </summary>
        public PayPalFastlaneViewComponent(IShoppingCartService shoppingCartService,
            IProductService productService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
            IGenericAttributeService genericAttributeService,
            ICustomerService customerService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            ILogger logger,
            RewardPointsSettings rewardPointsSettings,
            OrderSettings orderSettings,
            CustomerSettings customerSettings,
            PayPalFastlaneSettings paypalPaymentSettings,
            PayPalFastlaneApiClient apiClient,
            IPickupPluginManager pickupPluginManager,
            IShippingService shippingService,
            ShippingSettings shippingSettings,
            ITaxService taxService,
            ICurrencyService currencyService,
            IPriceFormatter priceFormatter,
            IStaticCacheManager staticCacheManager,
            TestDataPlugin vsn
			, ZENDATRALogger? zendatraLogger
            )
        {
            _productService = productService;
            _shoppingCartService = shoppingCartService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
            _genericAttributeService = genericAttributeService;
            _customerService = customerService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _localizationService = localizationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _logger = logger;
            _rewardPointsSettings = rewardPointsSettings;
            _orderSettings = orderSettings;
            _customerSettings = customerSettings;
            _PayPalFastlanePaymentSettings = paypalPaymentSettings;
            _apiClient = apiClient;
            _pickupPluginManager = pickupPluginManager;
            _shippingService = shippingService;
            _shippingSettings = shippingSettings;
            _taxService = taxService;
            _currencyService = currencyService;
            _priceFormatter = priceFormatter;
            _staticCacheManager = staticCacheManager;
            _vsn = vsn;
            _showDebugInfo = _PayPalFastlanePaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }
        #endregion

        /// <summary>
        /// Writes a diagnostic message only when debug output is enabled and the ZENDATRALogger is
        /// present; otherwise it returns without doing anything.
        /// </summary>
        private async Task LogMessage(string message)
        {
            if (_showDebugInfo == true && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// widgetZone and additionalData are accepted but not read; the result depends only on the
        /// current customer, store, cart and settings.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // Only ShoppingCart lines for the current store are considered, so wishlist items and
            // carts in other stores never make the widget appear.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            if (cart.Any() == false)
                return Content("");

            LicenseStatus licenseStatus;
            try
            {
                // If the license lookup throws, the widget hides rather than letting the page
                // fail.
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch(Exception ex)
            {
                try
                {
                    // The inner try swallows any failure of the error logger itself, so the method
                    // still reaches the empty-content return below.
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch { }
                await LogMessage($"Can not load payment method by license verification procedure: {ex.Message}");

                return Content("");
            }

            // Only Expired and TrialExpired are handled here; they render the normal view with a
            // model that holds just the licence warning. Every other status continues to the
            // checkout checks.
            if(licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                var modelError = new Models.PayPalFastlineModel();
                modelError.Warnings.Add(await _vsn.GetMessageAboutLicenceAsync());
                var errorViewPath = await ResolveViewPathHelper.GetViewPathAsync("MelveVo.Plugin.Payments.PayPalFastlane.Views.PaymentInfo");
                return await ViewAsync(errorViewPath, modelError);
            }

            // Duplicate product ids are removed, so a cart with two lines of product 5 and one
            // line of product 7 gives [5, 7] for the downloadable and product lookups.
            var cartProductIds = cart
                .Select(ci => ci.ProductId)
                .Distinct()
                .ToArray();

            // The && short-circuits, so the downloadable-product query runs only when the setting
            // requires registration for downloadable products.
            var downloadableProductsRequireRegistration =
                _customerSettings.RequireRegistrationForDownloadableProducts && await _productService.HasAnyDownloadableProductAsync(cartProductIds);

            // Registered customers always pass this gate. A guest is blocked when anonymous
            // checkout is off, or when any cart product is downloadable and registration is
            // required for downloads.
            if (await _customerService.IsGuestAsync(customer) && (!_orderSettings.AnonymousCheckoutAllowed || downloadableProductsRequireRegistration))
            {
                if (_showDebugInfo)
                    await LogMessage("Widget hidden: guest checkout not allowed for current customer.");
                return Content("");
            }

            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                if (_showDebugInfo)
                    await LogMessage("Widget hidden: minimum order subtotal not met for selected shipping method.");
                return Content("");
            }

            // All cart products are loaded in one call and indexed by Id, so each cart line is
            // resolved by a dictionary lookup.
            var cartProducts = await _productService.GetProductsByIdsAsync(cartProductIds);
            var productsById = cartProducts.ToDictionary(p => p.Id);

            foreach (var item in cart)
            {
                // A cart line whose product cannot be loaded hides the whole widget instead of
                // being skipped.
                if (!productsById.TryGetValue(item.ProductId, out var product))
                {
                    if (_showDebugInfo)
                        await LogMessage($"Widget hidden: cart product {item.ProductId} could not be resolved.");
                    return Content("");
                }

                // Each cart line is checked with its own stored attributes, price, rental dates
                // and quantity. The first line that returns any warning stops the loop and hides
                // the widget.
                var itemWarnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                    customer,
                    item.ShoppingCartType,
                    product,
                    item.StoreId,
                    item.AttributesXml,
                    item.CustomerEnteredPrice,
                    item.RentalStartDateUtc,
                    item.RentalEndDateUtc,
                    item.Quantity,
                    false,
                    item.Id);

                if (itemWarnings.Any())
                {
                    if (_showDebugInfo)
                        await LogMessage("Widget hidden: cart validation failed for product " + product.Id + ": " + string.Join(" | ", itemWarnings));
                    return Content("");
                }
            }

            // A stored choice to use reward points during checkout is reset to false for this
            // store before totals are calculated. This saved attribute stays in effect for the
            // customer after the widget has rendered.
            if (_rewardPointsSettings.Enabled)
            {
                var useRewardPoints = await _genericAttributeService.GetAttributeAsync<bool>(
                    customer,
                    NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute,
                    store.Id);

                if (useRewardPoints)
                {
                    await _genericAttributeService.SaveAttributeAsync(
                        customer,
                        NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute,
                        false,
                        store.Id);
                }
            }

            // orderTotal is nullable; when it has no value, shoppingCartTotal is the fallback used
            // by the zero check below.
            var (shoppingCartTotal, orderTotal) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);

            // A known order total of exactly zero hides the widget, whatever the cart total is.
            if (orderTotal.HasValue && orderTotal.Value == decimal.Zero)
            {
                if (_showDebugInfo)
				await LogMessage("Widget hidden: total = 0.");
                return Content("");
            }

            // When the order total is unknown, the cart total decides: null and 0 hides the
            // widget, while null and 25 lets rendering continue.
            if (!orderTotal.HasValue && shoppingCartTotal == decimal.Zero)
            {
                if (_showDebugInfo)
                    await LogMessage("Widget hidden: shopping cart total = 0.");
                return Content("");
            }

            // Guests get an empty email, so only registered customers have their address filled
            // in.
            var isRegistered = !await _customerService.IsGuestAsync(customer);
            var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

            var model = new Models.PayPalFastlineModel
            {
                CustomerEmail = isRegistered ? customer.Email : string.Empty,
                IsRegisteredCustomer = isRegistered,
                ClientId = _PayPalFastlanePaymentSettings.ClientId,
                UseSandbox = _PayPalFastlanePaymentSettings.UseSandbox,
                RequiresShipping = requiresShipping
            };

            model.AllowPickUpInStore = _shippingSettings.AllowPickupInStore;

            // Pickup points are offered only when the store allows pickup, the cart needs
            // shipping, and at least one pickup provider is active for this customer and store.
            if (model.AllowPickUpInStore && requiresShipping)
            {
                var activePickupProviders = await _pickupPluginManager.LoadActivePluginsAsync(customer, store.Id);

                if (activePickupProviders.Any())
                {
                    var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
                    // The customer's billing address is passed to the pickup-point lookup together
                    // with the cart and the store.
                    var pickupPointsResponse = await _shippingService.GetPickupPointsAsync(cart, billingAddress, customer, storeId: store.Id);

                    // A failed pickup-point response leaves PickupPoints empty, but the widget
                    // still renders.
                    if (pickupPointsResponse.Success)
                    {
                        var currency = await _workContext.GetWorkingCurrencyAsync();

                        foreach (var pickupPoint in pickupPointsResponse.PickupPoints)
                        {
                            // An unknown country code gives an empty CountryName rather than an
                            // error.
                            var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(pickupPoint.CountryCode);

                            var pickupPointModel = new CheckoutPickupPointModel
                            {
                                Id = pickupPoint.Id,
                                Name = pickupPoint.Name,
                                Description = pickupPoint.Description,
                                ProviderSystemName = pickupPoint.ProviderSystemName,
                                Address = pickupPoint.Address,
                                City = pickupPoint.City,
                                CountryName = country?.Name ?? string.Empty,
                                ZipPostalCode = pickupPoint.ZipPostalCode,
                                OpeningHours = pickupPoint.OpeningHours
                            };

                            // Only a positive fee is shown. It gets the shipping tax treatment, is
                            // converted from the primary store currency into the working currency,
                            // and is then formatted. A zero fee leaves PickupFee unset.
                            if (pickupPoint.PickupFee > decimal.Zero)
                            {
                                var (pickupFeeBase, _) = await _taxService.GetShippingPriceAsync(pickupPoint.PickupFee, customer);
                                var pickupFee = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(pickupFeeBase, currency);
                                pickupPointModel.PickupFee = await _priceFormatter.FormatShippingPriceAsync(pickupFee, true);
                            }

                            model.PickupPoints.Add(pickupPointModel);
                        }
                    }
                }
            }

            var language = await _workContext.GetWorkingLanguageAsync();
            // The country list is cached per language and store; the factory runs only on a cache
            // miss and builds localized names with the country id as the value.
            var cachedCountries = await _staticCacheManager.GetAsync(
                _staticCacheManager.PrepareKeyForDefaultCache(
                    ModelCacheEventConsumer.SHIPPING_COUNTRIES_CacheKey,
                    language.Id,
                    store.Id),
                async () =>
                {
                    var list = new List<SelectListItem>();
                    var countries = await _countryService.GetAllCountriesForShippingAsync(language.Id);

					foreach (var c in countries)
						list.Add(new SelectListItem
						{
							Text = await _localizationService.GetLocalizedAsync(c, x => x.Name),
							Value = c.Id.ToString()
						});
					return list;
				});

            // A placeholder with value "0" is always the first country entry, ahead of the cached
            // countries.
            model.AvailableCountries.Add(new SelectListItem
            {
                Text = await _localizationService.GetResourceAsync("Common.SelectCountryName"),
                Value = "0"
            });

            // New SelectListItem objects are created from the cached entries, so later changes to
            // the model's entries do not alter the cached list.
            foreach (var c in cachedCountries)
            {
                model.AvailableCountries.Add(new SelectListItem
                {
                    Text = c.Text,
                    Value = c.Value
                });
            }

            // Only the placeholder state entry is added here; no states are loaded for any
            // country.
            model.AvailableStates.Add(new SelectListItem
            {
                Text = await _localizationService.GetResourceAsync("Common.SelectStateName"),
                Value = "0"
            });

            try
            {
                // A failure to get a client token is logged, and rendering continues without
                // ClientToken being assigned.
                model.ClientToken = await _apiClient.GenerateClientTokenAsync();
                if (_showDebugInfo) await LogMessage($"Client token generated, length: {model.ClientToken?.Length ?? 0}");
            }
            catch (System.Exception ex)
            {
                // The localized error resource is formatted with the exception message and written
                // to the standard log along with the exception.
                var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalFastlane.Error.ReceivingClientToken"), ex.Message);
                await _logger.ErrorAsync(errorMessage, ex);

                if (_showDebugInfo) await LogMessage("Exception during client token generation: " + ex.Message);
            }

            // The same PaymentInfo view is used by the expired-license path, with the full model
            // here instead of the warning-only model.
            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("MelveVo.Plugin.Payments.PayPalFastlane.Views.PaymentInfo");
            return await ViewAsync(viewPath, model);
        }
    }
}
