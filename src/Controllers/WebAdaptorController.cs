using ESRI.ArcGIS.WebAdaptor.Models;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace ESRI.ArcGIS.WebAdaptor.Controllers
{
    /// <summary>
    /// Registers the adaptor with a back-end site, and shows the error page.
    /// </summary>
    public class WebAdaptorController : Controller
    {
        private readonly IWebAdaptorRegistrationManager _registrationManager;
        private readonly IWebAdaptorFrameworkManager _frameworkManager;
        private readonly IStringLocalizer _localizer;

        public WebAdaptorController(IWebAdaptorRegistrationManager registrationManager, IWebAdaptorFrameworkManager frameworkManager, IStringLocalizerFactory factory)
        {
            _registrationManager = registrationManager;
            _frameworkManager = frameworkManager;
            _localizer = factory.Create(nameof(WebAdaptorResource), typeof(WebAdaptorResource).GetTypeInfo().Assembly.GetName().Name);
        }

        /// <summary>
        /// Registers with the component named by the form field component, with a fresh RSA key
        /// pair for the shared key, then starts forwarding to it. Answers the back end's reply
        /// without the shared key.
        /// </summary>
        [HttpPost]
        public IActionResult Register(string component, string url, string username, string password, string reindex)
        {
            WASupportedComponent supportedComponent = component.ToWASupportedComponent();
            if (supportedComponent == WASupportedComponent.None)
            {
                throw new Exception(WebAdaptorConstants.wa_config_server_or_portal);
            }
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                throw new Exception(WebAdaptorConstants.waConfigError1);
            }
            using var rsa = RSA.Create(WebAdaptorConstants.DEFAULT_RSA_KEY_SIZE);
            var waRequest = new WARequest
            {
                _componentStr = component,
                _component = supportedComponent,
                _componentUrl = url.TrimEnd(WebAdaptorConstants.URL_SEPARATOR),
                _username = username,
                _password = password,
                _reindex = reindex,
                _privateKey = rsa.ExportParameters(true)
            };
            JObject result = _registrationManager.Register(waRequest, HttpContext);
            _frameworkManager.InitializeFramework();
            result.Remove("sharedKey");
            return Content(result.ToString(), WebAdaptorConstants.MEDIA_TYPE_JSON);
        }

        /// <summary>
        /// The page for an exception that a request or the registration threw; a message that is
        /// a resource key is localized.
        /// </summary>
        public IActionResult Error()
        {
            string message = HttpContext.Features.Get<IExceptionHandlerFeature>()?.Error.Message ?? string.Empty;
            LocalizedString localizedMessage = _localizer[message];
            Response.StatusCode = StatusCodes.Status500InternalServerError;
            return View(new ErrorViewModel
            {
                Title = _localizer[WebAdaptorConstants.wa_application_error],
                ErrorMessage = localizedMessage.ResourceNotFound ? message : localizedMessage.Value,
                HelpLink = WebAdaptorConstants.HELP_PREFIX + WebAdaptorVersionManager.GetMajorAndMinorVersion() + WebAdaptorConstants.HELP_SUFFIX
            });
        }
    }
}
