using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalFastlane.Infrastructure.Cache;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Services;

/// <summary>
/// Represents the PayPal Fastlane API client
/// </summary>
public class PayPalFastlaneApiClient
{
    #region Ctor

    /// <summary>
    /// Creates a new instance of <see cref="PayPalFastlaneApiClient"/>.
    /// </summary>
    /// <param name="httpClient">A typed <see cref="HttpClient"/> configured with base address.</param>
    /// <param name="settings">The PayPal Fastlane settings.</param>
    /// <param name="staticCacheManager">Cache manager service.</param>
    /// <param name="logger">Logger application service.</param>
    public PayPalFastlaneApiClient(
        HttpClient httpClient,
        PayPalFastlaneSettings settings,
        IStaticCacheManager staticCacheManager,
        ILogger logger,
        ZENDATRALogger zendatraLogger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _staticCacheManager = staticCacheManager ?? throw new ArgumentNullException(nameof(staticCacheManager));
        _logger = logger;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Fields

    private const int ACCESS_TOKEN_CACHE_TIME = 60;
    private const int CLIENT_TOKEN_CACHE_TIME = 45;

    private readonly HttpClient _httpClient;
    private PayPalFastlaneSettings _settings;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILogger _logger;
    private readonly ZENDATRALogger _zendatraLogger;

    // ISO 4217 zero-decimal currencies. PayPal requires "value" as an integer string for these
    // with no decimal point. Other currencies use 2 decimal places.
    private static readonly HashSet<string> ZERO_DECIMAL_CURRENCIES = new(StringComparer.OrdinalIgnoreCase)
    {
        "HUF", "JPY", "TWD", "KRW", "UGX"
    };

    #endregion

    #region Nested token models

    private class AccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }

    /// <summary>
    /// Cached access token entry - token plus its expiry timestamp.
    /// </summary>
    public class PayPalTokenCacheEntry
    {
        public string Token { get; set; }
        public long ExpiresAtUnixSeconds { get; set; }

        [JsonIgnore]
        public bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAtUnixSeconds;
    }

    #endregion

    #region PayPal API error models

    private class PayPalErrorDetail
    {
        [JsonProperty("issue")]
        public string Issue { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }

