// Stand-in for the Nop.* shop host's API (Nop.Services): only the types and members that the plugin uses.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;

namespace Nop.Services.Common
{
    public interface IGenericAttributeService { }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        T LoadSetting<T>(int storeId = 0) where T : ISettings, new();
        void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new();
        void DeleteSetting<T>() where T : ISettings, new();
        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void SaveSettingOverridablePerStore<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        void ClearCache();
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService { }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        /// <summary>The text of a resource, or its name where it has none</summary>
        string GetResource(string resourceKey);
        void AddOrUpdatePluginLocaleResource(string resourceName, string resourceValue);
        void DeletePluginLocaleResource(string resourceName);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Orders
{
    public interface ICheckoutAttributeParser { }

    public interface IOrderTotalCalculationService { }

    public interface IOrderService
    {
        Order GetOrderById(int orderId);
        /// <summary>The newest orders first</summary>
        IList<Order> SearchOrders(int storeId = 0, int customerId = 0, int pageSize = int.MaxValue);
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        void MarkOrderAsPaid(Order order);
        void CancelOrder(Order order, bool notifyCustomer);
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService { }

    public interface IPaymentMethod
    {
        ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest);
        void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest);
        bool HidePaymentMethod(IList<ShoppingCartItem> cart);
        decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart);
        CapturePaymentResult Capture(CapturePaymentRequest capturePaymentRequest);
        RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest);
        VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest);
        ProcessPaymentResult ProcessRecurringPayment(ProcessPaymentRequest processPaymentRequest);
        CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest);
        bool CanRePostProcessPayment(Order order);
        IList<string> ValidatePaymentForm(IFormCollection form);
        ProcessPaymentRequest GetPaymentInfo(IFormCollection form);
        string GetPublicViewComponentName();
        string PaymentMethodDescription { get; }
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    /// <summary>
    /// This request is empty here. In nopCommerce it carries the store, the customer, the order
    /// GUID, the order total and custom values.
    /// </summary>
    public class ProcessPaymentRequest { }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest { }

    public class RefundPaymentRequest { }

    public class VoidPaymentRequest { }

    public class CancelRecurringPaymentRequest { }

    /// <summary>The errors that a payment result keeps</summary>
    public abstract class PaymentResult
    {
        public IList<string> Errors { get; } = new List<string>();

        public void AddError(string error) => Errors.Add(error);
    }

    /// <summary>
    /// nopCommerce's ProcessPaymentResult also reports Success, the new payment status and the
    /// gateway's transaction ids. Here a caller can read only Errors.
    /// </summary>
    public class ProcessPaymentResult : PaymentResult { }

    public class CapturePaymentResult : PaymentResult { }

    public class RefundPaymentResult : PaymentResult { }

    public class VoidPaymentResult : PaymentResult { }

    public class CancelRecurringPaymentResult : PaymentResult { }
}

namespace Nop.Services.Plugins
{
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual void Install() { }

        public virtual void Uninstall() { }
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        bool Authorize(PermissionRecord permission);
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManagePaymentMethods = new PermissionRecord { SystemName = "ManagePaymentMethods" };
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService { }
}

namespace Nop.Services.Tax
{
    public interface ITaxService { }
}
