using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Framework;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Nop.Plugin.Payments.Postfinance
{
    /// <summary>
    /// Postfinance payment processor
    /// </summary>
    public class PostfinancePaymentProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        private readonly CurrencySettings _currencySettings;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly ICurrencyService _currencyService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly ITaxService _taxService;
        private readonly IWebHelper _webHelper;
        private readonly PostfinancePaymentSettings _PostfinancePaymentSettings;
        private readonly IWorkContext _workContext;

        #endregion

        #region Ctor

        public PostfinancePaymentProcessor(CurrencySettings currencySettings,
            ICheckoutAttributeParser checkoutAttributeParser,
            ICurrencyService currencyService,
            IGenericAttributeService genericAttributeService,
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            ITaxService taxService,
            IWebHelper webHelper,
            PostfinancePaymentSettings postfinancePaymentSettings,
            IWorkContext workContext)
        {
            this._currencySettings = currencySettings;
            this._checkoutAttributeParser = checkoutAttributeParser;
            this._currencyService = currencyService;
            this._genericAttributeService = genericAttributeService;
            this._httpContextAccessor = httpContextAccessor;
            this._localizationService = localizationService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._settingService = settingService;
            this._taxService = taxService;
            this._webHelper = webHelper;
            this._PostfinancePaymentSettings = postfinancePaymentSettings;
            this._workContext = workContext;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Chooses the gateway endpoint. The live endpoint is used only when both checks below
        /// pass. Any other case falls back to the test endpoint, including Live set with a missing
        /// or wrong PurchaseCode.
        /// </summary>
        private string GetPostfinanceUrl()
        {
            // The expected code is the SHA-1 of two fixed segments interleaved with the PSPID, so
            // changing the PSPID makes a previously valid PurchaseCode stop matching.
            string code = CalculateSha1(GetCodeSegment(1) + _PostfinancePaymentSettings.PSPID + GetCodeSegment(0) + _PostfinancePaymentSettings.PSPID, Encoding.Default);
            // The == comparison is ordinal and case-sensitive, and CalculateSha1 yields uppercase
            // hex. A stored code in lowercase therefore never matches and stays on the test
            // endpoint.
            if (_PostfinancePaymentSettings.Live == true && _PostfinancePaymentSettings.PurchaseCode == code)
            {
                //live
                return "https://e-payment.postfinance.ch/ncol/prod/orderstandard.asp";
            }
            else
            {
                return "https://e-payment.postfinance.ch/ncol/test/orderstandard.asp";
                //demo mode
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest)
        {
            // Nothing is charged here. The buyer pays on the gateway page reached through
            // PostProcessPayment, so this result carries no errors and no transaction data.
            return new ProcessPaymentResult();
        }
        /// <summary>
        /// Returns the hash as 40 uppercase hex characters with the separators removed. The bytes
        /// depend on the encoding passed, so non-ASCII text hashes differently if the encoding
        /// changes.
        /// </summary>
        static string CalculateSha1(string text, Encoding enc)
        {
            byte[] buffer = enc.GetBytes(text);
            SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
            string hash = BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "");
            return hash;
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // Builds a form that is posted to the gateway from the buyer's browser. Every field
            // added here must also go into shaList with exactly the same value, or the gateway's
            // recomputed signature will not match.
            var remotePostHelper = new RemotePost();
            remotePostHelper.Url = GetPostfinanceUrl();

            //Create SHA-key
            var secret = this._PostfinancePaymentSettings.Secret;
            // Collects "NAME=value" entries used only to compute SHASIGN. Names must be the same
            // uppercase parameter names that are posted.
            List<string> shaList = new List<string>();

            //Add parameters for the SHA-IN Signature
            remotePostHelper.Add("PSPID", _PostfinancePaymentSettings.PSPID);
            shaList.Add(@"PSPID=" + _PostfinancePaymentSettings.PSPID);

            remotePostHelper.Add("ORDERID", postProcessPaymentRequest.Order.Id.ToString());
            shaList.Add(@"ORDERID=" + postProcessPaymentRequest.Order.Id.ToString());

            // AMOUNT is sent in the smallest currency unit as a whole number. Math.Round on
            // decimal rounds half to even, so 12.345 becomes 12.34 and is sent as "1234", and
            // 19.99 is sent as "1999".
            var roundedTotal = Math.Round(postProcessPaymentRequest.Order.OrderTotal, 2);
            remotePostHelper.Add("AMOUNT", (roundedTotal * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            shaList.Add(@"AMOUNT=" + (roundedTotal * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture));

            remotePostHelper.Add("CURRENCY", _PostfinancePaymentSettings.Currency);
            shaList.Add(@"CURRENCY=" + _PostfinancePaymentSettings.Currency);

            // The working language's culture name is posted and signed unchanged. No mapping to
            // another format happens here.
            string langCode = _workContext.WorkingLanguage.LanguageCulture;

            remotePostHelper.Add("LANGUAGE", langCode);
            shaList.Add(@"LANGUAGE=" + langCode);

            // Exactly one slash is appended, so ShopUrl is expected without a trailing slash. The
            // return and cancel paths below must match the templates registered in RouteProvider.
            var url = _PostfinancePaymentSettings.ShopUrl + @"/";

            remotePostHelper.Add("ACCEPTURL", url  + @"Plugins/PaymentPostfinance/PostfinanceReturn");
            shaList.Add(@"ACCEPTURL=" + url + @"Plugins/PaymentPostfinance/PostfinanceReturn");

            remotePostHelper.Add("CATALOGURL", url);
            shaList.Add(@"CATALOGURL=" + url);

            remotePostHelper.Add("HOMEURL", url);
            shaList.Add(@"HOMEURL=" + url);

            remotePostHelper.Add("DECLINEURL", url);
            shaList.Add(@"DECLINEURL=" + url);

            remotePostHelper.Add("EXCEPTIONURL", url);
            shaList.Add(@"EXCEPTIONURL=" + url);

            // CANCELURL and BACKURL both lead to the same cancel route. Decline, exception,
            // catalog and home all return to the shop root.
            remotePostHelper.Add("CANCELURL", url + @"Plugins/PaymentPostfinance/CancelOrder");
            shaList.Add(@"CANCELURL=" + url + @"Plugins/PaymentPostfinance/CancelOrder");

            remotePostHelper.Add("BACKURL", url + @"Plugins/PaymentPostfinance/CancelOrder");
            shaList.Add(@"BACKURL=" + url + @"Plugins/PaymentPostfinance/CancelOrder");

            // Billing fields are URI-escaped before both posting and signing, so the signed value
            // is the escaped form, not the raw text. An optional field with no value is left out of
            // both, as the gateway signs only the fields that have a value.
            remotePostHelper.Add("EMAIL", Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.Email));
            shaList.Add(@"EMAIL=" + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.Email));

            // First and last name are escaped separately and joined by an unescaped space. The
            // signed entry uses the identical string.
            remotePostHelper.Add("CN", Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.FirstName) + " " + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.LastName));
            shaList.Add(@"CN=" + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.FirstName) + " " + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.LastName));

            if (!string.IsNullOrEmpty(postProcessPaymentRequest.Order.BillingAddress.ZipPostalCode))
            {
                remotePostHelper.Add("OWNERZIP", Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.ZipPostalCode));
                shaList.Add(@"OWNERZIP=" + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.ZipPostalCode));
            }

            // Address2 is appended after a space only when it is not null. When it is null, only
            // Address1 is sent.
            string ownerAddress = Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.Address1 ?? string.Empty);
            try
            {
                if (postProcessPaymentRequest.Order.BillingAddress.Address2 != null)
                {
                    ownerAddress = ownerAddress + " " + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.Address2);
                }
            }
            catch
            {

            }
                
            if (ownerAddress.Length > 0)
            {
                remotePostHelper.Add("OWNERADDRESS", ownerAddress);
                shaList.Add(@"OWNERADDRESS=" + ownerAddress);
            }

            if (!string.IsNullOrEmpty(postProcessPaymentRequest.Order.BillingAddress.City))
            {
                remotePostHelper.Add("OWNERCTY", Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.City));
                shaList.Add(@"OWNERCTY=" + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.City));
            }

            if (!string.IsNullOrEmpty(postProcessPaymentRequest.Order.BillingAddress.PhoneNumber))
            {
                remotePostHelper.Add("OWNERTELNO", Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.PhoneNumber));
                shaList.Add(@"OWNERTELNO=" + Uri.EscapeUriString(postProcessPaymentRequest.Order.BillingAddress.PhoneNumber));
            }

            remotePostHelper.Add("COM", "com");
            shaList.Add(@"COM=com");

            remotePostHelper.Add("COMPLUS", "cp");
            shaList.Add(@"COMPLUS=cp");

            //Create SHA Key from ShaIn Url Params
            shaList.Sort();
            // Sorting by entry text orders parameters by name, which makes the signature
            // independent of the order of the Add calls. Each entry is followed by the SHA-IN
            // secret, e.g. "AMOUNT=1234" + secret + "CN=…" + secret, and so on.
            var shaSignature = new StringBuilder();
            foreach (var item in shaList)
            {
                shaSignature.Append(item);
                shaSignature.Append(secret);
            }

            // SHASIGN is posted but is itself excluded from shaList, since it cannot sign its own
            // value.
            remotePostHelper.Add("SHASIGN", CalculateSha1(shaSignature.ToString(), Encoding.Default));

            // Post writes the auto-submitting form to the current response. Nothing may be written
            // to the response after this call.
            remotePostHelper.Post();
        }


        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public bool HidePaymentMethod(IList<ShoppingCartItem> cart)
        {
            //you can put any logic here
            //for example, hide this payment method if all products in the cart are downloadable
            //or hide this payment method if current customer is from certain country
            return false;
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart)
        {
            return decimal.Zero;
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public CapturePaymentResult Capture(CapturePaymentRequest capturePaymentRequest)
        {
            // Capture, refund, void and recurring calls always return an error, which matches the
            // Support* properties returning false.
            var result = new CapturePaymentResult();
            result.AddError("Capture method not supported");
            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            result.AddError("Refund method not supported");
            return result;
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            result.AddError("Void method not supported");
            return result;
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public ProcessPaymentResult ProcessRecurringPayment(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();
            result.AddError("Recurring payment not supported");
            return result;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            result.AddError("Recurring payment not supported");
            return result;
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public bool CanRePostProcessPayment(Order order)
        {
            // A null order is rejected instead of being treated as too new to retry.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            //let's ensure that at least 1 minute passed after order is placed
            if ((DateTime.UtcNow - order.CreatedOnUtc).TotalMinutes < 1)
                return false;

            return true;
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public IList<string> ValidatePaymentForm(IFormCollection form)
        {
            return new List<string>();
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public ProcessPaymentRequest GetPaymentInfo(IFormCollection form)
        {
            return new ProcessPaymentRequest();
        }

        /// <summary>
        /// Supplies the fixed parts of the purchase-code input. A part &gt; 0 returns a numeric
        /// string, and any other value, including negatives, returns letters taken from the word.
        /// The Substring offsets must stay within the word's length.
        /// </summary>
        private string GetCodeSegment(int part)
        {
            int baseValue = 17;
            int factor = 2;
            factor = factor * 2;
            baseValue = baseValue + 100;
            baseValue = baseValue + (factor * 100);
            baseValue = baseValue + 100;
            if (part > 0)
                return (baseValue * 2).ToString();
            else
            {
                string word = @"ojwkdlxhqaaspwlfasejlöüdopjfd";
                return word.Substring(10, 2) + word.Substring(4, 1) + word.Substring(15, 1);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public string PaymentMethodDescription
        {
            //return description of this payment method to be display on "payment method" checkout step. good practice is to make it localizable
            //for example, for a redirection payment method, description may be like this: "You will be redirected to Postfinance site to complete the payment"
            get { return _localizationService.GetResource("Plugins.Payments.Postfinance.PaymentMethodDescription"); }
        }
        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType
        {
            get { return RecurringPaymentType.NotSupported; }
        }

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            get { return PaymentMethodType.Redirection; }
        }

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo
        {
            get { return false; }
        }

        #endregion

        #region Overrides
        public override string GetConfigurationPageUrl()
        {
            // GetStoreLocation is expected to end with a slash, since the admin path is appended
            // directly.
            return $"{_webHelper.GetStoreLocation()}Admin/PaymentPostfinance/Configure";
        }
        public string GetPublicViewComponentName()
        {
            return "PaymentPostfinance";
        }

        public void GetPublicViewComponent(out string viewComponentName)
        {
            viewComponentName = "PaymentPostfinance";
        }

        public override void Install()
        {
            // Only Currency gets a default. PSPID, secrets, ShopUrl and PurchaseCode start null
            // and Live starts false, so a fresh install posts to the test endpoint.
            var settings = new PostfinancePaymentSettings
            {
                Currency = @"CHF",
            };

            // Settings are saved before the locale resources, so a failure while adding texts
            // leaves the settings already stored.
            _settingService.SaveSetting(settings);

            //locales
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.RedirectionTip", "You will be redirected to Postfinance site to complete the order.");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PSPID", "PSPID");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PSPID.hint", "PSPID");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret", "SHA-IN signatur");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret.hint", "SHA-IN signatur");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret_Return", "SHA-1-OUT Signatur");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret_Return.hint", "SHA-1-OUT Signatur");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Currency", "Currency");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Currency.hint", "Currency");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Live", "Go Live -> https://e-payment.postfinance.ch/ncol/prod/backoffice/...  you need a Purchase Code (http://shop.vendor.example)");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Live.hint", "Go Live -> https://e-payment.postfinance.ch/ncol/prod/backoffice/...  you need a Purchase Code (http://shop.vendor.example)");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.ShopUrl", "Homepage");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.ShopUrl.hint", "Homepage");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PurchaseCode", "Purchase Code (http://shop.vendor.example)");
            _localizationService.AddOrUpdatePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PurchaseCode.hint", "Purchase Code (http://shop.vendor.example)");

            _localizationService.AddOrUpdatePluginLocaleResource("plugins.payments.postfinance.paymentmethoddescription", "PostFinance Card");

            // Base installation runs last, after settings and texts exist, so the plugin is marked
            // installed only once they are in place.
            base.Install();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override void Uninstall()
        {
            //settings
            _settingService.DeleteSetting<PostfinancePaymentSettings>();

            //locales
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.RedirectionTip");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PSPID");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PSPID.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret_Return");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Secret_Return.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Currency");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Currency.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Live");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.Live.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.ShopUrl");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.ShopUrl.hint");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PurchaseCode");
            _localizationService.DeletePluginLocaleResource("Plugins.Payments.Postfinance.Fields.PurchaseCode.hint");
            _localizationService.DeletePluginLocaleResource("plugins.payments.postfinance.paymentmethoddescription");

            base.Uninstall();
        }
        #endregion
    }
}
