/*
 * A thin wrapper that passes cart total questions to nopCommerce's IOrderTotalCalculationService
 * and returns only the parts the widget uses. Nothing is cached, so each call recomputes through
 * the core service.
 */
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PayPalFastlane.Services;

/// <summary>
/// Order totals for the Fastlane widget, over nopCommerce's order total calculation
/// </summary>
public class OrderTotalCalculationPayPalService : IOrderTotalCalculationPayPalService
{
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;

    public OrderTotalCalculationPayPalService(IOrderTotalCalculationService orderTotalCalculationService)
    {
        _orderTotalCalculationService = orderTotalCalculationService;
    }

    public async Task<decimal> GetShoppingCartSubTotalDiscountAsync(IList<ShoppingCartItem> cart, bool includingTax)
    {
        // Picks the discount amount from the subtotal tuple; includingTax decides whether that
        // amount is taken with or without tax.
        return (await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, includingTax)).discountAmount;
    }

    /// <returns>The cart subtotal, and the order total (null while it cannot be computed yet)</returns>
    public async Task<(decimal shoppingCartTotal, decimal? discountAmount)> GetShoppingCartAllTotalsAsync(IList<ShoppingCartItem> shoppingCart)
    {
        // The subtotal is taken excluding tax (false) and before subtotal discounts. The order
        // total comes from a separate call and includes shipping, tax and discounts. nopCommerce
        // returns that total as null when it cannot price the cart yet, for example before
        // shipping is known. The first returned value is the subtotal and the second is this order
        // total.
        var (_, _, subTotalWithoutDiscount, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(shoppingCart, false);
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart);

        return (subTotalWithoutDiscount, orderTotal);
    }

    public async Task<(decimal shippingTotal, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate,
        IList<ShoppingCartItem> cart, bool applyToPickupInStore = false)
    {
        // Passes straight through, so shipping discounts and free-shipping rules are those of the
        // core service. applyToPickupInStore defaults to false, as the core call expects.
        return await _orderTotalCalculationService.AdjustShippingRateAsync(shippingRate, cart, applyToPickupInStore);
    }
}
