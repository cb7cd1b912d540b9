using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Nop.Plugin.Payments.Postfinance.Tests
{
    /// <summary>Starts the host stand-in as it is, with the given configuration, and talks to it as a browser would</summary>
    public sealed class TestHost : IDisposable
    {
        public const string TestEndpoint = "https://e-payment.postfinance.ch/ncol/test/orderstandard.asp";

        private readonly WebApplicationFactory<Program> _factory;

        public TestHost(params (string Key, string Value)[] configuration)
        {
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                foreach (var (key, value) in configuration)
                    builder.UseSetting(key, value);
            });
            Client = _factory.CreateClient();
        }

        public HttpClient Client { get; }

        public IServiceProvider Services => _factory.Services;

        /// <summary>A value for every setting, ShopUrl pointing at the host; an unchecked Live is not posted</summary>
        public static Dictionary<string, string> Settings() => new()
        {
            ["PSPID"] = "shop1",
            ["Secret"] = "in-secret",
            ["Secret_Return"] = "out-secret",
            ["Currency"] = "EUR",
            ["ShopUrl"] = "http://localhost",
            ["PurchaseCode"] = "code"
        };

        public Task<HttpResponseMessage> Configure(Dictionary<string, string> fields) =>
            Client.PostAsync("Admin/PaymentPostfinance/Configure", new FormUrlEncodedContent(fields));

        public async Task<string> GetString(string url) => await Client.GetStringAsync(url);

        /// <summary>Places an order at checkout, without the fields left out, and gives the form that the response posts to the gateway</summary>
        public async Task<GatewayForm> PlaceOrder(params string[] leftOut)
        {
            var fields = new Dictionary<string, string>
            {
                ["Email"] = "anna@example.ch",
                ["FirstName"] = "Anna",
                ["LastName"] = "Muster",
                ["ZipPostalCode"] = "3000",
                ["Address1"] = "Hauptstrasse 1",
                ["Address2"] = "",
                ["City"] = "Bern",
                ["PhoneNumber"] = "031 000 00 00",
                ["OrderTotal"] = "19.99"
            };
            var response = await Client.PostAsync("checkout", new FormUrlEncodedContent(fields.Where(field => !leftOut.Contains(field.Key))));
            return new GatewayForm(await response.Content.ReadAsStringAsync());
        }

        /// <summary>The gateway's return for an order, signed with the given SHA-OUT secret</summary>
        public static string ReturnUrl(string orderId, string status, string secret)
        {
            var entries = new[] { "AMOUNT=19.99", "CURRENCY=CHF", "ORDERID=" + orderId, "STATUS=" + status };
            var sign = Sha1(string.Concat(entries.Order(StringComparer.Ordinal).Select(entry => entry + secret)));
            return $"Plugins/PaymentPostfinance/PostfinanceReturn?orderID={orderId}&amount=19.99&currency=CHF&STATUS={status}&SHASIGN={sign}";
        }

        public static string Sha1(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

        public void Dispose() => _factory.Dispose();
    }

    /// <summary>The auto-submitting form that placing an order answers with</summary>
    public class GatewayForm
    {
        public GatewayForm(string html)
        {
            Html = html;
            Action = WebUtility.HtmlDecode(Regex.Match(html, "<form method=\"post\" action=\"([^\"]*)\">").Groups[1].Value);
            Fields = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\">")
                .ToDictionary(match => match.Groups[1].Value, match => WebUtility.HtmlDecode(match.Groups[2].Value));
        }

        public string Html { get; }

        public string Action { get; }

        public Dictionary<string, string> Fields { get; }
    }
}
