/*
 * Renders a fixed payment-info view for the "PaymentPostfinance" view component, passing no model
 * and taking no arguments.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Web.Framework.Components;
using Nop.Plugin.Payments.Postfinance.Models;
using Nop.Core;

namespace Nop.Plugin.Payments.Postfinance.Components
{
    [ViewComponent(Name = "PaymentPostfinance")]
    public class PaymentPostfinanceViewComponent : NopViewComponent
    {
        public IViewComponentResult Invoke()
        {
            // The app-root path bypasses the default view-component search folders, so the view
            // must exist at exactly this location.
            return View("~/Plugins/Payments.Postfinance/Views/PaymentInfo.cshtml");
        }
    }
}
