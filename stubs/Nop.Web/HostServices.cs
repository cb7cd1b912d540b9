// Stand-in for the Nop.* shop host: its in-memory services, one store (id 1), one customer (id 1) and one
// working language, with the store scope, language culture and granted permissions taken from configuration.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Web
{
    /// <summary>The plugin's plugin.json, by which the host finds it</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }

        public static PluginDescriptor Load(string pluginsDirectory)
        {
            var file = Directory.GetFiles(pluginsDirectory, "plugin.json", SearchOption.AllDirectories).Single();
            return JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
        }
    }

    /// <summary>Settings stored per setting name and store id; store 0 holds the values for all stores</summary>
    public class InMemorySettingService : ISettingService
    {
        private readonly ConcurrentDictionary<(string Key, int StoreId), string> _settings = new();

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private void SetSetting(string key, object value, int storeId) =>
            _settings[(key, storeId)] = value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);

        public object LoadSetting(Type type, int storeId)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(property => property.CanWrite))
            {
                var key = GetKey(type, property.Name);
                if ((_settings.TryGetValue((key, storeId), out var value) || _settings.TryGetValue((key, 0), out value)) && value != null)
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }
            return settings;
        }

        public T LoadSetting<T>(int storeId = 0) where T : ISettings, new() => (T)LoadSetting(typeof(T), storeId);

        public void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(property => property.CanWrite))
                SetSetting(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public void DeleteSetting<T>() where T : ISettings, new()
        {
            var prefix = GetKey(typeof(T), string.Empty);
            foreach (var key in _settings.Keys.Where(key => key.Key.StartsWith(prefix)))
                _settings.TryRemove(key, out _);
        }

        public bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new() => _settings.ContainsKey((GetKey(keySelector), storeId));

        public void SaveSettingOverridablePerStore<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                SetSetting(GetKey(keySelector), keySelector.Compile()(settings), storeId);
            else
                _settings.TryRemove((GetKey(keySelector), storeId), out _);
        }

        public void ClearCache()
        {
            // nothing is cached
        }
    }

    /// <summary>Locale texts by name, case-insensitive</summary>
    public class InMemoryLocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        public string GetResource(string resourceKey) => _resources.TryGetValue(resourceKey, out var value) ? value : resourceKey;

        public void AddOrUpdatePluginLocaleResource(string resourceName, string resourceValue) => _resources[resourceName] = resourceValue;

        public void DeletePluginLocaleResource(string resourceName) => _resources.TryRemove(resourceName, out _);
    }

    public class InMemoryOrderService : IOrderService
    {
        private readonly ConcurrentDictionary<int, Order> _orders = new();
        private int _lastId;

        public void InsertOrder(Order order)
        {
            order.Id = Interlocked.Increment(ref _lastId);
            _orders[order.Id] = order;
        }

        public Order GetOrderById(int orderId) => _orders.GetValueOrDefault(orderId);

        public IList<Order> SearchOrders(int storeId = 0, int customerId = 0, int pageSize = int.MaxValue) =>
            _orders.Values.Where(order => (storeId == 0 || order.StoreId == storeId) && (customerId == 0 || order.CustomerId == customerId))
                .OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id).Take(pageSize).ToList();
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        /// <summary>
        /// A null order gives false here, whereas nopCommerce throws ArgumentNullException.
        /// nopCommerce also refuses refunded or voided orders, states this stub has no members for.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) =>
            order != null && order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus != PaymentStatus.Paid;

        /// <summary>
        /// This stub makes no check. nopCommerce throws NopException when CanMarkOrderAsPaid is
        /// false, stamps the paid date, adds an order note and then recomputes the order status
        /// instead of always setting Processing.
        /// </summary>
        public void MarkOrderAsPaid(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.OrderStatus = OrderStatus.Processing;
        }

        /// <summary>
        /// notifyCustomer is ignored and only the status changes. nopCommerce first checks that the
        /// order can be cancelled, then adds an order note, returns stock and can email the
        /// customer.
        /// </summary>
        public void CancelOrder(Order order, bool notifyCustomer)
        {
            ArgumentNullException.ThrowIfNull(order);
            order.OrderStatus = OrderStatus.Cancelled;
        }
    }

    /// <summary>The host's one store, customer and language, its store scope and the permissions it grants</summary>
    public class HostContext : IWorkContext, IStoreContext, IPermissionService
    {
        private readonly IConfiguration _configuration;

        public HostContext(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Language WorkingLanguage => new Language { LanguageCulture = _configuration["Host:LanguageCulture"] ?? "en-US" };

        public Customer CurrentCustomer { get; } = new Customer { Id = 1 };

        public Store CurrentStore { get; } = new Store { Id = 1 };

        public int ActiveStoreScopeConfiguration => _configuration.GetValue("Host:StoreScope", 0);

        /// <summary>
        /// This stub grants permissions by system name from configuration, the same for every
        /// customer, and grants ManagePaymentMethods when the key is absent. nopCommerce checks the
        /// permission against the current customer's roles.
        /// </summary>
        public bool Authorize(PermissionRecord permission) =>
            (_configuration["Host:Permissions"] ?? StandardPermissionProvider.ManagePaymentMethods.SystemName)
                .Split(',', StringSplitOptions.TrimEntries).Contains(permission.SystemName);
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public T QueryString<T>(string name)
        {
            var value = _httpContextAccessor.HttpContext.Request.Query[name].ToString();
            return string.IsNullOrEmpty(value) ? default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }

    /// <summary>Writes the plugin's log entries and notifications to the host's log</summary>
    public class HostLogger : Nop.Services.Logging.ILogger, INotificationService
    {
        private readonly ILogger<HostLogger> _logger;

        public HostLogger(ILogger<HostLogger> logger)
        {
            _logger = logger;
        }

        public void Error(string message, Exception exception = null) => _logger.LogError(exception, "{Message}", message);

        /// <summary>
        /// Notifications are only logged here, and encode is ignored. nopCommerce queues them to be
        /// shown on the next page the user sees.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => _logger.LogInformation("{Message}", message);
    }

    /// <summary>The services that the plugin only injects</summary>
    public class EmptyServices : ICheckoutAttributeParser, ICurrencyService, IGenericAttributeService,
        IOrderTotalCalculationService, ITaxService, IPaymentService, IStoreService
    {
    }
}
