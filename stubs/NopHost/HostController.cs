// Stand-in host pages: the catalogue and cart, the checkout page that renders the active payment method's public
// view component, the completed page, the admin order page (capture, refund, partial refund, void) and plug-in
// install/uninstall. Sign-in is not rebuilt: /Host/SignIn takes a customer of the host's data by e-mail.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace NopHost;

public class HostController : Controller
{
    private readonly NopData _data;
    private readonly IWorkContext _workContext;
    private readonly IServiceProvider _services;

    public HostController(NopData data, IWorkContext workContext, IServiceProvider services)
    {
        _data = data;
        _workContext = workContext;
        _services = services;
    }

    private PaymentService Payments => (PaymentService)_services.GetRequiredService<IPaymentService>();

    public async Task<IActionResult> Index()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        ViewBag.Customer = customer;
        ViewBag.Cart = _data.Where(_data.ShoppingCartItems, i => i.CustomerId == customer.Id);
        ViewBag.Descriptor = _services.GetRequiredService<PluginDescriptor>();
        ViewBag.PaymentMethod = Payments.LoadActivePaymentMethod(ViewBag.Descriptor.SystemName);
        ViewBag.Orders = _data.Where(_data.Orders, _ => true);
        return View(_data.Where(_data.Products, _ => true));
    }

    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var product = _data.GetById(_data.Products, productId);
        if (product == null)
            return NotFound();

        var store = await ((IStoreContext)_workContext).GetCurrentStoreAsync();
        ((ShoppingCartService)_services.GetRequiredService<IShoppingCartService>()).AddToCart(await _workContext.GetCurrentCustomerAsync(), product, store.Id, quantity);
        return RedirectToAction(nameof(Index));
    }

    public IActionResult SignIn(string email)
    {
        var customer = _data.Where(_data.Customers, c => !c.IsGuest && c.Email == email).FirstOrDefault();
        if (customer == null)
            return NotFound();

        // The cookie named by WorkContext.CustomerCookie gets the customer's GUID and no password
        // is asked, unlike nopCommerce's login, which checks the password and signs in through
        // ASP.NET Core authentication.
        Response.Cookies.Append(WorkContext.CustomerCookie, customer.CustomerGuid.ToString());
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Currency(string code)
    {
        var currency = _data.Where(_data.Currencies, c => c.CurrencyCode == code).FirstOrDefault();
        if (currency == null)
            return NotFound();

        await _services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), WorkContext.CurrencyAttribute, currency.Id);
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Chooses the store whose settings the admin pages edit (0: all stores)</summary>
    public async Task<IActionResult> StoreScope(int storeId)
    {
        await _services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), WorkContext.StoreScopeAttribute, storeId);
        return Redirect("/Admin/PayPalFastlaneSettings/Configure");
    }

    public IActionResult Checkout()
    {
        var descriptor = _services.GetRequiredService<PluginDescriptor>();
        var paymentMethod = Payments.LoadActivePaymentMethod(descriptor.SystemName);
        return paymentMethod == null ? Content("No active payment method") : View(paymentMethod);
    }

    public IActionResult Completed(int orderId)
    {
        var order = _data.GetById(_data.Orders, orderId);
        return order == null ? NotFound() : View(order);
    }

    public IActionResult Order(int id)
    {
        var order = _data.GetById(_data.Orders, id);
        if (order == null)
            return NotFound();

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, true);
        ViewBag.CustomValues = customValues;
        ViewBag.Notes = _data.Where(_data.OrderNotes, n => n.OrderId == order.Id);
        return View(order);
    }

    [HttpPost]
    public async Task<IActionResult> OrderAction(int id, string operation, decimal? amount)
    {
        var order = _data.GetById(_data.Orders, id);
        if (order == null)
            return NotFound();

        var orderProcessingService = _services.GetRequiredService<IOrderProcessingService>();
        var errors = operation switch
        {
            "capture" => await orderProcessingService.CaptureAsync(order),
            "refund" => await orderProcessingService.RefundAsync(order),
            "partialrefund" => await orderProcessingService.RefundAsync(order, amount ?? 0),
            "void" => await orderProcessingService.VoidAsync(order),
            _ => new List<string> { $"Unknown operation {operation}" }
        };
        TempData["errors"] = string.Join(" | ", errors);
        return RedirectToAction(nameof(Order), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> Plugin(string operation)
    {
        // Any operation other than uninstall installs at once; nopCommerce instead marks a plug-in
        // for install or uninstall and applies it when the application restarts.
        if (operation == "uninstall")
            await NopHostApp.UninstallPluginAsync(_services);
        else
            await NopHostApp.InstallPluginAsync(_services);

        return RedirectToAction(nameof(Index));
    }
}
