// Part of the nopCommerce stand-in: in-memory carts, totals, tax, shipping, payments and order processing, working
// for real on NopData: subtotal = price x quantity; shipping = the selected option's rate; payment fee from the
// payment method; tax at TaxSettings.DefaultTaxRate; amounts in the primary store currency, rounded to 2 places.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;

namespace Nop.Services.Orders
{
    public class ShoppingCartService : IShoppingCartService
    {
        private readonly NopData _data;

        public ShoppingCartService(NopData data)
        {
            _data = data;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(_data.Where(_data.ShoppingCartItems, i => i.CustomerId == customer.Id
                && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)));

        /// <summary>
        /// Only unpublished products and a quantity above StockQuantity raise warnings in this
        /// stub; attributesXml, customerEnteredPrice, the rental dates and required products are
        /// ignored, while nopCommerce also checks those.
        /// </summary>
        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0)
        {
            var warnings = new List<string>();
            if (!product.Published)
                warnings.Add($"Product '{product.Name}' is not available");
            if (quantity > product.StockQuantity)
                warnings.Add($"Only {product.StockQuantity} of '{product.Name}' are in stock");

            return Task.FromResult<IList<string>>(warnings);
        }

        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var ids = shoppingCart.Select(i => i.ProductId).ToHashSet();
            return Task.FromResult(_data.Where(_data.Products, p => ids.Contains(p.Id) && p.IsShipEnabled).Any());
        }

        /// <summary>Adds a product to the customer's cart, or raises the quantity of the item already there</summary>
        public void AddToCart(Customer customer, Product product, int storeId, int quantity)
        {
            var item = _data.Where(_data.ShoppingCartItems, i => i.CustomerId == customer.Id && i.ProductId == product.Id && i.StoreId == storeId).FirstOrDefault();
            if (item != null)
                item.Quantity += quantity;
            else
                _data.Insert(_data.ShoppingCartItems, new ShoppingCartItem { CustomerId = customer.Id, ProductId = product.Id, StoreId = storeId, Quantity = quantity });
        }
    }

    public class GiftCardService : IGiftCardService
    {
        private readonly NopData _data;

        public GiftCardService(NopData data)
        {
            _data = data;
        }

        public Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => Task.FromResult(_data.GetById(_data.GiftCards, giftCardId));

        /// <summary>
        /// Returns the card's full Amount in this stub, so a used card looks unspent; nopCommerce
        /// subtracts the card's usage history and does not go below zero.
        /// </summary>
        public Task<decimal> GetGiftCardRemainingAmountAsync(GiftCard giftCard) => Task.FromResult(giftCard.Amount);
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService, Nop.Services.Tax.ITaxService
    {
        private readonly NopData _data;
        private readonly IServiceProvider _serviceProvider;

        public OrderTotalCalculationService(NopData data, IServiceProvider serviceProvider)
        {
            _data = data;
            _serviceProvider = serviceProvider;
        }

        private TaxSettings TaxSettings => _serviceProvider.GetRequiredService<TaxSettings>();

        private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        private decimal Tax(decimal amount) => Round(amount * TaxSettings.DefaultTaxRate / 100);

        private decimal SubTotal(IList<ShoppingCartItem> cart)
        {
            var products = _data.Where(_data.Products, p => cart.Any(i => i.ProductId == p.Id)).ToDictionary(p => p.Id);
            return Round(cart.Sum(i => products.TryGetValue(i.ProductId, out var p) ? p.Price * i.Quantity : 0));
        }

        private async Task<Customer> CustomerOf(IList<ShoppingCartItem> cart) =>
            cart.Count == 0 ? null : await _serviceProvider.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(cart[0].CustomerId);

        private async Task<decimal> PaymentFee(IList<ShoppingCartItem> cart)
        {
            var customer = await CustomerOf(cart);
            if (customer == null)
                return 0;

            var systemName = await _serviceProvider.GetRequiredService<IGenericAttributeService>()
                .GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);

            return string.IsNullOrEmpty(systemName)
                ? 0
                : await _serviceProvider.GetRequiredService<IPaymentService>().GetAdditionalHandlingFeeAsync(cart, systemName);
        }

        /// <summary>
        /// No discounts are applied, so subTotalWithoutDiscount equals subTotalWithDiscount, and
        /// every item is taxed at TaxSettings.DefaultTaxRate, unlike nopCommerce's per-product tax
        /// categories. Example: two items at 10.00 with a 20% rate give 20.00, or 24.00 with
        /// includingTax.
        /// </summary>
        public Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = SubTotal(cart);
            var tax = Tax(subTotal);
            if (includingTax)
                subTotal += tax;

            return Task.FromResult((0m, new List<Discount>(), subTotal, subTotal, new SortedDictionary<decimal, decimal> { [TaxSettings.DefaultTaxRate] = tax }));
        }

        /// <summary>The rate of the selected shipping option; null while none is selected for a cart that ships</summary>
        public async Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart)
        {
            if (!await _serviceProvider.GetRequiredService<IShoppingCartService>().ShoppingCartRequiresShippingAsync(cart))
                return 0;

            var option = await _serviceProvider.GetRequiredService<IGenericAttributeService>()
                .GetAttributeAsync<ShippingOption>(await CustomerOf(cart), NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);

            return option == null ? null : (await AdjustShippingRateAsync(option.Rate, cart)).shippingRate;
        }

        /// <summary>
        /// This stub only rounds the rate to 2 places and returns no discounts; nopCommerce also
        /// adds the cart's additional shipping charges and applies shipping discounts.
        /// </summary>
        public Task<(decimal shippingRate, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate, IList<ShoppingCartItem> cart, bool applyToPickupInStore = false) =>
            Task.FromResult((Round(shippingRate), new List<Discount>()));

        public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            var taxable = SubTotal(cart);
            if (TaxSettings.ShippingIsTaxable)
                taxable += await GetShoppingCartShippingTotalAsync(cart) ?? 0;
            if (usePaymentMethodAdditionalFee && TaxSettings.PaymentMethodAdditionalFeeIsTaxable)
                taxable += await PaymentFee(cart);

            var tax = Tax(taxable);
            return (tax, new SortedDictionary<decimal, decimal> { [TaxSettings.DefaultTaxRate] = tax });
        }

        /// <summary>
        /// useRewardPoints is ignored, and no discounts, gift cards or reward points are applied,
        /// unlike nopCommerce. Example: subtotal 20.00, shipping 5.00 and fee 1.00 at 20% with both
        /// taxable give taxable 26.00, tax 5.20 and total 31.20.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var shipping = await GetShoppingCartShippingTotalAsync(cart);
            decimal? total = null;
            if (shipping.HasValue)
            {
                var fee = usePaymentMethodAdditionalFee ? await PaymentFee(cart) : 0;
                total = Round(SubTotal(cart) + shipping.Value + fee + (await GetTaxTotalAsync(cart, usePaymentMethodAdditionalFee)).taxTotal);
            }

            return (total, 0, new List<Discount>(), new List<AppliedGiftCard>(), 0, 0);
        }

        /// <summary>A fixed fee, or a percentage of the cart subtotal</summary>
        public Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            Task.FromResult(Round(usePercentage ? SubTotal(cart) * fee / 100 : fee));

        /// <summary>
        /// Example: with 10.00 per 1 point, an amount of 25.00 gives Truncate(2.5) = 2 points.
        /// nopCommerce also returns 0 for a null or guest customer, and this stub never checks the
        /// customer.
        /// </summary>
        public Task<int> CalculateRewardPointsAsync(Customer customer, decimal amount)
        {
            var settings = _serviceProvider.GetRequiredService<RewardPointsSettings>();
            if (!settings.Enabled || settings.PointsForPurchases_Amount <= 0)
                return Task.FromResult(0);

            return Task.FromResult((int)Math.Truncate(amount / settings.PointsForPurchases_Amount) * settings.PointsForPurchases_Points);
        }

        private async Task<(decimal price, decimal taxRate)> WithTax(decimal price, bool taxable)
        {
            var rate = taxable ? TaxSettings.DefaultTaxRate : 0;
            var including = await _serviceProvider.GetRequiredService<IWorkContext>().GetTaxDisplayTypeAsync() == TaxDisplayType.IncludingTax;
            return (including ? price + Round(price * rate / 100) : price, rate);
        }

        public Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, Customer customer) =>
            WithTax(price, TaxSettings.ShippingIsTaxable);

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, Customer customer) =>
            WithTax(price, TaxSettings.PaymentMethodAdditionalFeeIsTaxable);
    }

    public class OrderService : IOrderService
    {
        private readonly NopData _data;

        public OrderService(NopData data)
        {
            _data = data;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_data.GetById(_data.Orders, orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) => Task.FromResult(_data.Where(_data.Orders, o => o.OrderGuid == orderGuid).FirstOrDefault());

        public Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber) =>
            Task.FromResult(_data.Where(_data.Orders, o => o.CustomOrderNumber == customOrderNumber).FirstOrDefault());

        public Task UpdateOrderAsync(Order order)
        {
            _data.Update(_data.Orders, order);
            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _data.Insert(_data.OrderNotes, orderNote);
            return Task.CompletedTask;
        }

        public IList<OrderNote> GetOrderNotes(Order order) => _data.Where(_data.OrderNotes, n => n.OrderId == order.Id);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly NopData _data;
        private readonly IServiceProvider _serviceProvider;
        private readonly IOrderService _orderService;
        private readonly IOrderTotalCalculationService _totals;
        private readonly IShoppingCartService _shoppingCartService;

        public OrderProcessingService(NopData data, IServiceProvider serviceProvider, IOrderService orderService,
            IOrderTotalCalculationService totals, IShoppingCartService shoppingCartService)
        {
            _data = data;
            _serviceProvider = serviceProvider;
            _orderService = orderService;
            _totals = totals;
            _shoppingCartService = shoppingCartService;
        }

        private PaymentService Payments => (PaymentService)_serviceProvider.GetRequiredService<IPaymentService>();

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// This stub saves no order items, adjusts no inventory and sends no notifications, unlike
        /// nopCommerce. The order keeps only the totals, the payment result, the custom values and
        /// the name of the selected shipping option.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = _data.GetById(_data.Customers, processPaymentRequest.CustomerId);
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            var paymentMethod = Payments.LoadActivePaymentMethod(processPaymentRequest.PaymentMethodSystemName);
            if (!cart.Any())
                result.Errors.Add("Your cart is empty");
            else if (paymentMethod == null)
                result.Errors.Add("Payment method is not active");
            if (!result.Success)
                return result;

            await _serviceProvider.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, processPaymentRequest.PaymentMethodSystemName, processPaymentRequest.StoreId);
            var (total, _, _, _, _, _) = await _totals.GetShoppingCartTotalAsync(cart);
            if (total == null)
            {
                result.Errors.Add("Shipping method is not selected");
                return result;
            }

            processPaymentRequest.OrderTotal = total.Value;
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!paymentResult.Success)
            {
                result.Errors.AddRange(paymentResult.Errors);
                return result;
            }

            var currency = await _serviceProvider.GetRequiredService<IWorkContext>().GetWorkingCurrencyAsync();
            var option = await _serviceProvider.GetRequiredService<IGenericAttributeService>()
                .GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, processPaymentRequest.StoreId);
            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = currency.Rate,
                OrderSubtotal = (await _totals.GetShoppingCartSubTotalAsync(cart, false)).subTotalWithoutDiscount,
                OrderShipping = await _totals.GetShoppingCartShippingTotalAsync(cart) ?? 0,
                PaymentMethodAdditionalFee = await Payments.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName),
                OrderTax = (await _totals.GetTaxTotalAsync(cart)).taxTotal,
                OrderTotal = total.Value,
                ShippingMethod = option?.Name,
                AuthorizationTransactionId = paymentResult.AuthorizationTransactionId,
                AuthorizationTransactionResult = paymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = paymentResult.CaptureTransactionId,
                CaptureTransactionResult = paymentResult.CaptureTransactionResult,
                CustomValuesXml = processPaymentRequest.CustomValues.SerializeToXml(),
                PaidDateUtc = paymentResult.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null
            };
            _data.Insert(_data.Orders, order);
            order.CustomOrderNumber = order.Id.ToString();
            _data.Locked(() => _data.ShoppingCartItems.RemoveAll(i => cart.Any(c => c.Id == i.Id)));
            await AddNoteAsync(order, "Order placed");
            await CheckOrderStatusAsync(order);

            result.PlacedOrder = order;
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            var session = _serviceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext?.Session;
            if (session == null)
                return;

            if (processPaymentRequest == null)
                session.Remove("OrderPaymentInfo");
            else
                await session.SetAsync("OrderPaymentInfo", processPaymentRequest);
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            var minimum = _serviceProvider.GetRequiredService<OrderSettings>().MinOrderSubtotalAmount;
            return (await _totals.GetShoppingCartSubTotalAsync(cart, false)).subTotalWithoutDiscount >= minimum;
        }

        /// <summary>
        /// Here only Pending with Paid moves to Processing; nopCommerce also moves an authorized
        /// Pending order to Processing and completes paid orders that are shipped or delivered.
        /// </summary>
        public Task CheckOrderStatusAsync(Order order)
        {
            if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus == PaymentStatus.Paid)
                order.OrderStatus = OrderStatus.Processing;

            return Task.CompletedTask;
        }

        public bool CanMarkOrderAsPaid(Order order) => order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        /// <summary>
        /// No CanMarkOrderAsPaid check is made, so any order can be set to Paid; nopCommerce throws
        /// when that check fails.
        /// </summary>
        public async Task MarkOrderAsPaidAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await AddNoteAsync(order, "Order has been marked as paid");
            await CheckOrderStatusAsync(order);
        }

        public bool CanMarkOrderAsAuthorized(Order order) => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            await AddNoteAsync(order, "Order has been marked as authorized");
        }

        public bool CanVoidOffline(Order order) => order.PaymentStatus == PaymentStatus.Authorized;

        public async Task VoidOfflineAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Voided;
            await AddNoteAsync(order, "Order has been marked as voided");
        }

        public bool CanRefundOffline(Order order) => order.PaymentStatus == PaymentStatus.Paid && order.OrderTotal > 0;

        public async Task RefundOfflineAsync(Order order)
        {
            order.RefundedAmount = order.OrderTotal;
            order.PaymentStatus = PaymentStatus.Refunded;
            await AddNoteAsync(order, $"Order has been marked as refunded. Amount = {order.OrderTotal}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) => amountToRefund > 0
            && amountToRefund <= order.OrderTotal - order.RefundedAmount
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await AddNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund}");
        }

        /// <summary>Captures the order's authorization through its payment method and applies the result</summary>
        public async Task<IList<string>> CaptureAsync(Order order)
        {
            var result = await Payments.LoadActivePaymentMethod(order.PaymentMethodSystemName).CaptureAsync(new CapturePaymentRequest { Order = order });
            if (result.Success)
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaymentStatus = result.NewPaymentStatus;
                if (order.PaymentStatus == PaymentStatus.Paid)
                    order.PaidDateUtc = DateTime.UtcNow;
                await AddNoteAsync(order, "Order has been captured");
                await CheckOrderStatusAsync(order);
            }

            return result.Errors;
        }

        /// <summary>Refunds what is left of the order, or the given part of it, through its payment method</summary>
        public async Task<IList<string>> RefundAsync(Order order, decimal? amountToRefund = null)
        {
            var amount = amountToRefund ?? order.OrderTotal - order.RefundedAmount;
            var result = await Payments.LoadActivePaymentMethod(order.PaymentMethodSystemName).RefundAsync(new RefundPaymentRequest
            {
                Order = order, AmountToRefund = amount, IsPartialRefund = amountToRefund.HasValue
            });
            if (result.Success)
            {
                order.RefundedAmount += amount;
                order.PaymentStatus = result.NewPaymentStatus;
                await AddNoteAsync(order, $"Order has been refunded. Amount = {amount}");
            }

            return result.Errors;
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            var result = await Payments.LoadActivePaymentMethod(order.PaymentMethodSystemName).VoidAsync(new VoidPaymentRequest { Order = order });
            if (result.Success)
            {
                order.PaymentStatus = result.NewPaymentStatus;
                await AddNoteAsync(order, "Order has been voided");
            }

            return result.Errors;
        }
    }
}

