/*
 * Starts the network share connector web service. It builds the settings sources, registers
 * options, authentication, the access policy and the business services, then sets up the request
 * pipeline and runs. Settings come from the defaults with the component files layered on top and
 * read again when they change, and every options section is served from that one manager. Two
 * static hooks are set between Build and Run so that code outside dependency injection can reach
 * the container and the current request. Middleware order matters: authentication comes before
 * authorization, and both come before the connector root step and the controllers.
 */
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Middleware;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.Libraries.Filters;
using MeldaRix.Stubs.WindowsSignIn;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// The zone's settings, as the CLI reads them: defaults, then the component settings files, read
// again when they change.
var optionsManager = new SzcConfigurationManager(new ConfigurationManager(), true);
// Defaults are added before the component files because later configuration sources override
// earlier ones, so a key missing from a file keeps its default.
optionsManager.AddDefaultConfiguration().AddComponentStorage<ComponentOptionsBase>(Product.V6, reloadOnChange: true);
// AddComponentOptions resolves this manager for every section, including sections whose type name
// ends in State, unless an IStateManager is registered.
services.AddSingleton<IOptionsManager>(optionsManager);
services.AddComponentOptions(Product.V6);

services.AddHttpContextAccessor();
// The OData models are written as they are named, each as its run-time type (Folder or File).
services.AddControllers(o => o.Filters.Add<SaveConnectorRootsFilter>())
    .AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver());
services.AddAuthentication(WindowsSignInHandler.SchemeName).AddCookie().AddWindowsSignIn();
// Policies.Cookie accepts a user authenticated by either the cookie scheme or the Windows sign-in
// scheme, and CifsAuthorizeAttribute names this policy.
services.AddAuthorization(o => o.AddPolicy(Policies.Cookie, p => p
    .AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme, WindowsSignInHandler.SchemeName)
    .RequireAuthenticatedUser()));
services.AddHttpClient(CifsConstants.CicoHttpClientName);

services.AddSingleton<IHttpContextWrapper, HttpContextWrapper>();
services.AddSingleton<IAuthService, AuthService>();
services.AddScoped<IAuth, Auth>();
services.AddSingleton<IInputParameterValidator, InputParameterValidator>();
services.AddSingleton<IConnectorEventHandler, ConnectorEventHandler>();
services.AddSingleton<IMeldaRixClientFactory, MeldaRixClientFactory>();
services.AddSingleton<IFileManager, FileManager>();
services.AddSingleton<IFileUtility, FileUtilityWrapper>();
services.AddSingleton<IOnPremise, OnPremiseWrapper>();
services.AddSingleton<IPermissionHelper, PermissionHelper>();
services.AddSingleton<ICicoUtility, CicoUtility>();
services.AddSingleton<IUploaderFactory, UploaderFactory>();
services.AddScoped<INetworkShareSerializer, NetworkShareSerializer>();
services.AddScoped<IFileLockEnumeration, FileLockEnumeration>();
services.AddScoped<ICicoApiClient, CicoApiClient>();
services.AddScoped<ICicoService, CicoService>();
services.AddScoped<ICicoEventHandler, CicoEventHandler>();
// Lazy defers resolving the event handler, from the same scope, until Value is first read.
services.AddScoped(sp => new Lazy<ICicoEventHandler>(sp.GetRequiredService<ICicoEventHandler>));
services.AddScoped<IUserUtil, UserUtil>();
services.AddScoped<IItemService, ItemService>();
services.AddScoped<ICapabilitiesService, CapabilitiesService>();
services.AddScoped<IStreamingUploadService>(sp => new StreamingUploadService(sp.GetRequiredService<ICicoService>()));
services.AddScoped<IStreamedUploadHandler, StreamedUploadHandler>();
services.AddScoped<IThreadedUploadService, ThreadedUploadService>();

var app = builder.Build();
// FeatureFilterAttribute reads its settings through V6Config.Get, which needs this provider set
// before the first request.
V6Config.SetServiceProvider(app.Services);
// ApiResult.PartialContent reads the request's Range header through this static accessor.
HttpContextWrapper.Accessor = app.Services.GetRequiredService<IHttpContextAccessor>();

// Registered first so that it wraps every later step of the pipeline.
app.UseODataExceptions();
// Runs before routing so routes are matched on the overridden method.
app.UseMethodOverride();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseConnectorRoot();
app.MapControllers();
app.Run();

/// <summary>The web service's entry point, named for the test host.</summary>
public partial class Program
{
}
