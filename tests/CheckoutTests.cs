/*
 * Drives the Postfinance payment plugin end to end through TestHost: it configures the plugin over
 * the admin form, places orders at checkout and reads back the auto-submitting gateway form, then
 * calls the return and cancel routes and checks the order and payment status shown on the order
 * pages. Most tests first need ConfiguredHost, because the signing secrets, currency and shop URL
 * come only from the posted settings. Each test builds its own host, so orders and settings never
 * carry over between tests.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

namespace Nop.Plugin.Payments.Postfinance.Tests
{
    public class CheckoutTests
    {
        /// <summary>
        /// Builds a host with the given setting overrides, then posts the full default settings to
        /// the admin configure page; EnsureSuccessStatusCode throws on a failed save, so a test
        /// never runs against an unconfigured plugin.
        /// </summary>
        private static async Task<TestHost> ConfiguredHost(params (string Key, string Value)[] configuration)
        {
            var host = new TestHost(configuration);
            (await host.Configure(TestHost.Settings())).EnsureSuccessStatusCode();
            return host;
        }

        [Fact]
        public async Task Checkout_page_shows_the_payment_method_and_its_info()
        {
            // The plugin is not configured here; the heading and the redirect notice must show
            // anyway.
            using var host = new TestHost();

            var page = await host.GetString("checkout");

            Assert.Contains("<h2>PostFinance Card</h2>", page);
            Assert.Contains("You will be redirected to Postfinance site to complete the order.", page);
        }

        [Fact]
        public async Task Placing_an_order_answers_with_the_signed_form_to_the_test_endpoint()
        {
            // The culture override is the value expected to come back in the LANGUAGE field.
            using var host = await ConfiguredHost(("Host:LanguageCulture", "de-CH"));

            var form = await host.PlaceOrder();

            Assert.StartsWith("<html><head></head><body onload=\"document.forms[0].submit()\">", form.Html);
            Assert.EndsWith("</form></body></html>", form.Html);
            Assert.Equal(TestHost.TestEndpoint, form.Action);
            Assert.Equal("shop1", form.Fields["PSPID"]);
            Assert.Equal("1", form.Fields["ORDERID"]);
            // The order total of 19.99 is sent as 1999, in hundredths; the currency comes from the
            // Currency setting, not from the order.
            Assert.Equal("1999", form.Fields["AMOUNT"]);
            Assert.Equal("EUR", form.Fields["CURRENCY"]);
            Assert.Equal("de-CH", form.Fields["LANGUAGE"]);
            // Both plugin URLs are built from the ShopUrl setting, and DECLINEURL is the shop
            // root.
            Assert.Equal("http://localhost/Plugins/PaymentPostfinance/PostfinanceReturn", form.Fields["ACCEPTURL"]);
            Assert.Equal("http://localhost/Plugins/PaymentPostfinance/CancelOrder", form.Fields["CANCELURL"]);
            Assert.Equal("http://localhost/", form.Fields["DECLINEURL"]);
            Assert.Equal("anna@example.ch", form.Fields["EMAIL"]);
            Assert.Equal("Anna Muster", form.Fields["CN"]);
            // GatewayForm has already HTML-decoded these values, so the remaining %20 means spaces
            // are percent-encoded in the form itself.
            Assert.Equal("Hauptstrasse%201", form.Fields["OWNERADDRESS"]);
            Assert.Equal("031%20000%2000%2000", form.Fields["OWNERTELNO"]);
            Assert.Equal("cp", form.Fields["COMPLUS"]);
            // The count includes SHASIGN; leaving out phone, city and postal code below brings it
            // from 21 down to 18.
            Assert.Equal(21, form.Fields.Count);
            AssertSigned(form);
            // Placing the order alone leaves the payment pending until the gateway returns.
            Assert.Contains("Payment status: Pending", await host.GetString("orderdetails/1"));

            var withoutOptionalFields = await host.PlaceOrder("PhoneNumber", "City", "ZipPostalCode");
            Assert.Equal(TestHost.TestEndpoint, withoutOptionalFields.Action);
            Assert.Equal(18, withoutOptionalFields.Fields.Count);
            AssertSigned(withoutOptionalFields);

            // Rebuilds the SHA-IN signature: every field except SHASIGN becomes KEY=value followed
            // by the Secret setting, the pieces are sorted ordinally and joined, and the SHA-1 is
            // written as uppercase hex, e.g. "AMOUNT=1999in-secret" sorts before "CN=...".
            static void AssertSigned(GatewayForm form)
            {
                var signed = form.Fields.Where(field => field.Key != "SHASIGN").Select(field => field.Key + "=" + field.Value + "in-secret");
                Assert.Equal(TestHost.Sha1(string.Concat(signed.Order(StringComparer.Ordinal))), form.Fields["SHASIGN"]);
            }
        }

        [Fact]
        public async Task Live_without_a_valid_purchase_code_stays_on_the_test_endpoint()
        {
            using var host = new TestHost();
            var fields = TestHost.Settings();
            fields["Live"] = "true";
            (await host.Configure(fields)).EnsureSuccessStatusCode();
            // The checked box shows Live was saved, so the test endpoint below is chosen despite
            // the stored Live flag.
            Assert.Contains("name=\"Live\" value=\"true\" checked=\"checked\"", await host.GetString("Admin/PaymentPostfinance/Configure"));

            var form = await host.PlaceOrder();

            Assert.Equal(TestHost.TestEndpoint, form.Action);
        }

        [Fact]
        public async Task Signed_return_with_status_9_marks_the_order_paid_and_an_authorization_leaves_it_pending()
        {
            using var host = await ConfiguredHost();
            var orderId = (await host.PlaceOrder()).Fields["ORDERID"];
            // A second order is needed because the first is marked paid below, and only an
            // untouched order can show that status 5 changes nothing.
            var authorized = (await host.PlaceOrder()).Fields["ORDERID"];

            // The return is signed with the Secret_Return value; the client follows redirects, so
            // RequestUri is the final page.
            var response = await host.Client.GetAsync(TestHost.ReturnUrl(orderId, "9", "out-secret"));

            Assert.Equal("/checkout/completed/" + orderId, response.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains("Payment status: Paid", await response.Content.ReadAsStringAsync());
            // Sending the same signed return again still shows the order as Processing and Paid.
            var page = await host.GetString(TestHost.ReturnUrl(orderId, "9", "out-secret"));
            Assert.Contains("Order status: Processing", page);
            Assert.Contains("Payment status: Paid", page);

            page = await host.GetString(TestHost.ReturnUrl(authorized, "5", "out-secret"));
            Assert.Contains("Order status: Pending", page);
            Assert.Contains("Payment status: Pending", page);
        }

        [Fact]
        public async Task Return_with_another_status_cancels_and_a_wrong_signature_changes_nothing()
        {
            using var host = await ConfiguredHost();
            var cancelled = (await host.PlaceOrder()).Fields["ORDERID"];
            var untouched = (await host.PlaceOrder()).Fields["ORDERID"];

            // A status other than 9 or 5 cancels the order but leaves its payment pending.
            var page = await host.GetString(TestHost.ReturnUrl(cancelled, "1", "out-secret"));
            Assert.Contains("Order status: Cancelled", page);
            Assert.Contains("Payment status: Pending", page);

            // Signing with the SHA-IN secret instead of SHA-OUT must fail the check; the shopper
            // still lands on the completed page, but neither status moves.
            var response = await host.Client.GetAsync(TestHost.ReturnUrl(untouched, "9", "in-secret"));
            Assert.Equal("/checkout/completed/" + untouched, response.RequestMessage.RequestUri.AbsolutePath);
            page = await response.Content.ReadAsStringAsync();
            Assert.Contains("Order status: Pending", page);
            Assert.Contains("Payment status: Pending", page);
        }

        [Fact]
        public async Task Cancel_leads_to_the_newest_order_or_the_home_page()
        {
            using var host = await ConfiguredHost();
            // With no orders yet there is no order to show, so the cancel route falls back to the
            // home page.
            var response = await host.Client.GetAsync("Plugins/PaymentPostfinance/CancelOrder");
            Assert.Equal("/", response.RequestMessage.RequestUri.AbsolutePath);

            await host.PlaceOrder();
            // Two orders are placed so that the redirect has to pick the newer one.
            var newest = (await host.PlaceOrder()).Fields["ORDERID"];
            response = await host.Client.GetAsync("Plugins/PaymentPostfinance/CancelOrder");

            Assert.Equal("/orderdetails/" + newest, response.RequestMessage.RequestUri.AbsolutePath);
        }

        [Fact]
        public async Task Payment_can_be_completed_from_the_order_details_a_minute_after_the_order()
        {
            using var host = await ConfiguredHost();
            var orderId = (await host.PlaceOrder()).Fields["ORDERID"];
            // Right after placing, the order is too new to offer the payment again.
            Assert.DoesNotContain("Complete payment", await host.GetString("orderdetails/" + orderId));

            // The order is back-dated by two minutes through the order service, so the next
            // request sees an order older than one minute.
            host.Services.GetRequiredService<IOrderService>().GetOrderById(int.Parse(orderId)).CreatedOnUtc = DateTime.UtcNow.AddMinutes(-2);
            Assert.Contains("Complete payment", await host.GetString("orderdetails/" + orderId));
            // Posting to the pay route answers with a fresh gateway form for the same order id.
            var response = await host.Client.PostAsync($"orderdetails/{orderId}/pay", null);

            var form = new GatewayForm(await response.Content.ReadAsStringAsync());
            Assert.Equal(TestHost.TestEndpoint, form.Action);
            Assert.Equal(orderId, form.Fields["ORDERID"]);
        }

        [Fact]
        public void Capture_refund_void_and_recurring_payments_are_refused()
        {
            // Refusing these operations must not depend on configuration, so an unconfigured host
            // is used.
            using var host = new TestHost();
            using var scope = host.Services.CreateScope();
            var paymentMethod = scope.ServiceProvider.GetRequiredService<IPaymentMethod>();

            // Each refused call returns exactly one error, and Assert.Single fails on zero or
            // several.
            Assert.Equal("Capture method not supported", Assert.Single(paymentMethod.Capture(new CapturePaymentRequest()).Errors));
            Assert.Equal("Refund method not supported", Assert.Single(paymentMethod.Refund(new RefundPaymentRequest()).Errors));
            Assert.Equal("Void method not supported", Assert.Single(paymentMethod.Void(new VoidPaymentRequest()).Errors));
            Assert.Equal("Recurring payment not supported", Assert.Single(paymentMethod.ProcessRecurringPayment(new ProcessPaymentRequest()).Errors));
            Assert.Equal("Recurring payment not supported",
                Assert.Single(paymentMethod.CancelRecurringPayment(new CancelRecurringPaymentRequest()).Errors));
            Assert.False(paymentMethod.SupportCapture || paymentMethod.SupportRefund || paymentMethod.SupportPartiallyRefund || paymentMethod.SupportVoid);
            Assert.Equal(RecurringPaymentType.NotSupported, paymentMethod.RecurringPaymentType);
        }
    }
}
