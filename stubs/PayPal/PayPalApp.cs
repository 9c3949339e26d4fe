// Stand-in of PayPal's REST API (v1/v2) for the PayPal Fastlane plug-in, on loopback, keeping its state in memory.
// It answers from what was sent and what it holds: OAuth and client tokens, card tokenization standing in for the
// Fastlane card field of the browser, orders, authorizations, captures, refunds, webhooks with signed deliveries
// and their verification. It also stands in for the plug-in maker's licence server, which refuses every request.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

public static class PayPalApp
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(PayPalApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.AddJsonFile("paypal.json", optional: false).AddCommandLine(args);
        configure?.Invoke(builder);
        builder.Services.AddSingleton<PayPalState>();
        builder.Services.AddHttpClient();
        builder.Services.AddCors();

        var app = builder.Build();
        app.UseCors(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
        var state = app.Services.GetRequiredService<PayPalState>();
        state.Configure(app.Configuration, app.Services.GetRequiredService<IHttpClientFactory>());

        app.MapPost("/v1/oauth2/token", (HttpRequest request) => state.IssueAccessToken(request));
        app.MapPost("/v1/identity/generate-token", (HttpRequest request) => state.IssueClientToken(request));
        app.MapGet("/stand-in/fastlane/card-tokens", () => Results.Content(CardFormPage, "text/html"));
        app.MapPost("/stand-in/fastlane/card-tokens", (HttpRequest request) => state.Guard(request, PayPalState.TokenKind.Client, state.TokenizeCard));
        app.MapPost("/v2/checkout/orders", (HttpRequest request) => state.Guard(request, state.CreateOrder));
        app.MapGet("/v2/checkout/orders/{id}", (HttpRequest request, string id) => state.Guard(request, _ => state.GetOrder(id)));
        app.MapPost("/v2/checkout/orders/{id}/{operation:regex(^(authorize|capture)$)}", (HttpRequest request, string id, string operation) =>
            state.Guard(request, _ => state.ProcessOrderAgain(id, operation)));
        app.MapPost("/v2/payments/authorizations/{id}/capture", (HttpRequest request, string id) => state.Guard(request, body => state.CaptureAuthorization(id, body)));
        app.MapPost("/v2/payments/authorizations/{id}/void", (HttpRequest request, string id) => state.Guard(request, _ => state.VoidAuthorization(id)));
        app.MapPost("/v2/payments/captures/{id}/refund", (HttpRequest request, string id) => state.Guard(request, body => state.RefundCapture(id, body)));
        app.MapPost("/v1/notifications/webhooks", (HttpRequest request) => state.Guard(request, state.CreateWebhook));
        app.MapGet("/v1/notifications/webhooks/{id}", (HttpRequest request, string id) => state.Guard(request, _ => state.GetWebhook(id)));
        app.MapDelete("/v1/notifications/webhooks/{id}", (HttpRequest request, string id) => state.Guard(request, _ => state.DeleteWebhook(id)));
        app.MapGet("/v1/notifications/webhooks-events", (HttpRequest request) => state.Guard(request, _ => state.ListEvents()));
        app.MapPost("/v1/notifications/webhooks-events/{id}/resend", (HttpRequest request, string id) => state.Guard(request, body => state.ResendEventAsync(id, body)));
        app.MapPost("/v1/notifications/verify-webhook-signature", (HttpRequest request) => state.Guard(request, state.VerifyWebhookSignature));

        // the licence server stand-in: every request is refused
        app.MapPost("/licence/refusals", (HttpRequest request) => state.Guard(request, PayPalState.TokenKind.None, state.SetLicenceRefusal));
        app.MapPost("/licence/{action}", (HttpRequest request, string action) => state.Guard(request, PayPalState.TokenKind.None, body => state.RefuseLicence(action, body)));
        return app;
    }

    /// <summary>Stands in for the Fastlane card field: a form that turns card details into a single-use token</summary>
    private const string CardFormPage = """
        <!DOCTYPE html>
        <html><head><title>Fastlane card field (stand-in)</title></head>
        <body>
        <h1>Fastlane card field (stand-in)</h1>
        <form id="card">
          <p><input name="client_token" placeholder="client token" size="60" /></p>
          <p><input name="number" placeholder="card number" value="4111111111111111" /> <input name="expiry" placeholder="YYYY-MM" value="2030-12" />
             <input name="security_code" placeholder="CVV" value="123" size="4" /> <input name="postal_code" placeholder="postal code" value="10001" size="8" /></p>
          <button type="submit">Get single-use token</button>
        </form>
        <pre id="result"></pre>
        <script>
        document.getElementById('card').addEventListener('submit', async e => {
          e.preventDefault();
          const f = Object.fromEntries(new FormData(e.target));
          const r = await fetch('/stand-in/fastlane/card-tokens', { method: 'POST', headers: { 'Content-Type': 'application/json', 'Authorization': 'Bearer ' + f.client_token }, body: JSON.stringify(f) });
          document.getElementById('result').textContent = await r.text();
        });
        </script>
        </body></html>
        """;
}