    private class PayPalError
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("details")]
        public List<PayPalErrorDetail> Details { get; set; }
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Update the settings this client uses.
    /// </summary>
    public void UseSettings(PayPalFastlaneSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Checks that the supplied PayPal order ID is non-empty and has a valid format.
    /// </summary>
    /// <param name="orderId">The PayPal order ID</param>
    /// <returns>True if the order ID is valid</returns>
    public static bool IsValidOrderId(string orderId)
    {
        return !string.IsNullOrEmpty(orderId) && Regex.IsMatch(orderId, "^[A-Za-z0-9-]+$");
    }

    /// <summary>
    /// Extracts a human-readable message from a PayPal API error response body.
    /// PayPal returns a structured JSON error with name/message/details - this surfaces the
    /// most specific message available (details first, then message).
    /// Falls back to the supplied raw message when the body is not parseable.
    /// </summary>
    private string ParsePayPalError(string rawBody, string fallback)
    {
        try
        {
            var error = JsonConvert.DeserializeObject<PayPalError>(rawBody);
            if (error?.Details is { Count: > 0 })
            {
                var detail = error.Details[0].Description;
                if (!string.IsNullOrEmpty(detail))
                    return detail;
            }
            if (!string.IsNullOrEmpty(error?.Message))
                return error.Message;
        }
        catch { }

        return fallback;
    }

    /// <summary>
    /// Logs an exception with method name
    /// </summary>
    /// <param name="methodName">The name of the method where the exception occurred</param>
    /// <param name="exception">The exception to log</param>
    private async Task LogExceptionAsync(string methodName, Exception exception)
    {
        try
        {
            if (_logger is not null)
            {
                await _logger.ErrorAsync($"{nameof(PayPalFastlaneApiClient)}: {methodName} - Error: {exception.Message}", exception);
            }
        }
        catch
        {
            // Silently ignore logging errors to prevent cascading failures
        }
    }

    /// <summary>
    /// Logs HTTP request and response details
    /// </summary>
    /// <param name="request">The HTTP request</param>
    /// <param name="response">The HTTP response</param>
    /// <param name="content">The response content</param>
    /// <param name="requestBody">The request body content</param>
    private async Task LogHttpRequestResponseAsync(HttpRequestMessage request, HttpResponseMessage response, string content, string requestBody = null)
    {
        if (!_settings.showDebugInfo || _zendatraLogger == null)
            return;

        try
        {
            var logMessage = new StringBuilder();
            logMessage.Append($"PayPal API: {request.Method} {request.RequestUri?.AbsolutePath}");
            
            if (request.Headers.TryGetValues("x-correlation-id", out var correlationValues))
                logMessage.Append($" | Correlation ID: {correlationValues.FirstOrDefault()}");
            
            if (!string.IsNullOrEmpty(requestBody))
                logMessage.Append($"{Environment.NewLine}Request: {requestBody}");
            
            logMessage.Append($"{Environment.NewLine}Response: {(int)response.StatusCode} {response.StatusCode}");
            
            if (response.Headers.TryGetValues("Paypal-Debug-Id", out var debugValues))
                logMessage.Append($" | Debug ID: {debugValues.FirstOrDefault()}");
            
            logMessage.Append($"{Environment.NewLine}Body: {FormatJsonContent(content)}");

            await _zendatraLogger.LogMessageAsync(logMessage.ToString());
        }
        catch
        {
            // Silently ignore logging errors to prevent cascading failures
        }
    }

    /// <summary>
    /// Formats JSON content for better readability
    /// </summary>
    /// <param name="jsonContent">The JSON content to format</param>
    /// <returns>The formatted JSON content</returns>
    private static string FormatJsonContent(string jsonContent)
    {
        if (string.IsNullOrWhiteSpace(jsonContent))
            return "No content";

        try
        {
            using var stringReader = new StringReader(jsonContent);
            using var jsonReader = new JsonTextReader(stringReader) 
            { 
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            
            var token = JToken.ReadFrom(jsonReader);
            return token.ToString(Formatting.Indented);
        }
        catch
        {
            return jsonContent;
        }
    }

    private string GetBaseUrl() => _settings.UseSandbox ? "https://api-m.sandbox.paypal.com" : "https://api-m.paypal.com";

    private string GetClientSecretHash()
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_settings.ClientSecret ?? string.Empty))).Substring(0, 8);
    }

    private CacheKey PrepareCacheKey(CacheKey cacheKey, int cacheTime, params object[] cacheKeyParameters)
    {
        var key = _staticCacheManager.PrepareKey(cacheKey, cacheKeyParameters);
        key.CacheTime = cacheTime;
        return key;
    }

    /// <summary>
    /// Gets an access token from PayPal.
    /// Access tokens are cached and re-acquired once expired.
    /// </summary>
    /// <returns>Access token.</returns>
    private async Task<string> GetAccessTokenAsync()
    {
        var cacheKey = PrepareCacheKey(
            ModelCacheEventConsumer.ACCESS_TOKEN_CacheKey,
            ACCESS_TOKEN_CACHE_TIME,
            _settings.ClientId,
            GetClientSecretHash(),
            _settings.UseSandbox);

        return await GetOrAcquireTokenAsync(cacheKey, AcquireAccessTokenAsync);
    }

    /// <summary>
    /// Cache-aware token resolution. Reads the cached <see cref="PayPalTokenCacheEntry"/>; if it is expired
    /// by our own clock, evicts it and acquires a fresh one. This avoids depending on the cache layer's TTL
    /// behaviour and makes the expiry guard explicit.
    /// </summary>
    private async Task<string> GetOrAcquireTokenAsync(CacheKey cacheKey, Func<Task<PayPalTokenCacheEntry>> acquire)
    {
        var cached = await _staticCacheManager.GetAsync(cacheKey, acquire);
        if (cached != null && cached.IsExpired)
        {
            await _staticCacheManager.RemoveAsync(cacheKey);
            cached = await _staticCacheManager.GetAsync(cacheKey, acquire);
        }
        return cached?.Token;
    }

    private async Task<PayPalTokenCacheEntry> AcquireAccessTokenAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(PayPalFastlaneDefaults.RequestTimeout));

        var basicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.ClientId}:{_settings.ClientSecret}"));
        var request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaseUrl()}/v1/oauth2/token");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicAuth);
        request.Content = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

        var response = await _httpClient.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync();
        var tokenResponse = JsonConvert.DeserializeObject<AccessTokenResponse>(content);

        if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
            throw new PayPalApiException("Access token response was empty", content);

        return new PayPalTokenCacheEntry
        {
            Token = tokenResponse.AccessToken,
            ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Max(60, tokenResponse.ExpiresIn - 60)
        };
    }

    /// <summary>
    /// Builds an HTTP request for the PayPal REST API carrying the bearer access token and
    /// a JSON Accept header, so each API method only has to set its own headers and body.
    /// </summary>
    /// <param name="method">HTTP method.</param>
    /// <param name="endpoint">Endpoint path, e.g. /v2/checkout/orders/{id}.</param>
    private async Task<HttpRequestMessage> CreateAuthorizedRequestAsync(HttpMethod method, string endpoint)
    {
        var accessToken = await GetAccessTokenAsync();

        return new HttpRequestMessage(method, $"{GetBaseUrl()}{endpoint}")
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", accessToken),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };
    }

    /// <summary>
    /// Creates a Fastlane order and returns ClientToken + OrderId
    /// </summary>
    /// <param name="orderRequest">The order request containing all order details</param>
    /// <returns>Fastlane order response with ClientToken</returns>
    public async Task<FastlaneOrderResponse> CreateOrderAsync(FastlaneOrderRequest orderRequest)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, "/v2/checkout/orders");
        request.Headers.Add("PayPal-Request-Id", Guid.NewGuid().ToString());
        request.Headers.TryAddWithoutValidation("PayPal-Client-Metadata-Id", "Fastlane_Nop");

        var json = JsonConvert.SerializeObject(orderRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Create order failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// Gets order details by order ID
    /// </summary>
    /// <param name="orderId">The PayPal order ID</param>
    /// <returns>Order details</returns>
    public async Task<FastlaneOrderResponse> GetOrderAsync(string orderId)
    {
        if (!IsValidOrderId(orderId))
            throw new PayPalApiException("Invalid order ID format", null);

        var request = await CreateAuthorizedRequestAsync(HttpMethod.Get, $"/v2/checkout/orders/{orderId}");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Get order failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// Captures a payment for the specified order
    /// </summary>
    /// <param name="orderId">The PayPal order ID</param>
    /// <returns>Capture response</returns>
    public async Task<FastlaneOrderResponse> CaptureOrderAsync(string orderId)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, $"/v2/checkout/orders/{orderId}/capture");
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Capture order failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// Authorizes a payment for the specified order without capturing
    /// </summary>
    /// <param name="orderId">The PayPal order ID</param>
    /// <returns>Authorization response</returns>
    public async Task<FastlaneOrderResponse> AuthorizeOrderAsync(string orderId)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, $"/v2/checkout/orders/{orderId}/authorize");
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Authorize order failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// Captures payment for an authorized payment
    /// </summary>
    /// <param name="authorizationId">The authorization ID</param>
    /// <param name="amount">Amount to capture (can be actual amount or zero)</param>
    /// <param name="currencyCode">Currency code for the amount</param>
    /// <returns>Captured payment response</returns>
    public async Task<FastlaneCaptureResponse> CaptureAuthorizationAsync(string authorizationId, decimal amount, string currencyCode)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, $"/v2/payments/authorizations/{authorizationId}/capture");
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");

        var body = new { amount = new { currency_code = currencyCode, value = FormatAmount(amount, currencyCode) } };
        var json = JsonConvert.SerializeObject(body);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content, json);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Capture authorization failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneCaptureResponse>(content);
    }

    /// <summary>
    /// Voids a payment authorization
    /// </summary>
    /// <param name="authorizationId">The authorization ID</param>
    /// <returns>Void operation response</returns>
    public async Task<FastlaneVoidResponse> VoidAuthorizationAsync(string authorizationId)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, $"/v2/payments/authorizations/{authorizationId}/void");
        request.Content = new StringContent(string.Empty, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Void authorization failed: {response.StatusCode}"), content);

        if (response.StatusCode == HttpStatusCode.NoContent || string.IsNullOrEmpty(content))
        {
            return new FastlaneVoidResponse
            {
                Id = authorizationId,
                Status = "VOIDED"
            };
        }

        return JsonConvert.DeserializeObject<FastlaneVoidResponse>(content);
    }

    /// <summary>
    /// Processes a refund for a captured payment. <paramref name="amount"/>=null refunds the whole captured amount;
    /// a non-null value refunds that amount. <paramref name="currencyCode"/> is required whenever amount is set.
    /// </summary>
    /// <param name="captureId">The capture ID to refund</param>
    /// <param name="amount">The amount to refund or null for full refund</param>
    /// <param name="currencyCode">Currency code for the refund amount</param>
    /// <returns>Refund response, or null when the API returned no body</returns>
    public async Task<FastlaneRefundResponse> RefundCaptureAsync(string captureId, decimal? amount, string currencyCode)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, $"/v2/payments/captures/{captureId}/refund");

        if (amount.HasValue)
        {
            var body = JsonConvert.SerializeObject(new
            {
                amount = new { currency_code = currencyCode, value = FormatAmount(amount.Value, currencyCode) }
            });
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        else
        {
            // An empty JSON body refunds the full captured amount.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        }

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        await LogHttpRequestResponseAsync(request, response, content, amount.HasValue
            ? "Amount: " + FormatAmount(amount.Value, currencyCode) + " " + currencyCode
            : "{}");

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Refund failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<FastlaneRefundResponse>(content);
    }

    /// <summary>
    /// Formats an amount for the PayPal API. Zero-decimal currencies must be sent as an
    /// integer string with no decimal point; all others use 2 decimal places. Used by capture and
    /// refund to satisfy PayPal's amount format requirements.
    /// </summary>
    public static string FormatAmount(decimal amount, string currencyCode)
    {
        var format = currencyCode != null && ZERO_DECIMAL_CURRENCIES.Contains(currencyCode)
            ? "F0"
            : "F2";
        return amount.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Verifies the inbound webhook event signature by calling PayPal /v1/notifications/verify-webhook-signature.
    /// Returns true only when PayPal confirms SUCCESS. Required for any webhook event that drives stock,
    /// payment status or other financial state - without it, an attacker can forge captures by POSTing JSON.
    /// </summary>
    /// <param name="headers">The incoming HTTP headers, used to read the PayPal-* signature fields.</param>
    /// <param name="webhookId">The webhook ID configured on the merchant's PayPal account (from settings).</param>
    /// <param name="rawBody">The webhook JSON body, exactly as PayPal sent it - must not have been re-serialised.</param>
    public async Task<bool> VerifyWebhookSignatureAsync(IHeaderDictionary headers, string webhookId, string rawBody)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, "/v1/notifications/verify-webhook-signature");

            var body = JsonConvert.SerializeObject(new
            {
                auth_algo = headers["PAYPAL-AUTH-ALGO"].ToString(),
                cert_url = headers["PAYPAL-CERT-URL"].ToString(),
                transmission_id = headers["PAYPAL-TRANSMISSION-ID"].ToString(),
                transmission_sig = headers["PAYPAL-TRANSMISSION-SIG"].ToString(),
                transmission_time = headers["PAYPAL-TRANSMISSION-TIME"].ToString(),
                webhook_id = webhookId,
                webhook_event = new JRaw(rawBody)
            });

            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return false;

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<VerifyWebhookSignatureResult>(content);

            return result?.VerificationStatus?.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (Exception ex)
        {
            await LogExceptionAsync(nameof(VerifyWebhookSignatureAsync), ex);
            return false;
        }
    }

    private class VerifyWebhookSignatureResult
    {
        [JsonProperty("verification_status")]
        public string VerificationStatus { get; set; }
    }

    /// <summary>
    /// Gets details of a specific webhook.
    /// </summary>
    /// <param name="webhookId">The webhook ID</param>
    /// <returns>Webhook details</returns>
    public async Task<WebhookResponse> GetWebhookAsync(string webhookId)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(HttpMethod.Get, $"/v1/notifications/webhooks/{webhookId}");
            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<WebhookResponse>(content);
        }
        catch (Exception ex)
        {
            await LogExceptionAsync(nameof(GetWebhookAsync), ex);
            return null;
        }
    }

    /// <summary>
    /// Creates a new webhook.
    /// </summary>
    /// <param name="webhookUrl">The webhook callback URL</param>
    /// <returns>Created webhook response</returns>
    public async Task<WebhookResponse> CreateWebhookAsync(string webhookUrl)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, "/v1/notifications/webhooks");

        var createWebhookRequest = new CreateWebhookRequest
        {
            Url = webhookUrl,
            EventTypes = new List<WebhookEventType>
            {
                new WebhookEventType
                {
                    Name = "CUSTOMER.MERCHANT-INTEGRATION.CAPABILITY-UPDATED"
                },
                new WebhookEventType { Name = "PAYMENT.CAPTURE.COMPLETED" },
                new WebhookEventType { Name = "PAYMENT.CAPTURE.PENDING" },
                new WebhookEventType { Name = "PAYMENT.CAPTURE.REFUNDED" },
                new WebhookEventType { Name = "PAYMENT.AUTHORIZATION.CREATED" },
                new WebhookEventType { Name = "PAYMENT.AUTHORIZATION.VOIDED" }
            }
        };

        var json = JsonConvert.SerializeObject(createWebhookRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw new PayPalApiException(ParsePayPalError(content, $"Webhook creation failed: {response.StatusCode}"), content);

        return JsonConvert.DeserializeObject<WebhookResponse>(content);
    }

    /// <summary>
    /// Deletes a webhook.
    /// </summary>
    /// <param name="webhookId">The webhook ID</param>
    /// <returns>True if deleted successfully</returns>
    public async Task<bool> DeleteWebhookAsync(string webhookId)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(HttpMethod.Delete, $"/v1/notifications/webhooks/{webhookId}");
            var response = await _httpClient.SendAsync(request);
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception ex)
        {
            await LogExceptionAsync(nameof(DeleteWebhookAsync), ex);
            return false;
        }
    }

    /// <summary>
    /// Generates a client token for Fastlane. The token is cached per merchant credentials,
    /// environment and domain.
    /// </summary>
    /// <returns>Client token for Fastlane</returns>
    public async Task<string> GenerateClientTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.Domain))
            throw new InvalidOperationException("Fastlane client tokens require a merchant domain. Add your store domain in Fastlane merchant configuration.");

        var cacheKey = PrepareCacheKey(
            ModelCacheEventConsumer.CLIENT_TOKEN_CacheKey,
            CLIENT_TOKEN_CACHE_TIME,
            _settings.ClientId,
            GetClientSecretHash(),
            _settings.UseSandbox,
            _settings.Domain);

        return await GetOrAcquireTokenAsync(cacheKey, AcquireClientTokenAsync);
    }

    /// <summary>
    /// Acquires a fresh client token from PayPal with the configured merchant domain.
    /// </summary>
    private async Task<PayPalTokenCacheEntry> AcquireClientTokenAsync()
    {
        try
        {
            var basicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.ClientId}:{_settings.ClientSecret}"));
            var request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaseUrl()}/v1/identity/generate-token");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicAuth);

            var formData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("response_type", "client_token"),
                new KeyValuePair<string, string>("intent", "sdk_init"),
                new KeyValuePair<string, string>("domains[]", _settings.Domain)
            };
            request.Content = new FormUrlEncodedContent(formData);

            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Fastlane token request:{Environment.NewLine}URI: {request.RequestUri}{Environment.NewLine}Domain: {_settings.Domain}");
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(PayPalFastlaneDefaults.RequestTimeout));

            var response = await _httpClient.SendAsync(request, cts.Token);
            var raw = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                if (_settings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync(
                        $"PayPal identity token response:{Environment.NewLine}HTTP {(int)response.StatusCode} {response.StatusCode}{Environment.NewLine}{raw}");
                }

                throw new PayPalApiException(ParsePayPalError(raw, $"Client token request failed: {response.StatusCode}"), raw);
            }

            var payload = JsonConvert.DeserializeObject<AccessTokenResponse>(raw);

            if (string.IsNullOrEmpty(payload?.AccessToken))
                throw new PayPalApiException("Client token response was empty", raw);

            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"PayPal identity token response:{Environment.NewLine}HTTP {(int)response.StatusCode} {response.StatusCode}{Environment.NewLine}ExpiresIn: {payload.ExpiresIn}s, TokenLength: {payload.AccessToken?.Length ?? 0}");
            }

            return new PayPalTokenCacheEntry
            {
                Token = payload.AccessToken,
                ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Max(60, payload.ExpiresIn - 300)
            };
        }
        catch (Exception ex)
        {
            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"PayPal identity token exception:{Environment.NewLine}{ex.GetType().Name}{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
            throw;
        }
    }

    #endregion
}
