// Stand-in for the Nop.* shop host: its home page, plugin list actions, checkout and order pages, plain and no more.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Web.Controllers
{
    public class HostController : Controller
    {
        private readonly PluginDescriptor _pluginDescriptor;
        private readonly IPaymentMethod _paymentMethod;
        private readonly InMemoryOrderService _orderService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;

        public HostController(PluginDescriptor pluginDescriptor, IPaymentMethod paymentMethod,
            InMemoryOrderService orderService, IWorkContext workContext, IStoreContext storeContext)
        {
            _pluginDescriptor = pluginDescriptor;
            _paymentMethod = paymentMethod;
            _orderService = orderService;
            _workContext = workContext;
            _storeContext = storeContext;
        }

        private BasePlugin Plugin => (BasePlugin)_paymentMethod;

        [HttpGet("/", Name = "HomePage")]
        public IActionResult Home()
        {
            ViewBag.ConfigurationPageUrl = Plugin.GetConfigurationPageUrl();
            return View(_pluginDescriptor);
        }

        [HttpPost("plugins/install")]
        public IActionResult Install()
        {
            Plugin.Install();
            return RedirectToRoute("HomePage");
        }

        [HttpPost("plugins/uninstall")]
        public IActionResult Uninstall()
        {
            Plugin.Uninstall();
            return RedirectToRoute("HomePage");
        }

        [HttpGet("checkout")]
        public IActionResult Checkout() => View(_paymentMethod);

        [HttpPost("checkout")]
        public IActionResult PlaceOrder(IFormCollection form)
        {
            var errors = _paymentMethod.ValidatePaymentForm(form);
            if (errors.Count == 0)
                errors = _paymentMethod.ProcessPayment(_paymentMethod.GetPaymentInfo(form)).Errors;
            if (errors.Count > 0)
                return BadRequest(errors);

            var order = new Order
            {
                StoreId = _storeContext.CurrentStore.Id,
                CustomerId = _workContext.CurrentCustomer.Id,
                OrderTotal = decimal.Parse(form["OrderTotal"], CultureInfo.InvariantCulture),
                CreatedOnUtc = DateTime.UtcNow,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = PaymentStatus.Pending,
                BillingAddress = new Address
                {
                    Email = form["Email"],
                    FirstName = form["FirstName"],
                    LastName = form["LastName"],
                    ZipPostalCode = form["ZipPostalCode"],
                    Address1 = form["Address1"],
                    Address2 = string.IsNullOrEmpty(form["Address2"]) ? null : form["Address2"].ToString(),
                    City = form["City"],
                    PhoneNumber = form["PhoneNumber"]
                }
            };
            _orderService.InsertOrder(order);
            return PostProcessPayment(order);
        }

        [HttpGet("checkout/completed/{orderId:int}", Name = "CheckoutCompleted")]
        public IActionResult Completed(int orderId) => OrderPage(orderId, false);

        [HttpGet("orderdetails/{orderId:int}", Name = "OrderDetails")]
        public IActionResult Details(int orderId) => OrderPage(orderId, true);

        [HttpPost("orderdetails/{orderId:int}/pay")]
        public IActionResult CompletePayment(int orderId)
        {
            var order = _orderService.GetOrderById(orderId);
            if (order == null)
                return NotFound();
            if (!CanCompletePayment(order))
                return RedirectToRoute("OrderDetails", new { orderId });
            return PostProcessPayment(order);
        }

        /// <summary>
        /// This checks only the order status and the method's own answer. Before that,
        /// nopCommerce's payment service also requires that re-posting be allowed in the payment
        /// settings, that the method be of redirection type, that the payment status be pending and
        /// that the order be neither cancelled nor deleted.
        /// </summary>
        private bool CanCompletePayment(Order order) =>
            order.OrderStatus == OrderStatus.Pending && _paymentMethod.CanRePostProcessPayment(order);

        private IActionResult OrderPage(int orderId, bool details)
        {
            var order = _orderService.GetOrderById(orderId);
            if (order == null)
                return NotFound();
            ViewBag.CanCompletePayment = details && CanCompletePayment(order);
            return View("Order", order);
        }

        /// <summary>The payment method writes the response (the gateway's form); nothing else is written</summary>
        private IActionResult PostProcessPayment(Order order)
        {
            _paymentMethod.PostProcessPayment(new PostProcessPaymentRequest { Order = order });
            return new EmptyResult();
        }
    }
}