public class PayPalState
{
    public enum TokenKind { None, Access, Client }

    private static readonly string[] ZeroDecimalCurrencies = { "HUF", "JPY", "TWD" };
    private readonly object _sync = new();
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, DateTime> _accessTokens = new();
    private readonly Dictionary<string, DateTime> _clientTokens = new();
    private readonly Dictionary<string, JObject> _cards = new();
    private readonly Dictionary<string, JObject> _orders = new();
    private readonly Dictionary<string, JObject> _authorizations = new();
    private readonly Dictionary<string, JObject> _captures = new();
    private readonly Dictionary<string, JObject> _webhooks = new();
    private readonly List<JObject> _events = new();
    private readonly List<Delivery> _deliveries = new();
    private readonly Dictionary<string, string> _licenceRefusals = new();
    private string _clientId, _clientSecret;
    private int _webhookDelay;
    private decimal _reviewAboveAmount;
    private IHttpClientFactory _httpClientFactory;

    private record Delivery(string WebhookId, string EventId, string TransmissionId, string Time, string Signature);

    public void Configure(IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        _clientId = configuration["Merchant:ClientId"];
        _clientSecret = configuration["Merchant:ClientSecret"];
        _webhookDelay = int.TryParse(configuration["WebhookDelayMilliseconds"], out var delay) ? delay : 1000;
        _reviewAboveAmount = decimal.TryParse(configuration["ReviewAboveAmount"], System.Globalization.CultureInfo.InvariantCulture, out var review) ? review : decimal.MaxValue;
        _httpClientFactory = httpClientFactory;
    }

    #region Helpers

