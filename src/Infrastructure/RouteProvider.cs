/*
 * Maps two fixed plugin URLs to actions of the PaymentPostfinance controller: one for returns from
 * Postfinance and one for cancelling an order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.Postfinance.Infrastructure
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The path has no placeholders, so the controller and action come only from the
            // defaults object.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Postfinance.PostfinanceReturn",
                 "Plugins/PaymentPostfinance/PostfinanceReturn",
                 new { controller = "PaymentPostfinance", action = "PostfinanceReturn" });

            // Each route name must stay unique in the application, because ASP.NET Core rejects
            // duplicate endpoint names.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Postfinance.CancelOrder",
                 "Plugins/PaymentPostfinance/CancelOrder",
                 new { controller = "PaymentPostfinance", action = "CancelOrder" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority
        {
            // A constant, so this provider's rank among route providers never changes while the
            // application runs.
            get { return -1; }
        }
    }
}
