// Stand-in for the Nop.* shop host's API (Nop.Core): only the types and members that the plugin uses.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Language WorkingLanguage { get; }
        Customer CurrentCustomer { get; }
    }

    public interface IStoreContext
    {
        Store CurrentStore { get; }
        int ActiveStoreScopeConfiguration { get; }
    }

    public interface IWebHelper
    {
        /// <summary>The store's URL, ending with a slash</summary>
        string GetStoreLocation();
        T QueryString<T>(string name);
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ZipPostalCode { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language
    {
        public string LanguageCulture { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class CurrencySettings : ISettings { }
}

namespace Nop.Core.Domain.Payments
{
    public class PaymentSettings : ISettings { }

    /// <summary>
    /// This stub has only two members. nopCommerce also has Authorized (20), PartiallyRefunded
    /// (35), Refunded (40) and Voided (50), and uses the same numbers as here for Pending and Paid.
    /// </summary>
    public enum PaymentStatus
    {
        Pending = 10,
        Paid = 30
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order
    {
        public int Id { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public decimal OrderTotal { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public Address BillingAddress { get; set; }
    }

    /// <summary>
    /// This stub lacks nopCommerce's Complete (30). The other values carry the same numbers as
    /// there.
    /// </summary>
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Cancelled = 40
    }

    public class ShoppingCartItem { }

    public class ShoppingCartSettings : ISettings { }
}
