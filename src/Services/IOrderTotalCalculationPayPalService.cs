/*
 * Declares asynchronous calculations over a list of shopping cart items: the subtotal discount,
 * the cart total with an optional discount amount, and an adjusted shipping rate.
 */
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Services;

public interface IOrderTotalCalculationPayPalService
{
    Task<decimal> GetShoppingCartSubTotalDiscountAsync(IList<ShoppingCartItem> cart, bool includingTax);

    Task<(decimal shoppingCartTotal, decimal? discountAmount)> GetShoppingCartAllTotalsAsync(
        IList<ShoppingCartItem> shoppingCart);

    /// <summary>
    /// Returns the adjusted shipping total together with the discounts applied to it; the
    /// pickup-in-store flag is false when omitted.
    /// </summary>
    Task<(decimal shippingTotal, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate,
        IList<ShoppingCartItem> cart, bool applyToPickupInStore = false);
}