    private static string NewId(int length = 17) =>
        new(Enumerable.Range(0, length).Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static IResult Json(JToken body, int status = 200) =>
        Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    /// <summary>An error in PayPal's shape: name, message, details with issue and description</summary>
    public static IResult Error(int status, string name, string message, string issue = null, string description = null)
    {
        var body = new JObject { ["name"] = name, ["message"] = message, ["debug_id"] = NewId(13).ToLowerInvariant() };
        if (issue != null)
            body["details"] = new JArray(new JObject { ["issue"] = issue, ["description"] = description ?? message });
        return Json(body, status);
    }

    private static IResult Unprocessable(string issue, string description) =>
        Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", issue, description);

    private static IResult NotFound(string id) =>
        Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.", "INVALID_RESOURCE_ID", $"Specified resource ID {id} does not exist.");

    private static IResult InvalidRequest(string issue, string description) =>
        Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", issue, description);

    private bool BasicAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal))
            return false;

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == $"{_clientId}:{_clientSecret}";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Runs an API call for a valid bearer token of the given kind, with the JSON body (empty when none)</summary>
    public async Task<IResult> Guard(HttpRequest request, TokenKind kind, Func<JObject, Task<IResult>> handler)
    {
        if (kind != TokenKind.None)
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
            bool valid;
            lock (_sync)
                valid = token != null && (kind == TokenKind.Access ? _accessTokens : _clientTokens).TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
            if (!valid)
                return Json(new JObject { ["error"] = "invalid_token", ["error_description"] = "Token signature verification failed" }, 401);
        }

        var text = await new StreamReader(request.Body).ReadToEndAsync();
        JObject body;
        try
        {
            // dates and numbers stay as they were sent, so that a webhook event can be compared with the one sent
            body = string.IsNullOrWhiteSpace(text) ? new JObject()
                : JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal });
        }
        catch (JsonException)
        {
            return InvalidRequest("MALFORMED_REQUEST_JSON", "The request JSON is not well formed.");
        }

        return await handler(body);
    }

    public Task<IResult> Guard(HttpRequest request, TokenKind kind, Func<JObject, IResult> handler) => Guard(request, kind, body => Task.FromResult(handler(body)));

    public Task<IResult> Guard(HttpRequest request, Func<JObject, IResult> handler) => Guard(request, TokenKind.Access, handler);

    public Task<IResult> Guard(HttpRequest request, Func<JObject, Task<IResult>> handler) => Guard(request, TokenKind.Access, handler);

    /// <summary>Checks an amount object; PayPal takes no decimals for HUF, JPY and TWD and at most two for others</summary>
    private static IResult CheckAmount(JToken amount, out decimal value)
    {
        value = 0;
        var currency = amount?["currency_code"]?.ToString();
        var text = amount?["value"]?.ToString();
        if (string.IsNullOrEmpty(currency) || string.IsNullOrEmpty(text))
            return InvalidRequest("MISSING_REQUIRED_PARAMETER", "amount.currency_code and amount.value are required.");

        if (!Regex.IsMatch(text, @"^\d{1,10}(\.\d+)?$") || !decimal.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out value))
            return InvalidRequest("INVALID_PARAMETER_SYNTAX", "amount.value must be a decimal number.");

        var decimals = text.Contains('.') ? text.Length - text.IndexOf('.') - 1 : 0;
        if (decimals > (ZeroDecimalCurrencies.Contains(currency.ToUpperInvariant()) ? 0 : 2))
            return Unprocessable("DECIMAL_PRECISION", $"If the currency supports decimals, only two decimal place precision is supported; {currency} takes {(ZeroDecimalCurrencies.Contains(currency.ToUpperInvariant()) ? "none" : "two")}.");

        return value <= 0 ? Unprocessable("AMOUNT_NOT_POSITIVE", "The amount must be greater than zero.") : null;
    }

    private static JObject Amount(string currency, decimal value) => new()
    {
        ["currency_code"] = currency,
        ["value"] = value.ToString(ZeroDecimalCurrencies.Contains(currency) ? "F0" : "F2", System.Globalization.CultureInfo.InvariantCulture)
    };

    private static decimal ValueOf(JToken amount) => decimal.Parse(amount["value"].ToString(), System.Globalization.CultureInfo.InvariantCulture);

    private static string Brand(string number) => number switch
    {
        _ when number.StartsWith('4') => "VISA",
        _ when Regex.IsMatch(number, "^(5[1-5]|2(2[2-9]|[3-6]\\d|7[01]|720))") => "MASTERCARD",
        _ when Regex.IsMatch(number, "^3[47]") => "AMEX",
        _ when Regex.IsMatch(number, "^(6011|65)") => "DISCOVER",
        _ => "UNKNOWN"
    };

    public static bool Luhn(string number)
    {
        var sum = 0;
        for (var i = 0; i < number.Length; i++)
        {
            var digit = number[number.Length - 1 - i] - '0';
            if (i % 2 == 1 && (digit *= 2) > 9)
                digit -= 9;
            sum += digit;
        }

        return sum % 10 == 0;
    }

    #endregion

    #region Tokens

    public IResult IssueAccessToken(HttpRequest request)
    {
        if (!BasicAuthorized(request))
            return Json(new JObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" }, 401);

        var token = "A21AA" + NewId(40);
        lock (_sync)
            _accessTokens[token] = DateTime.UtcNow.AddSeconds(32400);
        return Json(new JObject { ["scope"] = "https://uri.paypal.com/services/payments/payment", ["access_token"] = token, ["token_type"] = "Bearer", ["app_id"] = "APP-" + NewId(12), ["expires_in"] = 32400, ["nonce"] = Now() + NewId(20) });
    }

    /// <summary>A client token for the Fastlane SDK; it needs the merchant's domains</summary>
    public async Task<IResult> IssueClientToken(HttpRequest request)
    {
        if (!BasicAuthorized(request))
            return Json(new JObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" }, 401);

        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        if (form == null || string.IsNullOrWhiteSpace(form["domains[]"]) || form["response_type"] != "client_token")
            return Json(new JObject { ["error"] = "invalid_request", ["error_description"] = "response_type=client_token and domains[] are required" }, 400);

        var token = "eyJ" + NewId(60);
        lock (_sync)
            _clientTokens[token] = DateTime.UtcNow.AddSeconds(3600);
        return Json(new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    /// <summary>Stands in for the Fastlane card field: card number (Luhn-checked), expiry, CVV, postal code -> single-use token</summary>
    public IResult TokenizeCard(JObject body)
    {
        var number = Regex.Replace(body["number"]?.ToString() ?? "", @"[\s-]", "");
        var expiry = body["expiry"]?.ToString() ?? "";
        var cvv = body["security_code"]?.ToString() ?? "";
        if (!Regex.IsMatch(number, @"^\d{12,19}$") || !Luhn(number))
            return Unprocessable("CARD_NUMBER_INVALID", "The card number is not valid.");

        var match = Regex.Match(expiry, @"^(\d{4})-(\d{2})$");
        if (!match.Success || !int.TryParse(match.Groups[2].Value, out var month) || month is < 1 or > 12
            || new DateTime(int.Parse(match.Groups[1].Value), month, 1).AddMonths(1) <= DateTime.UtcNow)
            return Unprocessable("CARD_EXPIRED", "The card expiry date is not valid or has passed.");

        var brand = Brand(number);
        if (!Regex.IsMatch(cvv, brand == "AMEX" ? @"^\d{4}$" : @"^\d{3}$"))
            return Unprocessable("INVALID_SECURITY_CODE_LENGTH", "The security code is not valid for the card.");

        var id = Guid.NewGuid().ToString();
        var card = new JObject
        {
            ["brand"] = brand, ["last_digits"] = number[^4..], ["expiry"] = expiry, ["type"] = "CREDIT",
            ["postal_code"] = body["postal_code"]?.ToString(), ["used"] = false
        };
        lock (_sync)
            _cards[id] = card;
        return Json(new JObject { ["id"] = id, ["card"] = new JObject { ["brand"] = brand, ["last_digits"] = number[^4..], ["expiry"] = expiry } }, 201);
    }

    #endregion

    #region Orders and payments

    /// <summary>A capture above the review amount is held for review, as PayPal may hold a payment</summary>
    private JObject NewCapture(JObject amount, JObject unit, string orderId, JObject processorResponse)
    {
        var review = ValueOf(amount) > _reviewAboveAmount;
        var capture = PaymentResource(review ? "PENDING" : "COMPLETED", amount, unit, orderId, processorResponse);
        if (review)
            capture["status_details"] = new JObject { ["reason"] = "PENDING_REVIEW" };
        // final_capture is always true, and CaptureAuthorization never reads a final_capture sent
        // in the request. So one capture, even of part of the amount, marks the authorization
        // CAPTURED and refuses any later capture. PayPal lets a merchant capture an authorization
        // in several parts by sending final_capture as false.
        capture["final_capture"] = true;
        return capture;
    }

    private void PublishCapture(JObject capture) =>
        Publish(capture["status"].ToString() == "PENDING" ? "PAYMENT.CAPTURE.PENDING" : "PAYMENT.CAPTURE.COMPLETED", "capture", capture);

    private static JObject PaymentResource(string status, JObject amount, JObject unit, string orderId, JObject processorResponse) => new()
    {
        ["id"] = NewId(),
        ["status"] = status,
        ["amount"] = amount,
        ["custom_id"] = unit["custom_id"],
        ["invoice_id"] = unit["invoice_id"],
        ["processor_response"] = processorResponse,
        ["supplementary_data"] = new JObject { ["related_ids"] = new JObject { ["order_id"] = orderId } },
        ["create_time"] = Now(),
        ["update_time"] = Now()
    };

    /// <summary>Creates an order and, as PayPal does for a Fastlane card token, processes it at once</summary>
    public IResult CreateOrder(JObject body)
    {
        var intent = body["intent"]?.ToString();
        if (intent is not ("AUTHORIZE" or "CAPTURE"))
            return InvalidRequest("INVALID_PARAMETER_VALUE", "intent must be AUTHORIZE or CAPTURE.");

        if (body["purchase_units"]?.FirstOrDefault() is not JObject unit)
            return InvalidRequest("MISSING_REQUIRED_PARAMETER", "purchase_units is required.");

        if (CheckAmount(unit["amount"], out _) is { } amountError)
            return amountError;

        // Creating an order here always needs a Fastlane single-use card token and processes the
        // payment at once. PayPal also accepts an order with no payment source, leaving it CREATED
        // so that it can be approved and then authorized or captured later.
        var token = body.SelectToken("payment_source.card.single_use_token")?.ToString();
        if (string.IsNullOrEmpty(token))
            return InvalidRequest("MISSING_REQUIRED_PARAMETER", "payment_source.card.single_use_token is required.");

        JObject card;
        lock (_sync)
        {
            if (!_cards.TryGetValue(token, out card) || card.Value<bool>("used"))
                return Unprocessable("PAYMENT_SOURCE_INFO_CANNOT_BE_VERIFIED", "The single-use token is unknown or has been used.");
            card["used"] = true;
        }

        // AVS compares the card's postal code with the shipping address sent; CVV was checked at tokenization
        var cardPostal = card["postal_code"]?.ToString();
        var shippingPostal = unit.SelectToken("shipping.address.postal_code")?.ToString();
        var avs = string.IsNullOrEmpty(cardPostal) || string.IsNullOrEmpty(shippingPostal) ? "U"
            : string.Equals(cardPostal.Replace(" ", ""), shippingPostal.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
        // The processor response is the same for every card: CVV always matches and the response
        // code always shows approval. Only the AVS code depends on what was sent. PayPal takes
        // these values from the card issuer's answer, so there they can vary and a payment can be
        // declined.
        var processorResponse = new JObject { ["avs_code"] = avs, ["cvv_code"] = "M", ["response_code"] = "0000" };

        var orderId = NewId();
        var amount = (JObject)unit["amount"];
        var payment = intent == "AUTHORIZE"
            ? PaymentResource("CREATED", amount, unit, orderId, processorResponse)
            : NewCapture(amount, unit, orderId, processorResponse);
        unit["payments"] = new JObject { [intent == "AUTHORIZE" ? "authorizations" : "captures"] = new JArray(payment) };
        if (intent == "AUTHORIZE")
            payment["expiration_time"] = DateTime.UtcNow.AddDays(29).ToString("yyyy-MM-ddTHH:mm:ssZ");

        var order = new JObject
        {
            ["id"] = orderId,
            ["intent"] = intent,
            ["status"] = "COMPLETED",
            ["payment_source"] = new JObject { ["card"] = new JObject { ["brand"] = card["brand"], ["last_digits"] = card["last_digits"], ["type"] = card["type"], ["expiry"] = card["expiry"] } },
            ["purchase_units"] = new JArray(unit),
            ["create_time"] = Now()
        };
        lock (_sync)
        {
            _orders[orderId] = order;
            (intent == "AUTHORIZE" ? _authorizations : _captures)[payment["id"].ToString()] = payment;
        }

        if (intent == "AUTHORIZE")
            Publish("PAYMENT.AUTHORIZATION.CREATED", "authorization", payment);
        else
            PublishCapture(payment);

        return Json(order, 201);
    }

    public IResult GetOrder(string id)
    {
        lock (_sync)
            return _orders.TryGetValue(id, out var order) ? Json(order) : NotFound(id);
    }

    /// <summary>Fastlane orders are processed when created, so a later authorize or capture is refused</summary>
    public IResult ProcessOrderAgain(string id, string operation)
    {
        lock (_sync)
        {
            if (!_orders.TryGetValue(id, out var order))
                return NotFound(id);

            return order["intent"].ToString() == "AUTHORIZE"
                ? Unprocessable("ORDER_ALREADY_AUTHORIZED", "The order has already been authorized.")
                : Unprocessable("ORDER_ALREADY_CAPTURED", "The order has already been captured.");
        }
    }

    private JObject UnitOf(JObject payment) =>
        (JObject)_orders[payment.SelectToken("supplementary_data.related_ids.order_id").ToString()]["purchase_units"][0];

    public IResult CaptureAuthorization(string id, JObject body)
    {
        JObject capture;
        lock (_sync)
        {
            if (!_authorizations.TryGetValue(id, out var authorization))
                return NotFound(id);

            var status = authorization["status"].ToString();
            if (status != "CREATED")
                return Unprocessable(status == "VOIDED" ? "AUTHORIZATION_VOIDED" : "AUTHORIZATION_ALREADY_CAPTURED", $"The authorization is {status}.");

            var authorized = (JObject)authorization["amount"];
            var amount = authorized;
            if (body["amount"] != null)
            {
                if (CheckAmount(body["amount"], out var value) is { } amountError)
                    return amountError;
                if (body["amount"]["currency_code"].ToString() != authorized["currency_code"].ToString())
                    return Unprocessable("CURRENCY_MISMATCH", "The currency of the capture must be the currency of the authorization.");
                if (value > ValueOf(authorized))
                    return Unprocessable("MAX_CAPTURE_AMOUNT_EXCEEDED", "The capture amount exceeds the authorized amount.");
                amount = (JObject)body["amount"];
            }

            var unit = UnitOf(authorization);
            var orderId = authorization.SelectToken("supplementary_data.related_ids.order_id").ToString();
            capture = NewCapture(amount, unit, orderId, (JObject)authorization["processor_response"]);
            capture["supplementary_data"]["related_ids"]["authorization_id"] = id;
            authorization["status"] = "CAPTURED";
            authorization["update_time"] = Now();
            var payments = (JObject)unit["payments"];
            ((JArray)(payments["captures"] ??= new JArray())).Add(capture);
            ((JObject)payments["authorizations"].First(a => a["id"].ToString() == id))["status"] = "CAPTURED";
            _captures[capture["id"].ToString()] = capture;
        }

        PublishCapture(capture);
        return Json(capture, 201);
    }

    public IResult VoidAuthorization(string id)
    {
        JObject authorization;
        lock (_sync)
        {
            if (!_authorizations.TryGetValue(id, out authorization))
                return NotFound(id);

            var status = authorization["status"].ToString();
            if (status != "CREATED")
                return Unprocessable(status == "VOIDED" ? "AUTHORIZATION_VOIDED" : "AUTHORIZATION_ALREADY_CAPTURED", $"The authorization is {status}.");

            authorization["status"] = "VOIDED";
            authorization["update_time"] = Now();
            ((JObject)UnitOf(authorization)["payments"]["authorizations"].First(a => a["id"].ToString() == id))["status"] = "VOIDED";
        }

        Publish("PAYMENT.AUTHORIZATION.VOIDED", "authorization", authorization);
        return Results.NoContent();
    }

    /// <summary>Refunds the rest of a capture without an amount, or the amount given; never more than is left</summary>
    public IResult RefundCapture(string id, JObject body)
    {
        JObject refund;
        lock (_sync)
        {
            if (!_captures.TryGetValue(id, out var capture))
                return NotFound(id);

            if (capture["status"].ToString() == "PENDING")
                return Unprocessable("CAPTURE_STATUS_NOT_VALID", "A capture that is pending cannot be refunded.");

            var refunded = ((JArray)(capture["refunds"] ?? new JArray())).Sum(r => ValueOf(r["amount"]));
            var left = ValueOf(capture["amount"]) - refunded;
            if (left <= 0)
                return Unprocessable("CAPTURE_FULLY_REFUNDED", "The capture has already been fully refunded.");

            var currency = capture["amount"]["currency_code"].ToString();
            var value = left;
            if (body["amount"] != null)
            {
                if (CheckAmount(body["amount"], out value) is { } amountError)
                    return amountError;
                if (body["amount"]["currency_code"].ToString() != currency)
                    return Unprocessable("CURRENCY_MISMATCH", "The currency of the refund must be the currency of the capture.");
                if (value > left)
                    return Unprocessable("REFUND_AMOUNT_EXCEEDED", "The refund amount must be less than or equal to the capture amount that has not yet been refunded.");
            }

            var orderId = capture.SelectToken("supplementary_data.related_ids.order_id").ToString();
            refund = PaymentResource("COMPLETED", Amount(currency, value), UnitOf(capture), orderId, null);
            refund.Remove("processor_response");
            refund["supplementary_data"]["related_ids"]["capture_id"] = id;
            ((JArray)(capture["refunds"] ??= new JArray())).Add(new JObject { ["id"] = refund["id"], ["amount"] = refund["amount"] });
            capture["status"] = value == left ? "REFUNDED" : "PARTIALLY_REFUNDED";
            capture["update_time"] = Now();
        }

        Publish("PAYMENT.CAPTURE.REFUNDED", "refund", refund);
        return Json(refund, 201);
    }

    #endregion

    #region Webhooks

    public IResult CreateWebhook(JObject body)
    {
        var url = body["url"]?.ToString();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return InvalidRequest("INVALID_PARAMETER_SYNTAX", "url must be an absolute http or https URL.");
        if (body["event_types"] is not JArray { Count: > 0 } eventTypes)
            return InvalidRequest("MISSING_REQUIRED_PARAMETER", "event_types is required.");

        lock (_sync)
        {
            if (_webhooks.Values.Any(w => w["url"].ToString() == url))
                return Error(400, "WEBHOOK_URL_ALREADY_EXISTS", "Webhook URL already exists.");

            var webhook = new JObject { ["id"] = NewId(), ["url"] = url, ["event_types"] = eventTypes };
            _webhooks[webhook["id"].ToString()] = webhook;
            return Json(webhook, 201);
        }
    }

    public IResult GetWebhook(string id)
    {
        lock (_sync)
            return _webhooks.TryGetValue(id, out var webhook) ? Json(webhook) : NotFound(id);
    }

    public IResult DeleteWebhook(string id)
    {
        lock (_sync)
            return _webhooks.Remove(id) ? Results.NoContent() : NotFound(id);
    }

    public IResult ListEvents()
    {
        // All kept events come back in one list, newest first, with no paging or filtering, since
        // the handler reads no query parameters. PayPal's event list is paged and can be filtered
        // by time and event type.
        lock (_sync)
            return Json(new JObject { ["events"] = new JArray(_events.AsEnumerable().Reverse()) });
    }

    /// <summary>Keeps a v2 event for a payment change and sends it to each webhook subscribed to it after the configured delay</summary>
    private void Publish(string eventType, string resourceType, JObject resource)
    {
        var webhookEvent = new JObject
        {
            ["id"] = "WH-" + NewId(),
            ["event_version"] = "1.0",
            ["create_time"] = Now(),
            ["resource_type"] = resourceType,
            ["resource_version"] = "2.0",
            ["event_type"] = eventType,
            ["summary"] = $"{eventType} for {resource["id"]}",
            ["resource"] = resource.DeepClone()
        };
        List<string> webhookIds;
        lock (_sync)
        {
            _events.Add(webhookEvent);
            webhookIds = _webhooks.Keys.ToList();
        }

        // Each event is sent once, after the configured delay, and a failed or non-2xx delivery is
        // not tried again. PayPal retries failed webhook deliveries for days.
        _ = Task.Run(async () =>
        {
            await Task.Delay(_webhookDelay);
            await DeliverAsync(webhookEvent, webhookIds);
        });
    }

    private string Sign(string transmissionId, string time, string webhookId, string body) =>
        Convert.ToBase64String(HMACSHA256.HashData(_signingKey,
            Encoding.UTF8.GetBytes($"{transmissionId}|{time}|{webhookId}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))}")));

    private async Task<List<int>> DeliverAsync(JObject webhookEvent, IEnumerable<string> webhookIds)
    {
        var statuses = new List<int>();
        var body = webhookEvent.ToString(Formatting.None);
        foreach (var webhookId in webhookIds)
        {
            string url;
            lock (_sync)
                url = _webhooks.TryGetValue(webhookId, out var webhook)
                    && webhook["event_types"].Any(t => (string)t["name"] is "*" || (string)t["name"] == (string)webhookEvent["event_type"])
                    ? webhook["url"].ToString() : null;
            // PayPal sends a webhook only the event types it subscribed to
            if (url == null)
                continue;

            var delivery = new Delivery(webhookId, webhookEvent["id"].ToString(), Guid.NewGuid().ToString(), DateTime.UtcNow.ToString("O"), null);
            delivery = delivery with { Signature = Sign(delivery.TransmissionId, delivery.Time, webhookId, body) };
            lock (_sync)
                _deliveries.Add(delivery);

            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Add("PAYPAL-TRANSMISSION-ID", delivery.TransmissionId);
            request.Headers.Add("PAYPAL-TRANSMISSION-TIME", delivery.Time);
            request.Headers.Add("PAYPAL-TRANSMISSION-SIG", delivery.Signature);
            request.Headers.Add("PAYPAL-AUTH-ALGO", "HMACSHA256");
            request.Headers.Add("PAYPAL-CERT-URL", "stand-in");
            try
            {
                using var response = await _httpClientFactory.CreateClient().SendAsync(request);
                statuses.Add((int)response.StatusCode);
            }
            catch (HttpRequestException)
            {
                statuses.Add(0);
            }
        }

        return statuses;
    }

    /// <summary>Sends a kept event again, now, to the given webhooks (all when none are given) that are subscribed to it</summary>
    public async Task<IResult> ResendEventAsync(string id, JObject body)
    {
        JObject webhookEvent;
        List<string> webhookIds;
        lock (_sync)
        {
            webhookEvent = _events.FirstOrDefault(e => e["id"].ToString() == id);
            webhookIds = body["webhook_ids"]?.Select(w => w.ToString()).ToList() ?? _webhooks.Keys.ToList();
        }

        if (webhookEvent == null)
            return NotFound(id);

        var statuses = await DeliverAsync(webhookEvent, webhookIds);
        return Json(new JObject { ["id"] = id, ["delivery_statuses"] = new JArray(statuses) }, 202);
    }

    /// <summary>SUCCESS only for an event that this stand-in sent, unchanged, to that webhook with those headers</summary>
    public IResult VerifyWebhookSignature(JObject body)
    {
        // auth_algo and cert_url in the request are not read. Verification only looks the
        // transmission id up in this process's own delivery log and compares the stored headers
        // and event, so headers computed elsewhere never pass. PayPal checks the signature against
        // the certificate named by cert_url.
        var webhookEvent = body["webhook_event"] as JObject;
        var webhookId = body["webhook_id"]?.ToString();
        bool verified;
        lock (_sync)
        {
            var delivery = _deliveries.FirstOrDefault(d => d.TransmissionId == body["transmission_id"]?.ToString());
            var sent = _events.FirstOrDefault(e => e["id"].ToString() == delivery?.EventId);
            verified = delivery != null && sent != null && webhookEvent != null
                && delivery.WebhookId == webhookId
                && delivery.Time == body["transmission_time"]?.ToString()
                && delivery.Signature == body["transmission_sig"]?.ToString()
                && JToken.DeepEquals(sent, webhookEvent);
        }

        return Json(new JObject { ["verification_status"] = verified ? "SUCCESS" : "FAILURE" });
    }

    #endregion

    #region Licence server

    /// <summary>Sets which refusal the licence server gives for a serial number; it never grants a licence</summary>
    public IResult SetLicenceRefusal(JObject body)
    {
        var status = body["status"]?.ToString();
        if (status is null or "Registered" or "Development")
            return Error(400, "INVALID_REQUEST", "The licence server stand-in only refuses.");

        lock (_sync)
            _licenceRefusals[body["serial_number"]?.ToString() ?? ""] = status;
        return Results.NoContent();
    }

    public IResult RefuseLicence(string action, JObject body)
    {
        string status;
        lock (_sync)
            status = action == "renew-trial" ? "TrialExpired"
                : _licenceRefusals.GetValueOrDefault(body["serial_number"]?.ToString() ?? "", "BadSerialNumber");

        var message = action == "renew-trial"
            ? "The trial period cannot be extended."
            : $"The licence server refused serial number '{body["serial_number"]}' for {body["store_url"]}.";
        return Json(new JObject { ["status"] = status, ["message"] = message }, 403);
    }

    #endregion
}
