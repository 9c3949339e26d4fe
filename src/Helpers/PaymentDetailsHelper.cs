/*
 * Turns PayPal Fastlane confirm-response data into short, readable strings for nopCommerce order
 * notes. AVS and CVV codes are trimmed, looked up in case-insensitive tables and written as "code
 * = label", or as the bare code when no label exists. The payment-source methods check Card, Apple
 * Pay, Google Pay, Venmo and then PayPal in that order, so when several are set the first one
 * decides the result. Card lines are built from the brand, last digits and card type, and wallet
 * account lines from the email, user name or account ID.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Helpers;

/// <summary>Formats Fastlane processor and wallet data for nopCommerce order notes.</summary>
public static class PaymentDetailsHelper
{
    /// <summary>
    /// Compared case-insensitively with the funding source chosen in Fastlane, so "PAYLATER" also
    /// selects the Pay Later wording.
    /// </summary>
    private const string PayLaterFundingSource = "paylater";

    /// <summary>
    /// Short AVS labels.
    /// </summary>
    private static readonly Dictionary<string, string> AvsLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = "Not checked",
        ["A"] = "Address only matches",
        ["B"] = "Street matches; international zip",
        ["C"] = "Street & ZIP not verified",
        ["D"] = "Street & ZIP match (international)",
        ["E"] = "AVS data invalid / not allowed",
        ["F"] = "Street & ZIP match (UK)",
        ["G"] = "Global issuer exempt",
        ["I"] = "Address not verified (international)",
        ["M"] = "Street & ZIP match",
        ["N"] = "No match",
        ["P"] = "Postal code matches only",
        ["R"] = "Retry; issuer unavailable",
        ["S"] = "Service not supported",
        ["U"] = "Address info unavailable",
        ["W"] = "Nine-digit ZIP matches, address no match",
        ["X"] = "Street & ZIP match (exact, 9-digit)",
        ["Y"] = "Street & zip code matches",
        ["Z"] = "ZIP matches; address no",
        ["Null"] = "No AVS response",
        ["1"] = "No address info matched",
        ["2"] = "Part of the address info matched",
        ["3"] = "Merchant did not provide AVS info",
        ["4"] = "Address not checked; no response",
    };

    /// <summary>
    /// AVS labels used instead of the short labels above for American Express.
    /// </summary>
    private static readonly Dictionary<string, string> AvsCardNetworkOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Cardholder address only correct",
        ["E"] = "Name, address & ZIP match",
        ["F"] = "Name & ZIP match",
        ["M"] = "Name, street & ZIP match",
        ["N"] = "Address & ZIP do not match",
        ["R"] = "Retry; system unavailable",
        ["U"] = "Information unavailable",
        ["W"] = "Name, address & ZIP do not match",
        ["X"] = "Name, address & ZIP do not match",
        ["Y"] = "Address & ZIP match",
        ["Z"] = "ZIP matches only",
    };

    /// <summary>
    /// Short CVV labels.
    /// </summary>
    private static readonly Dictionary<string, string> CvvLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["E"] = "Error; unrecognized response",
        ["I"] = "Invalid or missing",
        ["M"] = "Matched",
        ["N"] = "No match",
        ["P"] = "Not processed (e.g. retry needed)",
        ["S"] = "Service not supported",
        ["U"] = "Issuer not certified",
        ["X"] = "Service provider cannot process",
        ["ALL_OTHERS"] = "Error",
        ["0"] = "Matched (Maestro)",
        ["1"] = "No match (Maestro)",
        ["2"] = "CVV handling not implemented",
        ["3"] = "CVV not present on card",
        ["4"] = "Service not available",
    };

    /// <summary>
    /// Shared by the AVS and CVV formatters so that an unknown code still shows as the bare code
    /// rather than disappearing.
    /// </summary>
    private static string AppendLabel(string code, string? label)
    {
        if (!string.IsNullOrEmpty(label))
            return $"{code} = {label}";

        return code;
    }

    /// <summary>
    /// AVS line for order notes: American Express uses <see cref="AvsCardNetworkOverrides"/> first; all codes fall back to <see cref="AvsLabels"/>.
    /// </summary>
    public static string? FormatAvs(string? code, string? cardBrand)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // Trimming before lookup lets a padded code such as " Y " match its table key.
        code = code.Trim();
        string? label = null;
        // Only the exact brand text "AMEX", in any case, turns on the override table; any other
        // brand string, or null, goes straight to the general table.
        if (string.Equals(cardBrand, "AMEX", StringComparison.OrdinalIgnoreCase))
            AvsCardNetworkOverrides.TryGetValue(code, out label);

        // TryGetValue leaves label null on a miss, so Amex codes without an override still fall
        // back here. Example: "Y" with brand "amex" gives "Y = Address & ZIP match", while with
        // brand "VISA" it gives "Y = Street & zip code matches".
        label ??= AvsLabels.TryGetValue(code, out var l) ? l : null;
        // A code found in neither table, such as "Q", is returned as just "Q".
        return AppendLabel(code, label);
    }

    /// <summary>
    /// Formats a CVV result as "code = label" from the CVV table. It returns null for a null or
    /// blank code, and returns the trimmed bare code when the table has no entry.
    /// </summary>
    public static string? FormatCvv(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();
        // The result of TryGetValue is ignored because a miss leaves label null, and AppendLabel
        // then returns the bare code.
        CvvLabels.TryGetValue(code, out var label);
        return AppendLabel(code, label);
    }

    /// <summary>
    /// Maps Fastlane payment source JSON to a human-readable kind.
    /// </summary>
    public static string? GetSourceName(PaymentSourceResponse? paymentSource)
    {
        if (paymentSource == null)
            return null;

        // The checks run in the same order as in FormatPaidWith, so the logged source kind matches
        // the "Paid with" wording.
        if (paymentSource.Card != null)
            return "Card";

        if (paymentSource.ApplePay != null)
            return "Apple Pay";

        if (paymentSource.GooglePay != null)
            return "Google Pay";

        if (paymentSource.Venmo != null)
            return "Venmo";

        if (paymentSource.PayPal != null)
            return "PayPal";

        // Reached when no known wallet member is set; the log line then shows an empty source.
        return null;
    }

    /// <summary>Scheme or network name only, e.g. Visa, MasterCard (not PayPal).</summary>
    public static string? GetCardBrand(PaymentSourceResponse? paymentSource)
        => paymentSource?.Card?.Brand
           ?? paymentSource?.ApplePay?.Card?.Brand
           ?? paymentSource?.GooglePay?.Card?.Brand;

    /// <summary>
    /// Replaces underscores with spaces and title-cases the lowercased value.
    /// </summary>
    private static string? TitleCasePhrase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Lowercasing first is needed because ToTitleCase leaves words that are all upper case
        // unchanged. Example: "AMERICAN_EXPRESS" becomes "American Express".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Trim().Replace('_', ' ').ToLowerInvariant());
    }

    private static string? FormatBrand(string? brand)
    {
        // A blank brand trims to "" and maps to null. A null brand misses every named case and
        // reaches TitleCasePhrase, which also returns null.
        var b = brand?.Trim().ToUpperInvariant();
        return b switch
        {
            "" => null,
            "VISA" => "Visa",
            "VENMO" => "Venmo",
            "JCB" => "JCB",
            "AMERICANEXPRESS" => "American Express",
            _ => TitleCasePhrase(brand),
        };
    }

    private static string? FormatCardLine(CardResponse? card)
    {
        if (card == null)
            return null;

        var parts = new List<string>();
        var brandFriendly = FormatBrand(card.Brand);
        if (!string.IsNullOrEmpty(brandFriendly))
            parts.Add(brandFriendly);

        if (!string.IsNullOrWhiteSpace(card.LastDigits))
            parts.Add("ending in " + card.LastDigits.Trim());

        // A card with neither a brand nor last digits gives no line, even when its type is known.
        if (!parts.Any())
            return null;

        var line = string.Join(" ", parts);
        // The type is appended only for non-credit cards. Example: brand "VISA", digits "1234" and
        // type "DEBIT" give "Visa ending in 1234 (Debit)".
        if (!string.IsNullOrWhiteSpace(card.Type) && !card.Type.Equals("CREDIT", StringComparison.OrdinalIgnoreCase))
            line += $" ({TitleCasePhrase(card.Type)})";

        return line;
    }

    private static string AppendCardLine(string prefix, CardResponse? card)
    {
        var cardLine = FormatCardLine(card);
        // With no usable card details only the prefix is returned, for example "Apple Pay",
        // instead of "Apple Pay: ".
        return string.IsNullOrEmpty(cardLine) ? prefix : $"{prefix}: {cardLine}";
    }

    /// <summary>
    /// "Paid with:" — card/Apple Pay/Google Pay use wallet plus last-4 line; PayPal distinguishes Pay Later by Fastlane <c>selectedFundingSource</c>.
    /// </summary>
    /// <param name="paymentSource">Processor wallet object from confirm response.</param>
    /// <param name="selectedFundingSource">From <c>rememberedCard.selectedFundingSource</c> when the payer used a PayPal wallet.</param>
    public static string? FormatPaidWith(PaymentSourceResponse? paymentSource, string? selectedFundingSource)
    {
        if (paymentSource == null)
            return null;

        // A card source is matched before any wallet, so a card takes precedence if wallet data is
        // also present.
        if (paymentSource.Card != null)
            return AppendCardLine("Card", paymentSource.Card);

        if (paymentSource.ApplePay != null)
            return AppendCardLine("Apple Pay", paymentSource.ApplePay.Card);

        if (paymentSource.GooglePay != null)
            return AppendCardLine("Google Pay", paymentSource.GooglePay.Card);

        if (paymentSource.Venmo != null)
            return "Venmo";

        if (paymentSource.PayPal != null)
        {
            // The funding source only matters for PayPal and has no effect on the other source
            // kinds.
            return string.Equals(selectedFundingSource, PayLaterFundingSource, StringComparison.OrdinalIgnoreCase)
                ? "PayPal Pay Later"
                : "PayPal";
        }

        return null;
    }

    /// <summary>
    /// Payer marketplace details for the *below* row when the payment is not card-only (e.g. PayPal/Venmo wallets).
    /// Card-only flows return <c>null</c> (masked card on the funding row is enough).
    /// </summary>
    public static string? FormatPayerAccount(PaymentSourceResponse? paymentSource)
    {
        // Card payments get no payer row because the masked card already shows on the funding row.
        if (paymentSource == null || paymentSource.Card != null)
            return null;

        if (paymentSource.PayPal != null)
        {
            var walletPayPal = paymentSource.PayPal;
            // Account ID and status are joined to "PayPal" with " • ", for example "PayPal • ID: X
            // • VERIFIED".
            var accountBits = "PayPal";
            if (!string.IsNullOrWhiteSpace(walletPayPal.AccountId))
                accountBits += " • ID: " + walletPayPal.AccountId.Trim();

            if (!string.IsNullOrWhiteSpace(walletPayPal.AccountStatus))
                accountBits += " • " + walletPayPal.AccountStatus.Trim();

            // When an email exists, it comes first and the account bits follow in parentheses.
            if (!string.IsNullOrWhiteSpace(walletPayPal.EmailAddress))
                return $"{walletPayPal.EmailAddress.Trim()} ({accountBits})";

            if (!string.IsNullOrWhiteSpace(walletPayPal.AccountId))
                return accountBits;

            // A PayPal wallet with only a status, or with no details at all, gives no payer row.
            return null;
        }

        if (paymentSource.Venmo != null)
        {
            var walletVenmo = paymentSource.Venmo;
            var venmoParts = new List<string>();
            // An "@" is added only when the user name lacks one, so "user" and "@user" both show
            // as "@user".
            if (!string.IsNullOrWhiteSpace(walletVenmo.UserName))
                venmoParts.Add(walletVenmo.UserName.Trim().StartsWith('@') ? walletVenmo.UserName.Trim() : "@" + walletVenmo.UserName.Trim());

            if (!string.IsNullOrWhiteSpace(walletVenmo.EmailAddress))
                venmoParts.Add(walletVenmo.EmailAddress.Trim());

            if (!venmoParts.Any())
                return null;

            // Example: a user name and an email give "@user • email (Venmo)".
            return string.Join(" • ", venmoParts) + " (Venmo)";
        }

        string? walletEmail;
        string walletLabel;
        if (paymentSource.ApplePay != null)
        {
            walletEmail = paymentSource.ApplePay.EmailAddress;
            walletLabel = "Apple Pay";
        }
        else
        {
            // The null-conditional also covers a source that has none of the known wallets, so the
            // email is null and the method returns null.
            walletEmail = paymentSource.GooglePay?.EmailAddress;
            walletLabel = "Google Pay";
        }

        if (!string.IsNullOrWhiteSpace(walletEmail))
            return walletEmail.Trim() + $" ({walletLabel})";

        return null;
    }

    /// <summary>
    /// Raw AVS and CVV codes, gateway response code and the payment source kind.
    /// </summary>
    public static string FormatLogDetails(ProcessorResponse? processorResponse, PaymentSourceResponse? paymentSource)
        => $"AVS: {processorResponse?.AvsCode} • CVV: {processorResponse?.CvvCode} • Response code: {processorResponse?.ResponseCode} • Source: {GetSourceName(paymentSource)}";
}
