/*
 * Typed JSON bodies for the PayPal REST calls and webhook events the plugin handles, mapped with
 * Newtonsoft.Json attributes onto PayPal's snake_case field names. The order types nest from
 * FastlaneOrderRequest down through purchase units, amounts and shipping. The order response
 * reuses PurchaseUnit, so authorizations and captures come back under purchase_units[].payments.
 * Authorizations, captures, voids, refunds and webhook resources all share PaymentResource and
 * differ only by type name. Webhook events are read either untyped, with the resource as a
 * JObject, or typed through WebhookEventV2. Any field PayPal omits reads as null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;

// PayPal REST API v1/v2 bodies that the plugin sends and reads.

#region Orders

public class FastlaneOrderRequest
{
    /// <summary>
    /// Sent as a raw string; PayPal's v2 orders take values such as CAPTURE or AUTHORIZE, and
    /// nothing here restricts it.
    /// </summary>
    [JsonProperty("intent")]
    public string Intent { get; set; }

    [JsonProperty("purchase_units")]
    public List<PurchaseUnit> PurchaseUnits { get; set; }

    [JsonProperty("payment_source")]
    public PaymentSource PaymentSource { get; set; }

    [JsonProperty("application_context")]
    public ApplicationContext ApplicationContext { get; set; }
}

/// <summary>
/// Serves both requests and order responses; Payments is filled only when reading a response. Null
/// members are written as JSON null unless the serializer settings in use ignore nulls, which is
/// not Newtonsoft's default.
/// </summary>
public class PurchaseUnit
{
    [JsonProperty("reference_id")]
    public string ReferenceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("amount")]
    public Amount Amount { get; set; }

    [JsonProperty("shipping")]
    public ShippingDetail Shipping { get; set; }

    [JsonProperty("payments")]
    public PurchaseUnitPayments Payments { get; set; }
}

public class PurchaseUnitPayments
{
    [JsonProperty("authorizations")]
    public List<AuthorizationDetail> Authorizations { get; set; }

    [JsonProperty("captures")]
    public List<CaptureDetail> Captures { get; set; }
}

public class Amount
{
    [JsonProperty("currency_code")]
    public string CurrencyCode { get; set; }

    /// <summary>
    /// A decimal carried as a string, as PayPal expects, e.g. "12.50"; formatting and the
    /// currency's number of decimals are left to the caller.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; }
}

public class PaymentSource
{
    [JsonProperty("card")]
    public CardPaymentSource Card { get; set; }
}

public class CardPaymentSource
{
    /// <summary>
    /// The card is sent only as a single-use token; the body has no field for card numbers.
    /// </summary>
    [JsonProperty("single_use_token")]
    public string SingleUseToken { get; set; }
}

public class ApplicationContext
{
    [JsonProperty("brand_name")]
    public string BrandName { get; set; }

    /// <summary>
    /// Plain text for PayPal's shipping preference values such as GET_FROM_FILE, NO_SHIPPING or
    /// SET_PROVIDED_ADDRESS; nothing here validates it.
    /// </summary>
    [JsonProperty("shipping_preference")]
    public string ShippingPreference { get; set; }
}

public class ShippingDetail
{
    [JsonProperty("name")]
    public ShippingName Name { get; set; }

    [JsonProperty("address")]
    public ShippingAddress Address { get; set; }
}

public class ShippingName
{
    [JsonProperty("full_name")]
    public string FullName { get; set; }
}

public class ShippingAddress
{
    [JsonProperty("address_line_1")]
    public string AddressLine1 { get; set; }

    [JsonProperty("address_line_2")]
    public string AddressLine2 { get; set; }

    /// <summary>
    /// In PayPal's address schema admin_area_2 is the city or town and admin_area_1 the state or
    /// province.
    /// </summary>
    [JsonProperty("admin_area_2")]
    public string AdminArea2 { get; set; }

    [JsonProperty("admin_area_1")]
    public string AdminArea1 { get; set; }

    [JsonProperty("postal_code")]
    public string PostalCode { get; set; }

    /// <summary>
    /// PayPal expects a two-letter ISO 3166-1 country code here.
    /// </summary>
    [JsonProperty("country_code")]
    public string CountryCode { get; set; }
}

/// <summary>
/// Read from order create or capture results. Status holds PayPal's order state as text, and
/// PaymentSource shows which source was used.
/// </summary>
public class FastlaneOrderResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("payment_source")]
    public PaymentSourceResponse PaymentSource { get; set; }

    [JsonProperty("purchase_units")]
    public List<PurchaseUnit> PurchaseUnits { get; set; }
}

#endregion

#region Payments

/// <summary>
/// An authorization, capture or refund object as PayPal returns it in responses and webhook events
/// </summary>
public class PaymentResource
{
    /// <summary>
    /// All payment objects share these fields, so REST and webhook handlers read status, amount,
    /// custom ID and invoice ID the same way; fields that a given object lacks stay null.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    /// <summary>
    /// PayPal fills status_details.reason when a payment is not in a final state, for example a
    /// pending capture; otherwise it is absent.
    /// </summary>
    [JsonProperty("status_details")]
    public StatusDetails StatusDetails { get; set; }

    [JsonProperty("amount")]
    public Amount Amount { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("processor_response")]
    public ProcessorResponse ProcessorResponse { get; set; }

    /// <summary>
    /// related_ids.order_id links a capture or authorization back to its PayPal order, which the
    /// resource does not otherwise name.
    /// </summary>
    [JsonProperty("supplementary_data")]
    public SupplementaryData SupplementaryData { get; set; }
}

public class StatusDetails
{
    [JsonProperty("reason")]
    public string Reason { get; set; }
}

public class SupplementaryData
{
    [JsonProperty("related_ids")]
    public RelatedIds RelatedIds { get; set; }
}

public class RelatedIds
{
    [JsonProperty("order_id")]
    public string OrderId { get; set; }
}

public class ProcessorResponse
{
    [JsonProperty("avs_code")]
    public string AvsCode { get; set; }

    [JsonProperty("cvv_code")]
    public string CvvCode { get; set; }

    [JsonProperty("response_code")]
    public string ResponseCode { get; set; }
}

/// <summary>
/// These empty subclasses only give each use its own type name; the JSON shape is that of
/// PaymentResource.
/// </summary>
public class AuthorizationDetail : PaymentResource { }

public class CaptureDetail : PaymentResource { }

public class FastlaneCaptureResponse : PaymentResource { }

public class FastlaneVoidResponse : PaymentResource { }

public class FastlaneRefundResponse : PaymentResource { }

/// <summary>
/// Only the member for the source actually used is set, so callers find the source by checking
/// which member is not null.
/// </summary>
public class PaymentSourceResponse
{
    [JsonProperty("card")]
    public CardResponse Card { get; set; }

    [JsonProperty("apple_pay")]
    public WalletResponse ApplePay { get; set; }

    [JsonProperty("google_pay")]
    public WalletResponse GooglePay { get; set; }

    [JsonProperty("venmo")]
    public WalletResponse Venmo { get; set; }

    [JsonProperty("paypal")]
    public WalletResponse PayPal { get; set; }
}

public class CardResponse
{
    [JsonProperty("brand")]
    public string Brand { get; set; }

    /// <summary>
    /// Only the brand, the last digits and the type are mapped; the body holds no full card number.
    /// </summary>
    [JsonProperty("last_digits")]
    public string LastDigits { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}

public class WalletResponse
{
    [JsonProperty("card")]
    public CardResponse Card { get; set; }

    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("account_id")]
    public string AccountId { get; set; }

    [JsonProperty("account_status")]
    public string AccountStatus { get; set; }

    [JsonProperty("user_name")]
    public string UserName { get; set; }
}

#endregion

#region Webhooks

public class WebhookResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }
}

public class CreateWebhookRequest
{
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("event_types")]
    public List<WebhookEventType> EventTypes { get; set; }
}

public class WebhookEventType
{
    [JsonProperty("name")]
    public string Name { get; set; }
}

/// <summary>
/// Keeps the resource as a JObject, so any event can be read first and its resource converted
/// afterwards (for example with ToObject) into the typed class that suits EventType.
/// </summary>
public class WebhookEvent : WebhookEventV2<JObject> { }

/// <summary>
/// Generic over the resource, so a typed event deserializes its resource straight into the matching
/// class.
/// </summary>
public class WebhookEventV2<TResource>
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("event_type")]
    public string EventType { get; set; }

    [JsonProperty("resource_type")]
    public string ResourceType { get; set; }

    [JsonProperty("resource")]
    public TResource Resource { get; set; }
}

public class CaptureWebhookResource : PaymentResource { }

public class AuthorizationWebhookResource : PaymentResource { }

public class RefundWebhookResource : PaymentResource { }

public class CaptureReponse : WebhookEventV2<CaptureWebhookResource> { }

public class AuthorizationResponse : WebhookEventV2<AuthorizationWebhookResource> { }

public class RefundResponse : WebhookEventV2<RefundWebhookResource> { }

/// <summary>
/// A v1 sale resource
/// </summary>
public class Sale
{
    /// <summary>
    /// A v1 sale uses different names from v2 captures (state instead of status, and
    /// amount.total/currency instead of value/currency_code), so it has its own classes.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("amount")]
    public SaleAmount Amount { get; set; }

    [JsonProperty("invoice_number")]
    public string InvoiceNumber { get; set; }

    [JsonProperty("billing_agreement_id")]
    public string BillingAgreementId { get; set; }

    [JsonProperty("fmf_details")]
    public FmfDetails FmfDetails { get; set; }
}

public class SaleAmount
{
    [JsonProperty("total")]
    public string Total { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }
}

public class FmfDetails
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}

#endregion
