/*
 * Maps the return path and the cancel path that the processor posts to the gateway onto
 * PaymentPostfinance controller actions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.Postfinance
{
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="routes">Route builder</param>
        public void RegisterRoutes(IRouteBuilder routes)
        {
            // This path must match the ACCEPTURL string built in PostProcessPayment.
            routes.MapRoute("Plugin.Payments.Postfinance.PostfinanceReturn", "Plugins/PaymentPostfinance/PostfinanceReturn",
                 new { controller = "PaymentPostfinance", action = "PostfinanceReturn" });

            // The processor sends this path as both CANCELURL and BACKURL.
            routes.MapRoute("Plugin.Payments.Postfinance.CancelOrder", "Plugins/PaymentPostfinance/CancelOrder",
                 new { controller = "PaymentPostfinance", action = "CancelOrder" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority
        {
            get { return -1; }
        }
    }
}
