/*
 * Checks the plugin's licence with an external licence server and turns the answer into a
 * LicenseStatus. Each request posts the saved serial number, the current store's URL and the
 * plugin's system name to {server}/licence/{action}. It then keeps the answer's message, trial end
 * and a debug trail on the instance. GetLicenseStatusAsync asks once and reuses the result, while
 * RefreshRegisterAsync always asks and replaces it. The error, debug and trial-end getters only
 * show what earlier calls on the same instance gathered.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalFastlane;

/// <summary>
/// Licence client: asks the licence server (its address is the host setting "Licence:ServerUrl") about the
/// serial number and the store URL, and keeps what it answered for this request
/// </summary>
public class TestDataPlugin
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    /// <summary>
    /// Errors and debug text only grow, and nothing clears them, so one instance collects the trail
    /// of all its calls.
    /// </summary>
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Stays null until the first lookup; after that, GetLicenseStatusAsync returns it without
    /// contacting the server.
    /// </summary>
    private LicenseStatus? _status;
    private string _trialPeriodEnd = string.Empty;

    public TestDataPlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    private class LicenceAnswer
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("trial_end")]
        public string TrialEnd { get; set; }
    }

    /// <summary>
    /// Maps the licence server's answer to a status: only a successful answer can register the plugin
    /// </summary>
    public static LicenseStatus MapAnswer(bool success, string status)
    {
        // Parsing ignores case. IsDefined rejects numeric strings such as "42", which TryParse
        // accepts but which match no member. A null status counts as unknown.
        var known = Enum.TryParse<LicenseStatus>(status, true, out var parsed) && Enum.IsDefined(parsed);
        if (success)
            return known ? parsed : LicenseStatus.BadProof;

        // A failed answer can never register the plugin. For example, (false, "Expired") gives
        // Expired, while (false, "Registered") or (false, null) gives BadSerialNumber. A
        // successful answer with an unknown status gives BadProof.
        return known && parsed is not (LicenseStatus.Registered or LicenseStatus.Development)
            ? parsed
            : LicenseStatus.BadSerialNumber;
    }

    /// <summary>The serial number as saved now (it may have changed during this request)</summary>
    private async Task<string> GetSerialNumberAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings are loaded again on every call, so a serial number saved earlier in the same
        // request is the one sent.
        return (await _settingService.LoadSettingAsync<PayPalFastlaneSettings>(store.Id)).SerialNumber;
    }

    private async Task<LicenseStatus> AskAsync(string action)
    {
        var serverUrl = _configuration["Licence:ServerUrl"];
        // With no server configured, no request is made and the status is ContactToSupport, the
        // same as after a network failure.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _errors.Add("No licence server is configured.");
            return LicenseStatus.ContactToSupport;
        }

        try
        {
            using var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(PayPalFastlaneDefaults.RequestTimeout);
            // TrimEnd avoids a double slash when the setting ends with "/". A null serial number
            // is sent as an empty string.
            var response = await client.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/licence/{action}", new
            {
                serial_number = await GetSerialNumberAsync() ?? string.Empty,
                store_url = await GetStoreUrlAsync(),
                plugin = PayPalFastlaneDefaults.SystemName
            });
            var content = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"licence/{action}: {(int)response.StatusCode} {content}");

            LicenceAnswer answer = null;
            // A body that is not JSON leaves answer null, so the HTTP result alone decides between
            // BadProof and BadSerialNumber.
            try
            {
                answer = JsonConvert.DeserializeObject<LicenceAnswer>(content);
            }
            catch (JsonException) { }

            if (!response.IsSuccessStatusCode)
                _errors.Add(answer?.Message ?? $"The licence server refused the request ({(int)response.StatusCode}).");

            // Every answer overwrites the trial end, so it always reflects the latest call.
            _trialPeriodEnd = answer?.TrialEnd ?? string.Empty;
            return MapAnswer(response.IsSuccessStatusCode, answer?.Status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only request failures and timeouts are caught here; HttpClient reports a timeout as
            // TaskCanceledException. Both map to ContactToSupport, and any other exception reaches
            // the caller.
            _debug.AppendLine($"licence/{action}: {ex.Message}");
            _errors.Add(ex.Message);
            return LicenseStatus.ContactToSupport;
        }
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_status.HasValue)
            return _status.Value;

        _status = string.IsNullOrWhiteSpace(await GetSerialNumberAsync())
            ? LicenseStatus.Unregistered
            : await AskAsync("status");

        return _status.Value;
    }

    /// <summary>
    /// Registers the serial number and store URL again after the settings changed
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        // Unlike GetLicenseStatusAsync, this always asks the server and overwrites any stored
        // status, so later reads see the new registration.
        _status = string.IsNullOrWhiteSpace(await GetSerialNumberAsync())
            ? LicenseStatus.Unregistered
            : await AskAsync("register");
    }

    public async Task<bool> RenewTrialPeriodAsync()
    {
        var status = await AskAsync("renew-trial");
        // A renewal counts as done only when the server answers successfully with Registered. The
        // result is not stored in _status.
        return status == LicenseStatus.Registered;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status is LicenseStatus.Registered or LicenseStatus.Development)
            return string.Empty;

        // The key is built from the enum name; for example, Expired gives
        // Plugins.Payments.PayPalFastlane.Licence.Expired. Every status other than Registered and
        // Development therefore needs a matching locale resource.
        return await _localizationService.GetResourceAsync($"Plugins.Payments.PayPalFastlane.Licence.{status}");
    }

    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync()).Url;
    }

    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEnd;
    }

    public string GetDebug()
    {
        return _debug.ToString();
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IList<string> GetErrors()
    {
        return _errors;
    }
}
