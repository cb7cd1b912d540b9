// Stand-in for the Nop.* shop host's API (Nop.Web.Framework): only the types and members that the plugin uses.
// The host's sign-in is not rebuilt: AuthorizeAdmin and AdminAntiForgery are plain attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }

    /// <summary>
    /// Writes to the current response a page whose form posts the added fields to Url and submits itself on load
    /// </summary>
    public class RemotePost
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public string Url { get; set; }

        public void Add(string name, string value)
        {
            _fields.Add(new KeyValuePair<string, string>(name, value));
        }

        public void Post()
        {
            var html = new StringBuilder("<html><head></head><body onload=\"document.forms[0].submit()\">");
            html.Append($"<form method=\"post\" action=\"{WebUtility.HtmlEncode(Url)}\">");
            foreach (var field in _fields)
                html.Append($"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(field.Key)}\" value=\"{WebUtility.HtmlEncode(field.Value)}\">");
            html.Append("</form></body></html>");

            var response = new HttpContextAccessor().HttpContext.Response;
            response.ContentType = "text/html; charset=utf-8";
            response.WriteAsync(html.ToString()).GetAwaiter().GetResult();
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller
    {
        protected virtual IActionResult AccessDeniedView()
        {
            return StatusCode(StatusCodes.Status403Forbidden, "Access denied");
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    public class AuthorizeAdminAttribute : Attribute { }

    public class AdminAntiForgeryAttribute : Attribute { }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Models
{
    public class BaseNopModel { }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// Gives a model property its locale resource key as display name
    /// </summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}
