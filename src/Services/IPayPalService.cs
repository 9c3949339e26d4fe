/*
 * Declares asynchronous payment operations: creating a Fastlane order from a payment request and
 * token, converting amounts into a currency, and adding processor response details to an order.
 */
using MelveVo.Plugin.Payments.PayPalFastlane.Models.Fastlane;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Services;

public interface IPayPalService
{
    Task<FastlaneOrderResponse> CreatePaymentAsync(ProcessPaymentRequest processPaymentRequest, string paymentToken);

    /// <summary>
    /// Returns the converted amount alongside the currency it is expressed in, given the
    /// multi-currency flag and the customer currency code.
    /// </summary>
    Task<(decimal amount, Currency currency)> ConvertAmountAsync(decimal oldamount, bool supportMultiCurrency,
        string customerCurrencyCode);

    Task<(decimal amount, Currency currency)> ConvertOrderAmountAsync(decimal oldamount, bool supportMultiCurrency,
        Order order);

    Task<bool> AddPaymentDetailsToOrderAsync(Order order, ProcessorResponse processorResponse, string paypalOrderId);
}
