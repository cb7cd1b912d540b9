/*
 * Provides the Postfinance payment plugin's web endpoints: an admin page that reads and writes the
 * plugin settings for the active store scope, the return request that arrives after checkout, and
 * a cancel route that sends the customer to an order. On return, the query string is split into
 * pairs, rebuilt as a sorted string with the return secret after each pair, and hashed with SHA-1.
 * Only when that hash equals the posted SHASIGN is the order marked paid or cancelled. Every
 * action reloads settings for the active store scope instead of using the injected settings
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.Postfinance.Models;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Security.Cryptography;

namespace Nop.Plugin.Payments.Postfinance.Controllers
{
    /// <summary>
    /// Only the two Configure actions carry admin authorization attributes; PostfinanceReturn and
    /// CancelOrder are reachable without them.
    /// </summary>
    public class PaymentPostfinanceController : BasePaymentController
    {
        #region Fields

        /// <summary>
        /// Dependencies are supplied through the constructor and are readonly, so they are never
        /// reassigned after construction.
        /// </summary>
        private readonly IWorkContext _workContext;
        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly IPaymentService _paymentService;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPermissionService _permissionService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreContext _storeContext;
        private readonly ILogger _logger;
        private readonly INotificationService _notificationService;
        private readonly IWebHelper _webHelper;
        private readonly PaymentSettings _paymentSettings;
        private readonly PostfinancePaymentSettings _postfinancePaymentSettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        #endregion

        #region Ctor

        public PaymentPostfinanceController(IWorkContext workContext,
            IStoreService storeService,
            ISettingService settingService, 
            IPaymentService paymentService,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            IPermissionService permissionService,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            IStoreContext storeContext,
            ILogger logger,
            INotificationService notificationService,
            IWebHelper webHelper,
            PaymentSettings paymentSettings,
            PostfinancePaymentSettings postfinancePaymentSettings,
            ShoppingCartSettings shoppingCartSettings)
        {
            this._workContext = workContext;
            this._settingService = settingService;
            this._paymentService = paymentService;
            this._orderProcessingService = orderProcessingService;
            this._orderService = orderService;
            this._storeService = storeService;
            this._permissionService = permissionService;
            this._genericAttributeService = genericAttributeService;
            this._localizationService = localizationService;
            this._storeContext = storeContext;
            this._logger = logger;
            this._notificationService = notificationService;
            this._webHelper = webHelper;
            this._paymentSettings = paymentSettings;
            this._postfinancePaymentSettings = postfinancePaymentSettings;
            this._shoppingCartSettings = shoppingCartSettings;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Scope 0 loads the shared values only. Any positive scope also sets each
        /// _OverrideForStore flag from whether a store-specific setting exists, so the form can
        /// show which fields override the shared value.
        /// </summary>
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        public IActionResult Configure()
        {
            // Get current active store scope configuration
            var storeScope = _storeContext.ActiveStoreScopeConfiguration;

            // Get plugin settings for current store
            PostfinancePaymentSettings postfinancePaymentSettings = _settingService.LoadSetting<PostfinancePaymentSettings>(storeScope);

            var model = new ConfigurationModel
            {
                PSPID = postfinancePaymentSettings.PSPID,
                Secret = postfinancePaymentSettings.Secret,
                Secret_Return = postfinancePaymentSettings.Secret_Return,
                Currency = postfinancePaymentSettings.Currency,
                Live = postfinancePaymentSettings.Live,
                ShopUrl = postfinancePaymentSettings.ShopUrl,
                PurchaseCode = postfinancePaymentSettings.PurchaseCode,
                ActiveStoreScopeConfiguration = storeScope
            };

            if (storeScope > 0)
            {
                model.PSPID_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.PSPID, storeScope);
                model.Secret_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.Secret, storeScope);
                model.Secret_Return_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.Secret_Return, storeScope);
                model.Currency_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.Currency, storeScope);
                model.Live_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.Live, storeScope);
                model.ShopUrl_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.ShopUrl, storeScope);
                model.PurchaseCode_OverrideForStore = _settingService.SettingExists(postfinancePaymentSettings, x => x.PurchaseCode, storeScope);
            }

            return View("~/Plugins/Payments.Postfinance/Views/Configure.cshtml", model);
        }

        /// <summary>
        /// The explicit ManagePaymentMethods check means an admin without that permission gets the
        /// access-denied view. An invalid model falls back to the GET action, which shows the
        /// stored values rather than the posted ones.
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        [AdminAntiForgery]
        public IActionResult Configure(ConfigurationModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            if (!ModelState.IsValid)
                return Configure();

            // Load settings for a chosen store scope
            var storeScope = _storeContext.ActiveStoreScopeConfiguration;

            PostfinancePaymentSettings postfinancePaymentSettings = _settingService.LoadSetting<PostfinancePaymentSettings>(storeScope);

            //save settings
            postfinancePaymentSettings.PSPID = model.PSPID;
            postfinancePaymentSettings.Secret = model.Secret;
            postfinancePaymentSettings.Secret_Return = model.Secret_Return;
            postfinancePaymentSettings.Currency = model.Currency;
            postfinancePaymentSettings.Live = model.Live;
            postfinancePaymentSettings.ShopUrl = model.ShopUrl;
            postfinancePaymentSettings.PurchaseCode = model.PurchaseCode;

            // Each call passes false so the cache is not cleared per field; it is cleared once
            // below. The form's override flag for each field decides whether that value is written
            // for this scope.
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.PSPID, model.PSPID_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.Secret, model.Secret_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.Secret_Return, model.Secret_Return_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.Currency, model.Currency_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.Live, model.Live_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.ShopUrl, model.ShopUrl_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(postfinancePaymentSettings, x => x.PurchaseCode, model.PurchaseCode_OverrideForStore, storeScope, false);

            // Now clear settings cache
            _settingService.ClearCache();

            _notificationService.SuccessNotification(_localizationService.GetResource("Admin.Plugins.Saved"), true);

            return Configure();
        }

        /// <summary>
        /// Int32.Parse throws if orderID is missing or not numeric, before anything else runs.
        /// Every path that gets past it ends with the redirect to CheckoutCompleted, whether or not
        /// the hash matched.
        /// </summary>
        public IActionResult PostfinanceReturn(IFormCollection form)
        {
            int orderID = Int32.Parse(_webHelper.QueryString<string>("orderID"));
            string postedHash = _webHelper.QueryString<string>("SHASIGN");
            string queryString = HttpContext.Request.QueryString.ToString();
            // Request.QueryString renders with a leading '?', and skipping past it leaves
            // "a=1&b=2". If there is no '?', IndexOf returns -1 and the whole string is kept.
            queryString = queryString.Substring(queryString.IndexOf('?') + 1);
            // Load settings for a chosen store scope
            var storeScope = _storeContext.ActiveStoreScopeConfiguration;

            PostfinancePaymentSettings postfinancePaymentSettings = _settingService.LoadSetting<PostfinancePaymentSettings>(storeScope);
            // Secret_Return, not Secret, is the value mixed into the verification hash.
            string secret = postfinancePaymentSettings.Secret_Return;

            //url prepare for hash check
            List<string> keylist = new List<string>();
           
            bool isCompleted = false;
            // authorized (5) or pending (51, 91): the order is neither paid nor cancelled
            bool isPending = false;

            //List to store Parameters
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // split the params by the '&' sign
            string[] parameterPairs = queryString.Split('&');
            //split each name value pair by the '=' sign
            foreach (string s in parameterPairs)
            {
                _logger.Error("xxxxxxxxxxxxxxReturn parameters from Postfinance: ", new NopException(s));
                string[] nameValue = s.Split('=');

                // Dictionary.Add throws ArgumentException when a key repeats, so a repeated
                // parameter ends the request with an exception. A pair without '=' is stored with
                // an empty value.
                dict.Add(nameValue[0], nameValue.Length > 1 ? nameValue[1] : "");
            }

            foreach (KeyValuePair<string, string> kvp in dict)
            {
                string key = kvp.Key;
                string value = kvp.Value;
                //The SHASIGN parameter ends the parameters used for Sha checking
                if (key != null)
                {
                    // The SHASIGN test ignores case, but the STATUS tests below match the key
                    // exactly. A key sent as "status" still goes into the hash but sets neither
                    // flag. Pairs enumerated after SHASIGN are left out of the hash.
                    if (key.ToUpper() == "SHASIGN")
                        break;
                    if (key == "STATUS" && value == "9") isCompleted = true;
                    if (key == "STATUS" && (value == "5" || value == "51" || value == "91")) isPending = true;
                    // Keys are upper-cased and values URL-decoded before hashing. Empty values are
                    // kept as "KEY=".
                    keylist.Add(key.ToUpper() + "=" + WebUtility.UrlDecode(value));
                }
            }
            // Sorting with the default string comparer makes the hash input independent of the
            // order in which the parameters arrived.
            keylist.Sort();
            // Creates the hash from the list
            StringBuilder checkstring = new StringBuilder();
            // The secret follows every pair, not just the last one. For example, ORDERID=12 and
            // STATUS=9 with secret s give "ORDERID=12sSTATUS=9s".
            foreach (string param in keylist)
            {
                checkstring.Append(param);
                checkstring.Append(secret);
            }
            if (HashEquals(CalculateSha1(checkstring.ToString(), Encoding.Default), postedHash))
            {
                Order order = _orderService.GetOrderById(orderID);
                // With status 9 and an order that can be marked paid, the order is marked paid.
                // With status 9 and an order that cannot, nothing changes, because the else branch
                // requires !isCompleted. Status 5, 51 or 91 changes nothing. Any other status
                // cancels the order with notification.
                if (_orderProcessingService.CanMarkOrderAsPaid(order) && isCompleted) _orderProcessingService.MarkOrderAsPaid(order);
                else if (!isCompleted && !isPending) _orderProcessingService.CancelOrder(order, true);
            }
            return RedirectToRoute("CheckoutCompleted", new { orderId = orderID });            
        }

        /// <summary>
        /// FixedTimeEquals takes the same time no matter where the byte arrays first differ, and it
        /// returns false when their lengths differ. The comparison is case-sensitive, so the posted
        /// hash has to be upper-case hex like CalculateSha1's output.
        /// </summary>
        private static bool HashEquals(string expected, string actual)
        {
            if (expected == null || actual == null)
                return false;
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }

        /// <summary>
        /// Hashes the encoded text with SHA-1 and returns the 20-byte digest as 40 upper-case hex
        /// characters. BitConverter produces "AB-CD-…", and the dashes are then removed.
        /// </summary>
        private static string CalculateSha1(string text, Encoding enc)
        {
            byte[] buffer = enc.GetBytes(text);
            SHA1CryptoServiceProvider cryptoTransformSha1 = new SHA1CryptoServiceProvider();
            return BitConverter.ToString(
                cryptoTransformSha1.ComputeHash(buffer)).Replace("-", "");
        }

        /// <summary>
        /// Runs a one-item search for the current customer in the current store. If it finds an
        /// order, the customer is sent to that order's details; otherwise to the home page.
        /// </summary>
        public ActionResult CancelOrder()
        {
            var order = _orderService.SearchOrders(storeId: _storeContext.CurrentStore.Id,
                customerId: _workContext.CurrentCustomer.Id, pageSize: 1)
                .FirstOrDefault();
            if (order != null)
                return RedirectToRoute("OrderDetails", new { orderId = order.Id });

            return RedirectToRoute("HomePage");
        }
        #endregion
    }
}
