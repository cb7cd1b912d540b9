using Nop.Core.Configuration;

namespace Nop.Plugin.Payments.Postfinance
{
    /// <summary>
    /// Represents settings of the PostFinance payment plugin
    /// </summary>
    public class PostfinancePaymentSettings  : ISettings
    {
        /// <summary>
        /// Gets or sets the PSPID (it is public to make it easier for you to setup your Postfinance account)
        /// </summary>
        public string PSPID { get; set; }

        /// <summary>
        /// Gets or sets the Shain Secret, You can obtain it from your Postfinance byaccount
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// Gets or sets the Shaout Secret, You can obtain it from your Postfinance byaccount
        /// </summary>
        public string Secret_Return { get; set; }

        /// <summary>
        /// Gets or sets the Currency
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the live environment
        /// </summary>
        public bool Live { get; set; }

        /// <summary>
        /// Gets or sets the Homepage URL for Postfinance
        /// </summary>
        public string ShopUrl { get; set; }

        /// <summary>
        /// Gets or sets the Purchase Code for Postfinance
        /// </summary>
        public string PurchaseCode { get; set; }
    }
}
