/*
 * Builds the web host, registers the adaptor's services, and routes everything under /arcgis to
 * controllers, then starts serving. Logging goes through Serilog, set up from configuration before
 * anything else logs. Inside the /arcgis branch the order is fixed: the exception handler,
 * synchronous body access, WebSocket acceptance, routing, then certificate authentication, then
 * endpoints. The two catch-all routes share one template, so the portal route is tried first and
 * takes over only while a portal registration exists; otherwise requests fall through to the
 * server controller. The framework manager is initialized once, after the container is built and
 * before the server starts listening.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Logger;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework.Implementation;
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Localization;
using Serilog;
using System.Net;
using System.Security.Cryptography.X509Certificates;

// The adaptor: serves under /arcgis and forwards to the machines of the site it is registered
// with. Settings: ConfigFilePath (WebAdaptor.config), LogFile, LogLevel, and Kestrel's own.
var builder = WebApplication.CreateBuilder(args);
WebAdaptorLogger.Configure(builder.Configuration);
builder.Logging.ClearProviders().AddSerilog();
// With AllowCertificate, Kestrel asks an HTTPS client for a certificate, but a request without one
// still goes through.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ClientCertificateMode = ClientCertificateMode.AllowCertificate));

builder.Services.AddLocalization();
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<IWebAdaptorCache, WebAdaptorCache>();
// Redirects and cookies pass through to the client as they came.
builder.Services.AddHttpClient("webadaptor").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None });
builder.Services.AddScoped<RequestFilter>();
builder.Services.AddSingleton<IWebAdaptorHttpUtil, WebAdaptorHttpUtil>();
// The configuration service is built by a factory so that ConfigFilePath can come from the host's
// configuration, with WebAdaptorConstants.WEBADAPTOR_CONFIG as the fallback.
builder.Services.AddSingleton<IWebAdaptorConfigurationService>(services => new WebAdaptorConfigurationService(services.GetRequiredService<IWebAdaptorHttpUtil>(), services.GetRequiredService<IStringLocalizerFactory>())
{
    ConfigFilePath = builder.Configuration["ConfigFilePath"] ?? WebAdaptorConstants.WEBADAPTOR_CONFIG
});
builder.Services.AddSingleton<IWebAdaptorRoleManager, WebAdaptorRoleManager>();
builder.Services.AddScoped<IWebAdaptorRequestManager, WebAdaptorRequestManager>();
// The portal request manager is a second WebAdaptorRequestManager, built with true for its
// constructor's bool argument.
builder.Services.AddScoped<IWebAdaptorPortalRequestManager>(services => ActivatorUtilities.CreateInstance<WebAdaptorRequestManager>(services, true));
// Transient, so each WebSocket connection gets its own manager; the manager keeps per-connection
// state in fields.
builder.Services.AddTransient<IWebAdaptorWebSocketManager, WebAdaptorWebSocketManager>();
builder.Services.AddSingleton<IWebAdaptorRegistrationManager, WebAdaptorRegistrationManager>();
builder.Services.AddSingleton<IWebAdaptorFrameworkManager, WebAdaptorFrameworkManager>();
// A client certificate whose chain this machine trusts signs its user in.
builder.Services.AddAuthentication(CertificateAuthenticationDefaults.AuthenticationScheme)
    .AddCertificate(certificate => certificate.RevocationMode = X509RevocationMode.NoCheck);
builder.Services.AddControllersWithViews();

var app = builder.Build();
// Resolved here so that the route constraint shares the same singleton as every request.
var configurationService = app.Services.GetRequiredService<IWebAdaptorConfigurationService>();
// Map moves the /arcgis prefix into PathBase, so routes, filters and the WebSocket relay all see
// paths relative to it.
app.Map(WebAdaptorConstants.URL_SEPARATOR_STRING + WebAdaptorConstants.ApplicationPath, arcgis =>
{
    arcgis.UseExceptionHandler("/error");
    // WebAdaptorRequestManager reads and writes bodies synchronously.
    arcgis.Use((context, next) =>
    {
        context.Features.Get<IHttpBodyControlFeature>().AllowSynchronousIO = true;
        return next(context);
    });
    // WebSockets must be accepted before routing so that the websocket route's controller receives
    // upgrade requests.
    arcgis.UseWebSockets();
    arcgis.UseRouting();
    // Placed after UseRouting and before UseEndpoints, so authentication runs once a route is
    // chosen and before its controller.
    arcgis.UseAuthentication();
    arcgis.UseEndpoints(endpoints =>
    {
        endpoints.MapControllerRoute("register", WebAdaptorConstants.webadaptor, new { controller = "WebAdaptor", action = "Register" });
        endpoints.MapControllerRoute("error", "error", new { controller = "WebAdaptor", action = "Error" });
        endpoints.MapControllerRoute("websocket", "websocket/{**path}", new { controller = "WebSocketRequest", action = "Get" });
        // Same template as the server route below; registered earlier, so it wins whenever its
        // constraint matches.
        endpoints.MapControllerRoute("portal", "{**path}", new { controller = "WebAdaptorPortalRequest", action = "ProcessRequest" },
            new { portal = new PortalRegisteredConstraint(configurationService) });
        // Catch-all for everything else, and for every request while no portal is registered.
        endpoints.MapControllerRoute("server", "{**path}", new { controller = "WebAdaptorRequest", action = "ProcessRequest" });
    });
});
// Must run after Build, because it resolves from the built container, and before Run.
app.Services.GetRequiredService<IWebAdaptorFrameworkManager>().InitializeFramework();
app.Run();

/// <summary>
/// Matches while the adaptor is registered with a portal, so that its requests go to the portal.
/// </summary>
internal class PortalRegisteredConstraint(IWebAdaptorConfigurationService configurationService) : IRouteConstraint
{
    /// <summary>
    /// Ignores the route and its values and reads the live configuration on every request, so a
    /// registration saved at run time redirects traffic without a restart.
    /// </summary>
    public bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
    {
        return !string.IsNullOrEmpty(configurationService.GetCurrentConfig().PortalConfigurations.WaId);
    }
}

public partial class Program
{
}
