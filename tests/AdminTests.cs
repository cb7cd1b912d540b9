/*
 * Tests the plugin's admin side through an in-process host: settings and locale texts seeded at
 * start, the configuration page round trip and its effect on checkout, removal on uninstall,
 * per-store overrides and refusal without permission. Each test starts its own TestHost and may
 * pass configuration pairs that HostContext reads, Host:StoreScope for the store scope and
 * Host:Permissions for the granted permissions. Results are checked both in the returned HTML and
 * by reading the stored settings back through ISettingService.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace Nop.Plugin.Payments.Postfinance.Tests
{
    public class AdminTests
    {
        private const string ConfigurePage = "Admin/PaymentPostfinance/Configure";

        /// <summary>
        /// LoadSetting takes each property from the given store and falls back to store 0 for any
        /// property the store has no value of its own for. So store 1 shows its overrides on top of
        /// the values for all stores.
        /// </summary>
        private static PostfinancePaymentSettings StoredSettings(TestHost host, int storeId) =>
            host.Services.GetRequiredService<ISettingService>().LoadSetting<PostfinancePaymentSettings>(storeId);

        [Fact]
        public void Start_installs_settings_and_texts()
        {
            using var host = new TestHost();

            // The host installs the plugin before it starts serving, so a new host already holds
            // the installed defaults without any request.
            Assert.Equal("CHF", StoredSettings(host, 0).Currency);
            Assert.Equal("PostFinance Card", host.Services.GetRequiredService<ILocalizationService>()
                .GetResource("Plugins.Payments.Postfinance.PaymentMethodDescription"));
        }

        [Fact]
        public async Task Configuration_page_shows_the_texts_and_saved_settings_reach_the_next_checkout()
        {
            using var host = new TestHost();
            // This first read shows the installed defaults, before anything is saved.
            var page = await host.GetString(ConfigurePage);
            Assert.Contains("title=\"SHA-IN signatur\">SHA-IN signatur</label>", page);
            Assert.Contains("name=\"Currency\" value=\"CHF\"", page);

            (await host.Configure(TestHost.Settings())).EnsureSuccessStatusCode();

            page = await host.GetString(ConfigurePage);
            Assert.Contains("name=\"PSPID\" value=\"shop1\"", page);
            Assert.Contains("name=\"Currency\" value=\"EUR\"", page);
            Assert.Contains("name=\"PurchaseCode\" value=\"code\"", page);
            // Settings are loaded anew for the current store in each request scope, so the values
            // saved by the earlier request reach this checkout's payment form.
            var form = await host.PlaceOrder();
            Assert.Equal("shop1", form.Fields["PSPID"]);
            Assert.Equal("EUR", form.Fields["CURRENCY"]);
        }

        [Fact]
        public async Task Uninstall_removes_settings_and_texts()
        {
            using var host = new TestHost();

            (await host.Client.PostAsync("plugins/uninstall", null)).EnsureSuccessStatusCode();

            var page = await host.GetString(ConfigurePage);
            // With its texts removed, GetResource returns the resource name itself, so the label
            // shows the key, and the deleted setting leaves the input without a value.
            Assert.Contains(">Plugins.Payments.Postfinance.Fields.PSPID</label>", page);
            Assert.Contains("<input id=\"Currency\" name=\"Currency\" />", page);
            Assert.Null(StoredSettings(host, 0).Currency);
            Assert.Contains("<h2>Plugins.Payments.Postfinance.PaymentMethodDescription</h2>", await host.GetString("checkout"));
        }

        [Fact]
        public async Task Store_scope_stores_only_the_overridden_fields_for_the_store()
        {
            // Store scope 1 makes the configuration save for store 1 rather than for all stores.
            using var host = new TestHost(("Host:StoreScope", "1"));
            var fields = TestHost.Settings();
            // Only PSPID is flagged to override. Saving for store 1 writes PSPID under store 1 and
            // removes Currency's store-1 value, so the values for all stores stay as they were.
            fields["PSPID_OverrideForStore"] = "true";

            (await host.Configure(fields)).EnsureSuccessStatusCode();

            var page = await host.GetString(ConfigurePage);
            Assert.Contains("name=\"PSPID_OverrideForStore\" value=\"true\" checked=\"checked\"", page);
            Assert.Contains("name=\"Currency_OverrideForStore\" value=\"true\" />", page);
            var settingService = host.Services.GetRequiredService<ISettingService>();
            // Worked through: store 0 still has no PSPID and keeps Currency CHF from the install.
            // Store 1 has PSPID shop1 and no Currency of its own, so its Currency falls back to
            // CHF.
            var allStores = StoredSettings(host, 0);
            // SettingExists looks only at the exact store's key, with no fallback to store 0.
            Assert.True(settingService.SettingExists(allStores, x => x.PSPID, 1));
            Assert.False(settingService.SettingExists(allStores, x => x.Currency, 1));
            Assert.Null(allStores.PSPID);
            Assert.Equal("shop1", StoredSettings(host, 1).PSPID);
            Assert.Equal("CHF", StoredSettings(host, 1).Currency);
        }

        [Fact]
        public async Task Saving_without_the_permission_is_refused()
        {
            // An empty value is not null, so the default permission is not used. Splitting ""
            // yields a single empty name, and Authorize then refuses ManagePaymentMethods.
            using var host = new TestHost(("Host:Permissions", ""));

            var response = await host.Configure(TestHost.Settings());

            // 403 is the status that BasePaymentController.AccessDeniedView returns in this host.
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            // Nothing was saved: PSPID stays unset and Currency keeps the installed CHF.
            Assert.Null(StoredSettings(host, 0).PSPID);
            Assert.Equal("CHF", StoredSettings(host, 0).Currency);
        }
    }
}
