/*
 * An MVC action filter that blocks requests for the back end's administrative path before any
 * forwarding happens. It reads the live configuration on every request: when admin access is off,
 * it picks the portal's admin endpoint if a portal is registered and the server's otherwise, and
 * answers a match with a 403 carrying a localized message.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Localization;
using System;
using System.Reflection;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security
{
    /// <summary>
    /// Refuses, with 403 and a localized message, the requests for the back end's administrative
    /// endpoints (/admin under a server-type component, /portaladmin under a portal) unless
    /// WebAdaptor.config turns administrative access on.
    /// </summary>
    public class RequestFilter : IActionFilter
    {
        private readonly IWebAdaptorConfigurationService _configurationService;
        private readonly IStringLocalizer _localizer;

        public RequestFilter(IWebAdaptorConfigurationService configurationService, IStringLocalizerFactory factory)
        {
            _configurationService = configurationService;
            _localizer = factory.Create(nameof(WebAdaptorResource), typeof(WebAdaptorResource).GetTypeInfo().Assembly.GetName().Name);
        }

        /// <summary>
        /// Only one endpoint is guarded, chosen by whether a portal id is set.
        /// </summary>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            var config = _configurationService.GetCurrentConfig();
            if (config.EnableAdminAccess)
            {
                return;
            }
            bool isPortal = !string.IsNullOrEmpty(config.PortalConfigurations.WaId);
            string endpoint = isPortal ? WASecurityConstants.portalAdminEndpoint : WebAdaptorConstants.adminEndpoint;
            // The path is relative to /arcgis and is compared by whole segments, ignoring case, so
            // a longer segment that merely begins with the endpoint does not match.
            if (context.HttpContext.Request.Path.StartsWithSegments(endpoint, StringComparison.OrdinalIgnoreCase))
            {
                string message = _localizer[isPortal ? WebAdaptorConstants.wa_portaladminOperationsNotAllowed : WebAdaptorConstants.wa_adminOperationsNotAllowed];
                // Setting Result stops the action from running, so nothing is forwarded.
                context.Result = new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = message };
            }
        }

        /// <summary>
        /// Nothing is needed after the action runs.
        /// </summary>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