namespace Nop.Services.Payments
{
    /// <summary>Finds the active payment methods among the IPaymentMethod plug-ins the host registered</summary>
    public class PaymentService : IPaymentService
    {
        private readonly IServiceProvider _serviceProvider;

        public PaymentService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IPaymentMethod LoadActivePaymentMethod(string systemName)
        {
            var active = _serviceProvider.GetRequiredService<PaymentSettings>().ActivePaymentMethodSystemNames;
            return _serviceProvider.GetServices<IPaymentMethod>().FirstOrDefault(m =>
                m.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)
                && active.Contains(m.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// A negative fee becomes 0 and the fee is always rounded to 2 places, away from zero.
        /// nopCommerce rounds only when the shopping cart settings ask for rounding during
        /// calculation.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var paymentMethod = LoadActivePaymentMethod(paymentMethodSystemName);
            if (paymentMethod == null)
                return 0;

            var fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            return Math.Max(0, Math.Round(fee, 2, MidpointRounding.AwayFromZero));
        }
    }
}

namespace Nop.Services.Shipping
{
    /// <summary>Shipping options computed by the shipping methods of the host's data; pickup points from the data</summary>
    public class ShippingService : IShippingService, IShippingPluginManager, IPickupPluginManager
    {
        private readonly NopData _data;

