/*
 * Holds the values edited on the plugin's admin configuration form, one property for each
 * PostfinancePaymentSettings value, each paired with an _OverrideForStore boolean. Display names
 * come from the locale resources that the processor's Install adds.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Payments.Postfinance.Models
{
    public class ConfigurationModel :BaseNopModel
    {
        public int ActiveStoreScopeConfiguration { get; set; }
        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.PSPID")]
        public string PSPID { get; set; }
        public bool PSPID_OverrideForStore { get; set; }

        /// <summary>
        /// The processor appends this after every sorted name=value pair before hashing them into
        /// SHASIGN.
        /// </summary>
        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.Secret")]
        public string Secret { get; set; }
        public bool Secret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.Secret_Return")]
        public string Secret_Return { get; set; }
        public bool Secret_Return_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.Currency")]
        public string Currency { get; set; }
        public bool Currency_OverrideForStore { get; set; }

        /// <summary>
        /// The production gateway is used only when this is true and PurchaseCode matches a code
        /// the processor derives from PSPID; otherwise the test gateway is used.
        /// </summary>
        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.Live")]
        public bool Live { get; set; }
        public bool Live_OverrideForStore { get; set; }

        /// <summary>
        /// The processor adds "/" to this and builds the return and cancel URLs from it, so a
        /// trailing slash here gives a doubled slash.
        /// </summary>
        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.ShopUrl")]
        public string ShopUrl { get; set; }
        public bool ShopUrl_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Postfinance.Fields.PurchaseCode")]
        public string PurchaseCode { get; set; }
        public bool PurchaseCode_OverrideForStore { get; set; }
    }
}
