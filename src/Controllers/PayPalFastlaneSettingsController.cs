/*
 * Runs the admin settings page for the PayPal Fastlane payment plugin in nopCommerce, covering
 * credentials, fees, sandbox mode, domain, debug flag, serial number, webhook and licence or trial
 * state. The GET Configure action loads the settings for the active store scope into a
 * ConfigurationModel, marks which fields have a store-specific override, and shows any licence
 * message. The save, create-webhook and delete-webhook posts share the same form and are told
 * apart by the submitted button name. Each post writes settings, clears the settings caches and
 * ends by calling the GET action, so the page always shows what was stored. The log file and trial
 * actions redirect back to the page instead.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Models;
using MelveVo.Plugin.Payments.PayPalFastlane.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Controllers
{
    public class PayPalFastlaneSettingsController : BaseAdminController
    {
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _stores;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;

        /// <summary>
        /// Shared by both webhook helpers, which call UseSettings on it with the loaded settings
        /// before each PayPal request.
        /// </summary>
        private readonly PayPalFastlaneApiClient _apiClient;
        /// <summary>
        /// Read once from the injected settings in the constructor, so a changed debug flag only
        /// affects WriteDebugAsync on later requests that build a new controller.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// Supplies the licence status, store URL, trial end and trial renewal used by this page.
        /// </summary>
        private readonly TestDataPlugin _ExpiredTestData;
        private readonly ZENDATRALogger _zendatraLogger;

        public PayPalFastlaneSettingsController(
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            PayPalFastlaneApiClient apiClient,
            PayPalFastlaneSettings payPalFastlaneSettings,
            TestDataPlugin pcpExpiredTestData,
            ZENDATRALogger zendatraLogger)
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _stores = storeService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _apiClient = apiClient;
            _ExpiredTestData = pcpExpiredTestData;
            // Copies the flag instead of keeping the settings object; only this value is needed
            // later.
            _showDebugInfo = payPalFastlaneSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes only when debug info is switched on and a ZENDATRALogger was injected; otherwise
        /// the message is silently dropped.
        /// </summary>
        private async Task WriteDebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Defaults to persisting the message for the next request, so it also appears after a
        /// redirect.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        private string GetDebug(string add)
        {
            return $"kindly send this to MelveVo:-{add}-";
        }

        /// <summary>
        /// Shows the licence message as an error banner only when it is non-empty; GET Configure
        /// calls this on every render.
        /// </summary>
        private async Task ShowAboutLicenceAsync()
        {
            var message = await _ExpiredTestData.GetMessageAboutLicenceAsync();

            if (!string.IsNullOrEmpty(message))
            {
                ErrorNotification(message);
            }
        }

        private static string NormalizeDomain(string storeLocation)
        {
            if (string.IsNullOrWhiteSpace(storeLocation))
                return "";

            // Vervang http:// en https:// met een leeg teken en sanitize URL door rest-componenten te verwijderen.
            storeLocation = storeLocation.Trim();

            // verwijder schema
            int schemeEnd = storeLocation.IndexOf("://", StringComparison.Ordinal);

            // Adds 3 to skip the "://" itself, not just the scheme name.
            if (schemeEnd >= 0)
                storeLocation = storeLocation.Substring(schemeEnd + 3);

            // Knip pad, querystring, fragment + eventuele poort af
            int pathStart = storeLocation.IndexOfAny(new[] { '/', '?', '#', ':' });
            
            // Cuts at the first of these characters, so a port such as ":8080" goes even when no
            // path follows.
            if (pathStart >= 0)
                storeLocation = storeLocation.Substring(0, pathStart);

            if (storeLocation.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                storeLocation = storeLocation.Substring(4);

            return storeLocation.ToLowerInvariant();
        }

        #region Methods

        /// <summary>
        /// Builds the page from stored settings, never from posted values; every post action
        /// returns through here.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Zorg dat alle tekstresources zijn bijgewerkt.
            await InstallLocaleResources.UpdateAsync();

            // Bewaar actuele winkel scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // laad settings
            var payPalFastlaneSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(storeScope);

            var storeLocation = _webHelper.GetStoreLocation();

            // Een PayPal webhook is unieker per Store URL-locatie
            if (storeScope > 0) 
            {
                var store = await _stores.GetStoreByIdAsync(storeScope);
                storeLocation = store.Url.Trim();
            }

            // TransactMode is stored as an enum and sent as its int value, with the select list
            // built from the same enum.
            var model = new ConfigurationModel()
            {
                ClientId = payPalFastlaneSettings.ClientId,
                ClientSecret = payPalFastlaneSettings.ClientSecret,
                Domain = payPalFastlaneSettings.Domain,
                TransactModeId = (int)payPalFastlaneSettings.TransactMode,
                WebhookId = payPalFastlaneSettings.WebhookId,
                UseSandbox = payPalFastlaneSettings.UseSandbox,
                SupportMultiCurrency = payPalFastlaneSettings.SupportMultiCurrency,
                AdditionalFee = payPalFastlaneSettings.AdditionalFee,
                AdditionalFeePercentage = payPalFastlaneSettings.AdditionalFeePercentage,
                SerialNumber = payPalFastlaneSettings.SerialNumber,
                showDebugInfo = payPalFastlaneSettings.showDebugInfo,
                TransactModeValues = await payPalFastlaneSettings.TransactMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = storeScope,
                LicenseStatus = await _ExpiredTestData.GetLicenseStatusAsync(),
                StoreUrl = await _ExpiredTestData.GetStoreUrlAsync(),
                TrialPeriodEnd = _ExpiredTestData.GetTrialPeriodEnd()
            };

            // Override flags are only looked up for a specific store; with scope 0 they keep their
            // default false. WebhookId, SerialNumber and showDebugInfo have no flag here, because
            // their scope is decided when saving.
            if (storeScope > 0)
            {
                model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.ClientId, storeScope);
                model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.ClientSecret, storeScope);
                model.Domain_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.Domain, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.TransactMode, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.UseSandbox, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.SupportMultiCurrency, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.AdditionalFeePercentage, storeScope);
            }

            await ShowAboutLicenceAsync();

            return View("~/Views/Configure.cshtml", model);
        }


        /// <summary>
        /// Handles only the form's "save" button; the webhook buttons post to the same action name
        /// but reach the other handlers.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // On invalid input the page is rebuilt from stored settings, so the posted values are
            // not shown again.
            if (!ModelState.IsValid)
                return await Configure();

            // Bewaar actuele winkel scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // load settings
            var payPalFastlaneSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(storeScope);

            var storeLocation = _webHelper.GetStoreLocation();

            // Een PayPal webhook is unieker per Store URL-locatie
            if (storeScope > 0)
            {
                var store = await _stores.GetStoreByIdAsync(storeScope);
                storeLocation = store.Url.Trim();
            }

            payPalFastlaneSettings.ClientId = model.ClientId;
            payPalFastlaneSettings.ClientSecret = model.ClientSecret;
            payPalFastlaneSettings.Domain = NormalizeDomain(model.Domain);
            payPalFastlaneSettings.TransactMode = (TransactMode)model.TransactModeId;
            payPalFastlaneSettings.WebhookId = model.WebhookId;
            payPalFastlaneSettings.UseSandbox = model.UseSandbox;
            payPalFastlaneSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            payPalFastlaneSettings.AdditionalFee = model.AdditionalFee;
            payPalFastlaneSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            payPalFastlaneSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as an empty string, and any other value is
            // trimmed.
            payPalFastlaneSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // The debug flag and serial number are always saved for store 0, which makes them
            // global whatever scope is active. All saves here skip cache clearing so that the
            // cache is cleared once at the end.
            await _settingService.SaveSettingAsync(payPalFastlaneSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(payPalFastlaneSettings, x => x.SerialNumber, 0, false);

            // In nopCommerce, a save with override true or scope 0 writes the value for that
            // scope, while an unchecked override in a store scope deletes the store value so the
            // store falls back to the all-stores value.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.Domain, model.Domain_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);

            // De webhook volgt de override van de ClientId, of blijft per winkel als die al bestaat.
            var overrideWebhookId = model.ClientId_OverrideForStore;

            // With no ClientId override in a store scope, the webhook stays store-specific only if
            // that store already has its own WebhookId. Otherwise it is not kept for this store.
            if (!overrideWebhookId && storeScope > 0)
            {
                // ClientId overschrijven is uitgeschakeld maar de winkelomvang is hoger dan nul.
                overrideWebhookId = await _settingService.SettingExistsAsync(payPalFastlaneSettings, x => x.WebhookId, storeScope);
            }

            // Sla nu opnieuw op.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.WebhookId, overrideWebhookId, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            // Clears the setting service cache once after the batch of saves made with clearCache
            // false.
            await _settingService.ClearCacheAsync();

            // Also removes the cached dictionary of all settings, so the next LoadSettingAsync
            // reads the new values.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Called after saving so that a changed serial number is taken into account before the
            // page is shown again.
            await _ExpiredTestData.RefreshRegisterAsync();

            var message = await _localizationService.GetResourceAsync("changessaved");

            SuccessNotification(message);

            // Re-runs GET Configure, which reloads the saved values and adds the licence message
            // after this success banner.
            return await Configure();
        }

        /// <summary>
        /// The posted model is not used: credentials come from stored settings, so changed
        /// credentials must be saved before creating a webhook.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("createwebhook")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetWebhookId(ConfigurationModel model)
        {
            // Bewaar actuele winkel scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            var payPalFastlaneSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(storeScope);

            // Gets the existing webhook id if PayPal still knows it, or creates a new one; an
            // empty string means failure.
            payPalFastlaneSettings.WebhookId = await CreateWebhookAsync(payPalFastlaneSettings);

            // Saved with override true and clearCache true, so the id is stored for the active
            // scope, including scope 0.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.WebhookId, true, storeScope, true);

            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // CreateWebhookAsync returns an empty string instead of throwing, so failure is
            // detected here by an empty id.
            if (string.IsNullOrEmpty(payPalFastlaneSettings.WebhookId))
            {
                var message = await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PayPalFastlane.CreateWebhookFailed");
                ErrorNotification(message); //WebhookId creation failed.
            }

            return await this.Configure();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("deletewebhook")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> DeleteWebhook(ConfigurationModel model)
        {
            // Bewaar actuele winkel scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // load settings
            var payPalFastlaneSettings = await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(storeScope);

            // With no stored webhook id there is nothing to delete, and the page is shown without
            // calling PayPal.
            if (string.IsNullOrEmpty(payPalFastlaneSettings.WebhookId))
            {
                return await this.Configure();
            }

            var isSuccess = await DeleteWebhookAsync(payPalFastlaneSettings);

            // The local id is cleared only after PayPal reports success, so a failed delete keeps
            // the id for another try.
            if (isSuccess)
            {
                payPalFastlaneSettings.WebhookId = "";

                // Stores the empty id for the active scope with cache clearing on, and the two
                // calls below clear the settings caches as well.
                await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneSettings, x => x.WebhookId, true, storeScope, true);

                await _settingService.ClearCacheAsync();

                await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            }
            else
            {
                var message = await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PayPalFastlane.DeleteWebhookFailed");
                ErrorNotification(message); //WebhookId deletion failed.
            }

            return await this.Configure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        [HttpPost]
        public IActionResult ClearLogFile()
        {
            // Runs as a POST and then redirects, so a page refresh does not resend the clear
            // request.
            _zendatraLogger.ClearLogFile();
            return RedirectToAction("Configure", "PayPalFastlaneSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result is taken to mean there is no log file, and the request goes back to
            // the settings page.
            var bytes = await _zendatraLogger.ReadAllBytesAsync();

            if (bytes != null)
            {
                // The download is named after the file name of the log path, without its folders.
                return File(bytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }
            // Als er geen bestand is, stuur dan terug naar de instellingspagina
            return RedirectToAction("Configure", "PayPalFastlaneSettings", new { area = AreaNames.ADMIN });
        }


        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the debug text is written only if debug info is on, and each collected
            // error becomes its own banner.
            if (!await _ExpiredTestData.RenewTrialPeriodAsync())
            {
                await WriteDebugAsync(_ExpiredTestData.GetDebug());

                if (_ExpiredTestData.HasErrors())
                {
                    foreach (var error in _ExpiredTestData.GetErrors())
                    {
                        ErrorNotification(error);
                    }
                }
            }
            else
            {
                SuccessNotification("Uw licentie is met één maand verlengd");
            }

            // Redirects instead of returning the view, which is why the persisted notifications
            // above are needed to show.
            return RedirectToAction("Configure", "PayPalFastlaneSettings", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Returns the id of a webhook for the active store, reusing the stored one when PayPal
        /// still returns it. It logs any exception and returns an empty string, so callers never
        /// see a throw from here.
        /// </summary>
        private async Task<string> CreateWebhookAsync(PayPalFastlaneSettings payPalFastlaneSettings)
        {
            // Bewaar actuele winkel scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // Must come before any API call so that requests use these credentials and sandbox
            // choice, not the ones from an earlier call.
            _apiClient.UseSettings(payPalFastlaneSettings);

            try
            {
                if (!string.IsNullOrEmpty(payPalFastlaneSettings.WebhookId))
                {
                    var existingWebhook = await _apiClient.GetWebhookAsync(payPalFastlaneSettings.WebhookId);

                    // A null result means the stored id is no longer known to PayPal, and a new
                    // webhook is created below.
                    if (existingWebhook != null)
                        return existingWebhook.Id;
                }

                Store store;

                // Store 0 means all stores, so the current store's URL is used instead.
                if (storeScope > 0) // Een PayPal webhook is unieker per Store URL-locatie
                {
                    store = await _stores.GetStoreByIdAsync(storeScope);
                }
                else
                {
                    store = await _storeContext.GetCurrentStoreAsync();
                }

                // The trailing slash is removed so the path below is joined with exactly one
                // slash.
                var storeLocation = store.Url.Trim().TrimEnd('/');

                if (store.SslEnabled && storeLocation.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    storeLocation = "https://" + storeLocation.Substring(7);
                }

                var webhookUrl = storeLocation + "/Plugins/FNS_PayPalFastLane/Controllers/WebhookListen";

                var createdWebhook = await _apiClient.CreateWebhookAsync(webhookUrl);

                return createdWebhook.Id;
            }
            catch (PayPalApiException pe)
            {
                // The PayPal response body is folded into a new exception message so that the log
                // keeps both the message and what PayPal returned.
                var sb = new StringBuilder();

                sb.AppendLine($"PayPalApiException.Message: {pe.Message}");
                sb.AppendLine($"PayPalApiException.ResponseContent: {pe.ResponseContent}");

                var exception = new System.Exception(sb.ToString());

                await _logger.ErrorAsync(nameof(CreateWebhookAsync), exception);

                return string.Empty;
            }
            catch (System.Exception ex)
            {
                // Uses the inner exception's message as the log text when there is one, and still
                // logs the full exception.
                await _logger.ErrorAsync(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when PayPal reports the delete succeeded or when there is no id to delete.
        /// Any exception is logged and gives false.
        /// </summary>
        private async Task<bool> DeleteWebhookAsync(PayPalFastlaneSettings payPalFastlaneSettings)
        {
            try
            {
                if (string.IsNullOrEmpty(payPalFastlaneSettings.WebhookId))
                {
                    // An empty id counts as already deleted, so no API call is made.
                    return true;
                }
                // Binds the client to these settings before the delete request, as in
                // CreateWebhookAsync.
                _apiClient.UseSettings(payPalFastlaneSettings);

                return await _apiClient.DeleteWebhookAsync(payPalFastlaneSettings.WebhookId);
            }
            catch (PayPalApiException pe)
            {
                var sb = new StringBuilder();

                sb.AppendLine($"PayPalApiException.Message: {pe.Message}");
                sb.AppendLine($"PayPalApiException.ResponseContent: {pe.ResponseContent}");

                // Wraps the PayPal message and response body into one exception for the log, in
                // the same way as CreateWebhookAsync.
                var exception = new System.Exception(sb.ToString());

                await _logger.ErrorAsync(nameof(DeleteWebhookAsync), exception);

                return false;
            }
            catch (System.Exception ex)
            {
                // Other failures, such as network errors, are logged and give false, which
                // DeleteWebhook turns into an error banner.
                await _logger.ErrorAsync(ex.InnerException != null ? ex.InnerException.Message : ex.Message, ex);
                return false;
            }
        }

        #endregion

    }
}
