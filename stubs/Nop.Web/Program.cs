// Stand-in for the Nop.* shop host: loads the plugin as the host does (descriptor, services, startup,
// controllers and view components, routes, install) and does the host's part with plain pages.
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// the plugin, found by its descriptor
var descriptor = PluginDescriptor.Load(Path.Combine(AppContext.BaseDirectory, "Plugins"));
var pluginAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
var pluginTypes = pluginAssembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract).ToList();
List<T> CreateAll<T>() => pluginTypes.Where(typeof(T).IsAssignableFrom).Select(type => (T)Activator.CreateInstance(type)).ToList();

services.AddSingleton(descriptor);
services.AddHttpContextAccessor();
services.AddSingleton<InMemorySettingService>();
services.AddSingleton<ISettingService>(provider => provider.GetRequiredService<InMemorySettingService>());
services.AddSingleton<ILocalizationService, InMemoryLocalizationService>();
services.AddSingleton<InMemoryOrderService>();
services.AddSingleton<IOrderService>(provider => provider.GetRequiredService<InMemoryOrderService>());
services.AddSingleton<IOrderProcessingService, OrderProcessingService>();
services.AddSingleton<HostContext>();
services.AddSingleton<IWorkContext>(provider => provider.GetRequiredService<HostContext>());
services.AddSingleton<IStoreContext>(provider => provider.GetRequiredService<HostContext>());
services.AddSingleton<IPermissionService>(provider => provider.GetRequiredService<HostContext>());
services.AddSingleton<HostLogger>();
services.AddSingleton<Nop.Services.Logging.ILogger>(provider => provider.GetRequiredService<HostLogger>());
services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<HostLogger>());
services.AddScoped<IWebHelper, WebHelper>();
foreach (var emptyService in new[] { typeof(ICheckoutAttributeParser), typeof(ICurrencyService), typeof(IGenericAttributeService),
    typeof(IOrderTotalCalculationService), typeof(ITaxService), typeof(IPaymentService), typeof(IStoreService) })
    services.AddSingleton(emptyService, new EmptyServices());

// settings are loaded for the current store on each request, so that saved settings reach the next one
foreach (var settingsType in pluginTypes.Concat(typeof(ISettings).Assembly.GetTypes()).Where(type => type.IsClass && typeof(ISettings).IsAssignableFrom(type)))
    services.AddScoped(settingsType, provider => provider.GetRequiredService<InMemorySettingService>()
        .LoadSetting(settingsType, provider.GetRequiredService<IStoreContext>().CurrentStore.Id));
foreach (var paymentMethodType in pluginTypes.Where(typeof(IPaymentMethod).IsAssignableFrom))
    services.AddScoped(typeof(IPaymentMethod), paymentMethodType);

var startups = CreateAll<INopStartup>().OrderBy(startup => startup.Order).ToList();
startups.ForEach(startup => startup.ConfigureServices(services, builder.Configuration));
services.AddControllersWithViews()
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

var app = builder.Build();
startups.ForEach(startup => startup.Configure(app));
foreach (var routeProvider in CreateAll<IRouteProvider>().OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}");
app.MapControllers();

// The plugin is installed on every start, in its own scope so that scoped services resolve.
// nopCommerce installs a plugin once, from the admin plugin list, and keeps it marked as installed
// across restarts.
using (var scope = app.Services.CreateScope())
    ((BasePlugin)scope.ServiceProvider.GetRequiredService<IPaymentMethod>()).Install();

app.Run();