        public ShippingService(NopData data)
        {
            _data = data;
        }

        private class Provider : BasePlugin, IShippingRateComputationMethod, IPickupPointProvider { }

        private static IEnumerable<Provider> Providers(IEnumerable<string> systemNames) =>
            systemNames.Distinct().Select(name => new Provider { PluginDescriptor = new PluginDescriptor { SystemName = name, Installed = true } });

        /// <summary>
        /// Rates come from the data's shipping methods instead of shipping plug-ins: Rate =
        /// BaseRate + RatePerItem × the quantity of ship-enabled items. Example: base 5.00 and 1.50
        /// per item for 3 items give 9.50.
        /// </summary>
        public Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress,
            Customer customer = null, string allowedShippingRateComputationMethodSystemName = "", int storeId = 0)
        {
            var response = new GetShippingOptionResponse();
            var shipped = _data.Where(_data.Products, p => p.IsShipEnabled).Select(p => p.Id).ToHashSet();
            var quantity = cart.Where(i => shipped.Contains(i.ProductId)).Sum(i => i.Quantity);
            if (quantity == 0)
                response.Errors.Add("Shipping is not required");
            else if (shippingAddress == null)
                response.Errors.Add("Shipping address is not set");
            else
                response.ShippingOptions.AddRange(_data.Where(_data.ShippingMethods, m => string.IsNullOrEmpty(allowedShippingRateComputationMethodSystemName)
                        || m.SystemName.Equals(allowedShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
                    .Select(m => new ShippingOption
                    {
                        Name = m.Name, Description = m.Description, Rate = m.BaseRate + m.RatePerItem * quantity,
                        ShippingRateComputationMethodSystemName = m.SystemName
                    }));

            if (response.Success && !response.ShippingOptions.Any())
                response.Errors.Add("No shipping options could be loaded");

            return Task.FromResult(response);
        }

        public Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address,
            Customer customer = null, string providerSystemName = null, int storeId = 0)
        {
            var response = new GetPickupPointsResponse();
            response.PickupPoints.AddRange(_data.Where(_data.PickupPoints, p => string.IsNullOrEmpty(providerSystemName)
                || p.ProviderSystemName.Equals(providerSystemName, StringComparison.InvariantCultureIgnoreCase)));
            if (!response.PickupPoints.Any())
                response.Errors.Add("No pickup points could be loaded");

            return Task.FromResult(response);
        }

        Task<IList<IShippingRateComputationMethod>> IShippingPluginManager.LoadActivePluginsAsync(Customer customer, int storeId) =>
            Task.FromResult<IList<IShippingRateComputationMethod>>(Providers(_data.Where(_data.ShippingMethods, _ => true).Select(m => m.SystemName)).ToList<IShippingRateComputationMethod>());

        Task<IList<IPickupPointProvider>> IPickupPluginManager.LoadActivePluginsAsync(Customer customer, int storeId) =>
            Task.FromResult<IList<IPickupPointProvider>>(Providers(_data.Where(_data.PickupPoints, _ => true).Select(p => p.ProviderSystemName)).ToList<IPickupPointProvider>());
    }
}
