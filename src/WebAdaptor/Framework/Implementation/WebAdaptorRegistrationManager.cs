/*
 * Registers this web adaptor with a back-end server component or with a portal through their admin
 * REST endpoints, then writes the returned ID, shared key, ports and machine list into the stored
 * configuration and saves it. Register picks the server or portal path from the request's
 * component. Both paths follow the same steps: resolve the adaptor's own URL, obtain a token,
 * compare the component's version with this adaptor's version, post the registration, read the ID
 * and shared key from the reply, and save the config. The portal path also sets identifying
 * headers on the shared HTTP helper, and Register always removes them afterwards. When the plain
 * token request fails, the server token helpers retry with credentials encrypted under the
 * server's RSA public key.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    /// <summary>
    /// Keeps no per-registration state in fields. Each registration reads the current config,
    /// changes it and saves it again. The injected HTTP helper is the one object whose state
    /// changes during a call, through the portal request headers.
    /// </summary>
    public class WebAdaptorRegistrationManager : IWebAdaptorRegistrationManager
    {
        #region IWebAdaptorRegistrationManager implementation
        /// <summary>
        /// Builds two localizers from the resource types' simple names and their assembly names.
        /// _localizer supplies most exception and error text, and _logsLocalizer supplies most log
        /// lines.
        /// </summary>
        public WebAdaptorRegistrationManager(IWebAdaptorConfigurationService configurationService, IWebAdaptorHttpUtil httpUtil, IStringLocalizerFactory factory)
        {
            _configurationService = configurationService;
            _httpUtil = httpUtil;
            var type = typeof(WebAdaptorResource);
            var logsType = typeof(WebAdaptorLogsResource);
            var assemblyName = new System.Reflection.AssemblyName(type.GetTypeInfo().Assembly.FullName);
            var logsAssemblyName = new System.Reflection.AssemblyName(logsType.GetTypeInfo().Assembly.FullName);
            _localizer = factory.Create(nameof(WebAdaptorResource), assemblyName.Name);
            _logsLocalizer = factory.Create(nameof(WebAdaptorLogsResource), logsAssemblyName.Name);
        }

        /// <summary>
        /// Entry point for all registrations. Portal requests go to RegisterPortal and every other
        /// component goes to RegisterAGS. Exceptions from either path reach the caller unchanged.
        /// </summary>
        public JObject Register(WARequest waRequest, HttpContext context)
        {
            JObject registrationJsonResult;
            if (waRequest._component == WASupportedComponent.Portal)
            {
                try
                {
                    registrationJsonResult = RegisterPortal(waRequest, context);
                }
                finally
                {
                    // RegisterPortal puts these two headers on the shared HTTP helper before its
                    // calls. The finally block removes them whether the portal registration
                    // succeeds or throws, so they do not stay set after this call.
                    RemovePortalRequestHeaders(new List<string> { "portalWebAdaptorID", "Referer" });
                }
            }
            else
                registrationJsonResult = RegisterAGS(waRequest, context);
            return registrationJsonResult;
        }
        #endregion

        #region Non interface methods
        /// <summary>
        /// Server-side registration. It needs waRequest._privateKey to be filled before the call,
        /// because its public half is sent to the server and its private half decrypts the returned
        /// shared key. The config is changed and saved only after the server reports success.
        /// </summary>
        private JObject RegisterAGS(WARequest waRequest, HttpContext context)
        {
            WebAdaptorConfig waConfig = _configurationService.GetCurrentConfig();
            //The public key used for encrypting the shared key
            string modulus = waRequest._privateKey.Modulus.BytesToHexStr();
            string exponent = waRequest._privateKey.Exponent.BytesToHexStr();

            // Monitor registrations use different error text, a different version rule, and keep
            // the shared key exactly as the server returns it.
            bool isMonitorRegistration = waRequest._component == WASupportedComponent.ArcGISMonitor;

            Uri webAdaptorUri;
            try
            {
                // The adaptor's own URL comes from the incoming request. If it cannot be built or
                // parsed, the failure is rethrown as a component-specific registration error that
                // wraps the original exception.
                waRequest._webAdaptorUrl = WebAdaptorUtil.GetWebAdaptorUrl(context); //fetch webadaptor url
                webAdaptorUri = new Uri(waRequest._webAdaptorUrl);
            }
            catch (Exception e)
            {
                string errMsg = isMonitorRegistration
                ? _localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]
                : string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure],
                WebAdaptorUtil.GetComponentName(waRequest._component));
                throw new Exception(errMsg, e);
            }
            // These defaults are stored on the request before a token is requested, because
            // GetAdminToken uses _httpsPort when it moves an http component URL to https.
            waRequest._httpPort = WebAdaptorUtil.GetComponentHttpPort(waRequest._component); //Default HTTP port for the component
            waRequest._httpsPort = WebAdaptorUtil.GetComponentHttpsPort(waRequest._component); //Dfault HTTPS port for the component

            //get token for communicating with the server
            String token = GetAdminToken(waRequest);
            // GetAdminToken returns an empty string when the URL, username or password is missing.
            // Registration cannot go on without a token, so this is treated as a failure.
            if (string.IsNullOrEmpty(token))
            {
                LOGGER.LogError(_localizer[WebAdaptorResource.wa_getAdminTokenFailure]);
                var errMsg = isMonitorRegistration
                ? _localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]
                : string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure],
                WebAdaptorUtil.GetComponentName(waRequest._component));
                throw new Exception(string.Format(errMsg,
                    WebAdaptorUtil.GetComponentName(waRequest._component)));
            }

            //Compare versions if admin info returns it.
            //version comparison is between WA and component.
            string waContextUrl = waRequest._componentUrl;
            var serverWAVersion = GetServerVersion(waContextUrl, token);
            // An empty version from the info endpoint leaves serverVersion null, and both version
            // checks below are skipped. A non-empty string that Version cannot parse throws here
            // and leaves this method.
            var serverVersion = string.IsNullOrEmpty(serverWAVersion) ? null : new Version(serverWAVersion);

            // Comparing WA version across machines for Monitor.
            if (serverVersion != null && waRequest._component == WASupportedComponent.ArcGISMonitor
                && (serverVersion.Major != 2025 || serverVersion.Minor != 0))
            {
                // For Monitor, only the major and minor parts are checked against one fixed pair.
                // A build or revision difference does not block registration.
                LOGGER.LogError(_localizer[WebAdaptorResource.wa_versionmismatch_monitor]);
                throw new Exception(_localizer[WebAdaptorResource.wa_versionmismatch_monitor]);
            }

            // Comparing AGS WA versions with Admin version.
            if (serverVersion != null && waRequest._component != WASupportedComponent.ArcGISMonitor
                && serverVersion != WebAdaptorVersionManager.GetCurrentVersion())
            {
                LOGGER.LogError(string.Format(_localizer[WebAdaptorResource.wa_versionmismatch], WebAdaptorUtil.GetComponentName(waRequest._component), WebAdaptorUtil.GetComponentName(waRequest._component)));
                throw new Exception(string.Format(_localizer[WebAdaptorResource.wa_versionmismatch], WebAdaptorUtil.GetComponentName(waRequest._component), WebAdaptorUtil.GetComponentName(waRequest._component)));
            }

            //
            // get the machine ip address. Register WebAdaptor
            //
            string machineIPv4 = WebAdaptorUtil.GetIPv4Address();
            // Any earlier registration of this URL from this machine IP is removed first. A
            // failure here is only logged, so registration still proceeds.
            try
            {
                //Check if WA already registered if it is then attempt to unregister it before registering it again
                if (UnRegisterWebAdaptor(waRequest, token, machineIPv4))
                    LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_unreg_wa]);
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorLogsResource.wa_logging_unregwa_fail]);
            }

            // The registration endpoint is built from the component URL as entered, without the
            // scheme or port changes that the token request may apply.
            string url = waRequest._componentUrl + "/arcgis/admin/system/webadaptors/register";

            // machineName and machineIP identify this host. UnRegisterWebAdaptor matches earlier
            // entries by the same URL and IP.
            string postParams = string.Format("webAdaptorURL={0}&machineName={1}&machineIP={2}&f=json&token={3}&publicKey={4}&modulus={5}",
                waRequest._webAdaptorUrl,
                System.Environment.MachineName,
                machineIPv4,
                token,
                exponent,
                modulus);

            //API needs HTTPSPort always
            if (webAdaptorUri.Scheme.StartsWith(Uri.UriSchemeHttps))
            {
                postParams += "&httpPort=-1&httpsPort=" + webAdaptorUri.Port;
            }
            else
            {
                postParams += "&httpsPort=-1&httpPort=" + webAdaptorUri.Port;
            }

            JObject registrationJsonResult;
            string strRegistrationJsonResult;
            try
            {
                HttpStatusCode statusCode;
                // The raw reply is parsed here, so a non-JSON body throws inside this try and
                // becomes a registration error.
                strRegistrationJsonResult = _httpUtil.SendPostRequest<string>(url, postParams, out statusCode);
                registrationJsonResult = JObject.Parse(strRegistrationJsonResult);
                // The debug log is written from a copy with sharedKey removed. The original object
                // keeps the key, which is read further down.
                var loggedResult = (JObject)registrationJsonResult.DeepClone();
                loggedResult.Remove("sharedKey");
                LOGGER.LogDebug("{registrationJsonResult}",
                    loggedResult.ToString(Formatting.Indented));

            }
            catch (Exception e)
            {
                string errMsg = isMonitorRegistration
                ? _localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]
                : string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure],
                WebAdaptorUtil.GetComponentName(waRequest._component));
                LOGGER.LogError(e, errMsg);
                throw new Exception(errMsg, e);
            }

            // GetWebAdaptorId throws unless the reply has status "success" and a webAdaptor object
            // with an id. It therefore also acts as the success check before the shared key is
            // read.
            waConfig.ServerConfigurations.WaId = GetWebAdaptorId(registrationJsonResult, waRequest._component);
            if (!registrationJsonResult.TryGetString("sharedKey", out var encryptedSharedKey))
            {
                var errMsg = isMonitorRegistration
                ? _localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]
                : string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure],
                WebAdaptorUtil.GetComponentName(waRequest._component));
                throw new Exception(errMsg);
            }

            // Monitor returns the shared key in a form that is stored directly. Other components
            // return it RSA-encrypted as hex, and Decrypt turns it into plain text with the
            // request's private key.
            waConfig.ServerConfigurations._sharedKeyPlainText = waRequest._component != WASupportedComponent.ArcGISMonitor ?
                Decrypt(encryptedSharedKey, waRequest._privateKey) : encryptedSharedKey;

            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_wa_id] + waConfig.ServerConfigurations.WaId);

            // Ports and protocol come from the reply. Missing or negative ports fall back to the
            // component defaults, and a missing protocol falls back to "HTTP".
            GetServerHttpContextFromJson(registrationJsonResult, waRequest._component, out int? httpPort, out int? httpsPort, out string protocol); //HTTP sever context
            waConfig.ServerConfigurations.HttpPort = httpPort;
            waConfig.ServerConfigurations.HttpsPort = httpsPort;
            waConfig.ServerConfigurations.Protocol = protocol;

            LOGGER.LogInformation(_logsLocalizer[WebAdaptorLogsResource.wa_logging_reg_success]);

            // These fields are filled before waConfig is passed to GetServerMachines and
            // SaveConfig, so both receive the new registration data.
            waConfig.ServerConfigurations.Url = waRequest._componentUrl;
            waConfig.ServerConfigurations.Component = waRequest._componentStr;
            waConfig.ServerConfigurations.Nodes = _configurationService.GetServerMachines(waConfig, register: true, out _, out _); //list of machines
            //Store the config file for access later
            _configurationService.SaveConfig(waConfig, true);
            return registrationJsonResult;
        }

        /// <summary>
        /// Portal-side registration. It sets request headers on the shared HTTP helper, and
        /// Register removes them afterwards. The shared key is stored without decryption, and the
        /// configured ports are reset to the portal defaults after success.
        /// </summary>
        private JObject RegisterPortal(WARequest waRequest, HttpContext context)
        {
            WebAdaptorConfig waConfig = _configurationService.GetCurrentConfig();
            Uri waUri;
            string hostedServiceGuid;
            try
            {
                //fetch webadaptor url
                waRequest._webAdaptorUrl = WebAdaptorUtil.GetPortalWebAdaptorUrl(context, waConfig.PortalConfigurations.EnableDefaultPortValidation, out hostedServiceGuid);

                // hostedServiceGuid is set by the URL lookup above and is used later when the port
                // fields of the registration request are built.
                waUri = new Uri(waRequest._webAdaptorUrl);

                // These headers go on every later request the helper sends during this
                // registration, including the token, listing and register calls.
                const string keyWebAdaptorID = "portalWebAdaptorID";
                var registrationTokenHeaders = new Dictionary<string, string>()
                {
                    {keyWebAdaptorID, WebAdaptorUtil.GetFQDN()},
                    {"Referer", waRequest._webAdaptorUrl}
                };

                SetPortalRequestHeaders(registrationTokenHeaders);
            }
            catch (Exception e)
            {
                throw new Exception(_localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure], e);
            }

            // A null or non-positive configured port falls back to the default. A null HttpsPort
            // makes the comparison false, so the constant is used.
            waRequest._httpsPort = waConfig.PortalConfigurations.HttpsPort > 0 ? waConfig.PortalConfigurations.HttpsPort.Value : WebAdaptorConstants.DEFAULT_PORTAL_HTTPS_PORT; //Default HTTPS port for the portal
            waRequest._httpPort = waConfig.PortalConfigurations.HttpPort > 0 ? waConfig.PortalConfigurations.HttpPort.Value : WebAdaptorConstants.DEFAULT_PORTAL_HTTP_PORT; //Dfault HTTP port for the portal

            //get token for communicating with the server
            String token = GetPortalToken(waRequest);
            // GetPortalToken returns an empty string when credentials are missing. The caller
            // treats a null or empty token the same way.
            if (String.IsNullOrEmpty(token))
            {
                LOGGER.LogError(this._localizer[WebAdaptorResource.wa_getPortalAdminTokenFailure]);
                throw new Exception(this._localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure]);
            }

            // Portal Compare versions if admin info returns it.
            var serverWAVersion = GetPortalVersion(waRequest._componentUrl, token);
            // The portal version is fetched without a try block, so request failures leave the
            // method at this point. An empty version skips the check.
            var serverVersion = string.IsNullOrEmpty(serverWAVersion) ? null : new Version(serverWAVersion);

            // Comparing Portal WA versions with Admin version.
            if (serverVersion != null && serverVersion != WebAdaptorVersionManager.GetCurrentVersion())
            {
                // The portal version must equal this adaptor's version exactly.
                throw new Exception(WebAdaptorResource.wa_portalversionmismatch);
            }

            //get the machine ip address
            string machineIPv4 = WebAdaptorUtil.GetIPv4Address();
            // count becomes the number of adaptors the portal already lists. If the listing call
            // fails it stays 0 and the web-context check below is skipped.
            int count = 0;
            JObject webAdaptors = null;
            try
            {
                webAdaptors = GetPortalRegisteredWebAdaptors(waRequest._componentUrl, token);
                if (webAdaptors.TryGetArray("webAdaptors", out var webAdaptorList))
                {
                    count = webAdaptorList.Count;
                }
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorLogsResource.wa_logging_getwalist_fail]);
            }

            //check if WA already registered
            try
            {
                // If this adaptor's URL is already in the list, it is not counted as another
                // adaptor. Failures here are only logged.
                var webAdaptorRegistered = CheckPortalWebAdaptorRegistered(waUri.ToString(), webAdaptors);
                if (webAdaptorRegistered == true) count--;
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorLogsResource.wa_logging_unreg_wa]);
            }

            //Check WebContextURL is configured in portal if there is more than one portal webadapotor
            if (count > 0)
            {
                // This check runs only when another adaptor is registered. For example, two listed
                // adaptors where one is this URL give count 1, so a web context URL is required. A
                // list holding only this URL gives 0, and the check is skipped.
                string portalWebContextURL = _configurationService.GetPortalWebContextUrl(waRequest._componentUrl, token);
                if (portalWebContextURL == null || portalWebContextURL.Length == 0)
                {
                    LOGGER.LogInformation(_localizer[WebAdaptorResource.wa_portal_not_configured_wacontexturl]);
                    throw new Exception("WebContextUrlNotConfigured");
                }
            }

            // The reindex flag is sent inverted: "true" becomes "false" and "false" becomes
            // "true". A null value, or any other value, is sent unchanged.
            if (waRequest._reindex != null && waRequest._reindex == "true")
                waRequest._reindex = "false";
            else if (waRequest._reindex != null && waRequest._reindex == "false")
                waRequest._reindex = "true";

            //API to register webadaptor
            string urlPortal = waRequest._componentUrl + "/arcgis/portaladmin/system/webadaptors/register";

            // The token and the inverted reindex flag are sent with the URL and machine identity.
            string postParams = string.Format("webAdaptorURL={0}&machineName={1}&machineIP={2}&f=json&token={3}&reindex={4}",
            waRequest._webAdaptorUrl,
            System.Environment.MachineName,
            machineIPv4,
            token,
            waRequest._reindex);

            //API needs HTTPSPort always
            if (waUri.Scheme.StartsWith(Uri.UriSchemeHttps))
            {
                // The inactive scheme gets a fixed standard port. The active one gets
                // hostedServiceGuid when the URL lookup produced one, and otherwise the default
                // port constant.
                postParams += "&httpPort=80" + "&httpsPort=" + (string.IsNullOrEmpty(hostedServiceGuid) ? (object)WebAdaptorConstants.DEFAULTPORT_HTTPS : hostedServiceGuid);
            }
            else
            {
                postParams += "&httpsPort=443" + "&httpPort=" + (string.IsNullOrEmpty(hostedServiceGuid) ? (object)WebAdaptorConstants.DEFAULTPORT_HTTP : hostedServiceGuid);
            }

            JObject registrationJsonResult;
            string strRegistrationJsonResult;
            try
            {
                // Use the one from localhost for registration in case the url from 
                // the config had been changed to a private host name
                var portalUri = new UriBuilder(urlPortal);
                // Only the scheme and port are replaced. The host and path from the component URL
                // are kept, so the post always goes over HTTPS to the default portal port.
                portalUri.Scheme = Uri.UriSchemeHttps;
                portalUri.Port = WebAdaptorConstants.DEFAULT_PORTAL_HTTPS_PORT;
                HttpStatusCode statusCode;
                strRegistrationJsonResult = _httpUtil.SendPostRequest<string>(portalUri.ToString(), postParams, out statusCode);
                registrationJsonResult = JObject.Parse(strRegistrationJsonResult);
                var loggedResult = (JObject)registrationJsonResult.DeepClone();
                loggedResult.Remove("sharedKey");
                LOGGER.LogDebug("{registrationJsonResult}",
                    loggedResult.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                LOGGER.LogError(e, _logsLocalizer[WebAdaptorLogsResource.wa_portalRegisterWebAdaptorFailure]);
                throw new Exception(_localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure]);
            }

            // GetWebAdaptorId throws on a non-success status or a missing id, so the lines after
            // it run only for an accepted registration.
            waConfig.PortalConfigurations.WaId = GetWebAdaptorId(registrationJsonResult, waRequest._component);
            LOGGER.LogInformation(_logsLocalizer[WebAdaptorLogsResource.wa_logging_portal_wareg_succ]);
            if (!registrationJsonResult.TryGetString("sharedKey", out var encryptedSharedKey))
            {
                throw new Exception(_logsLocalizer[WebAdaptorLogsResource.wa_portalRegisterWebAdaptorFailure]);
            }

            // The portal's shared key is stored as received, without an RSA step.
            waConfig.PortalConfigurations._sharedKeyPlainText = encryptedSharedKey;

            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_wa_id] + waConfig.PortalConfigurations.WaId);

            // The reply's ports are not read. The stored ports are reset to the portal defaults,
            // replacing any values configured before.
            waConfig.PortalConfigurations.HttpPort = WebAdaptorConstants.DEFAULT_PORTAL_HTTP_PORT; //HTTP sever context
            waConfig.PortalConfigurations.HttpsPort = WebAdaptorConstants.DEFAULT_PORTAL_HTTPS_PORT;

            LOGGER.LogInformation(_logsLocalizer[WebAdaptorLogsResource.wa_logging_reg_success]);

            waConfig.PortalConfigurations.Url = waRequest._componentUrl;
            waConfig.PortalConfigurations.Component = waRequest._componentStr;
            waConfig.PortalConfigurations.Nodes = _configurationService.GetPortalMachines(waConfig, register: true, out _); //list of machines
            //Store the config file for access later
            _configurationService.SaveConfig(waConfig, true);
            return registrationJsonResult;
        }

        /// <summary>
        /// Removes an earlier registration with the same adaptor URL and this machine's IP. It
        /// returns true when nothing can be listed or the unregister call reports success, and
        /// false when no match is found or the call fails. Request errors propagate to RegisterAGS,
        /// which logs them.
        /// </summary>
        private bool UnRegisterWebAdaptor(WARequest waRequest, string token, string machineIPv4)
        {
            // A null token is fetched again here. Components whose URL marks them as notebook
            // servers use the GET token helper.
            if (token == null)
            {
                if (WebAdaptorUtil.IsNotebookServerRequest(waRequest._componentUrl))
                {
                    token = GetAdminTokenUsingGetRequest(waRequest);
                }
                else
                {
                    token = GetAdminToken(waRequest);
                }
            }
            // Without the adaptor's own URL there is nothing to match against, so no request is
            // made.
            if (waRequest._webAdaptorUrl == null)
                return false;

            string id = null;
            string url = waRequest._componentUrl + "/arcgis/admin/system/webadaptors/";
            string postParams = string.Format("f=json&token={0}", token);
            JObject jsonResultObj = new JObject();

            HttpStatusCode statusCode;
            jsonResultObj = _httpUtil.SendPostRequest<JObject>(url, postParams, out statusCode);
            // A reply without a webAdaptors array returns true, so the caller logs that an
            // unregistration happened.
            if (!jsonResultObj.TryGetArray("webAdaptors", out var webAdaptors)) return true;
            foreach (JObject webAdaptor in webAdaptors)
            {
                if (!webAdaptor.TryGetString("webAdaptorURL", out var webAdaptorUrl)) continue;
                var urlMatch = webAdaptorUrl.Equals(waRequest._webAdaptorUrl, StringComparison.CurrentCultureIgnoreCase);
                if (!urlMatch) continue;
                var machineIp = string.Empty;
                // The URL and IP must both match, compared without case. id is read only for an
                // entry that matches both, and the first such entry with an id ends the search.
                if (webAdaptor.TryGetString("machineIP", out machineIp)
                    && string.Compare(machineIp, machineIPv4, true) == 0
                    && webAdaptor.TryGetString("id", out id))
                {
                    break;
                }
            }
            if (string.IsNullOrEmpty(id)) return false;

            string webAdaptorUnregUrl = $@"{waRequest._componentUrl}/arcgis/admin/system/webadaptors/{id}/unregister";
            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_unreg_wa_url] + webAdaptorUnregUrl);
            string webAdaptorUnregParams = $"f=json&token={token}";
            JObject webAdaptorUnregRes = _httpUtil.SendPostRequest<JObject>(
            webAdaptorUnregUrl, webAdaptorUnregParams, out statusCode);

            // Only a status of "success", in any case, counts as unregistered. Any other reply
            // returns false without throwing.
            if (webAdaptorUnregRes.TryGetString("status", out var status) &&
            string.Equals("success", status, StringComparison.CurrentCultureIgnoreCase))
                return true;
            return false; //unregister not success
        }

        /// <summary>
        /// Requests an admin token with the request's credentials. It returns an empty string when
        /// the URL or credentials are missing, and otherwise returns the reply's token value or
        /// throws a component-specific registration error.
        /// </summary>
        private string GetAdminToken(WARequest waRequest)
        {
            var token = string.Empty;

            if (waRequest._componentUrl == null || waRequest._username == null || waRequest._password == null)
                return string.Empty;
            try
            {

                // The token URL keeps only the host, port and scheme of the component URL. The
                // path is replaced with the admin generateToken endpoint.
                UriBuilder componentUrl = new UriBuilder();
                var uri = new Uri(waRequest._componentUrl);
                componentUrl.Host = uri.Host;
                componentUrl.Port = uri.Port;
                componentUrl.Path = "/arcgis/admin/generateToken";
                componentUrl.Scheme = uri.Scheme;
                componentUrl.Port = uri.Port;
                if (String.Compare(uri.Scheme, Uri.UriSchemeHttps, false) < 0)
                {
                    componentUrl.Scheme = Uri.UriSchemeHttps;
                    componentUrl.Port = waRequest._httpsPort;
                }
                string postParams = String.Format("username={0}&password={1}&client={2}&encrypted=false&f=json",
                    HttpUtility.UrlEncode(waRequest._username),
                    HttpUtility.UrlEncode(waRequest._password),
                    "requestip");
                JObject jsonResultObj;
                HttpStatusCode statusCode;
                // The first attempt sends the URL-encoded plain credentials. Any exception from it
                // switches to the encrypted retry below.
                try
                {
                    string url = componentUrl.ToString();
                    jsonResultObj = _httpUtil.SendPostRequest<JObject>(url, postParams, out statusCode);
                }
                catch (Exception)
                {
                    // The retry goes back to the component's original scheme and port, and fetches
                    // that server's RSA public key.
                    componentUrl.Scheme = uri.Scheme;
                    UriBuilder publicKeyUrl = new UriBuilder(waRequest._componentUrl);
                    publicKeyUrl.Port = uri.Port;
                    publicKeyUrl.Path = "/arcgis/admin/publickey";
                    publicKeyUrl.Query = "f=json";
                    JObject publicKeyRes = _httpUtil.SendPostRequest<JObject>(publicKeyUrl.ToString(), string.Empty, out statusCode);
                    string exponent, modulus;
                    string encPassword = string.Empty;
                    string encUsername = string.Empty;
                    string encRequestIp = string.Empty;
                    // If the key reply lacks either field, the three encrypted values stay empty
                    // strings and are sent that way.
                    if (publicKeyRes.TryGetString("publicKey", out exponent) && publicKeyRes.TryGetString("modulus", out modulus))
                    {
                        RSAParameters parameters = new RSAParameters()
                        {
                            Exponent = exponent.HexStrToBytes(),
                            Modulus = modulus.HexStrToBytes()
                        };
                        // Each value is encrypted with PKCS#1 v1.5 padding (false means no OAEP)
                        // under the server key and sent as hex. The client name "requestip" is
                        // encrypted along with the credentials.
                        using (var rsa = new RSACryptoServiceProvider(WebAdaptorConstants.DEFAULT_RSA_KEY_SIZE))
                        {
                            rsa.ImportParameters(parameters);
                            byte[] cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes(waRequest._password), false);
                            encPassword = cipherTextBytes.BytesToHexStr();
                            cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes(waRequest._username), false);
                            encUsername = cipherTextBytes.BytesToHexStr();
                            cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes("requestip"), false);
                            encRequestIp = cipherTextBytes.BytesToHexStr();
                        }
                    }
                    postParams = String.Format("username={0}&password={1}&client={2}&encrypted=true&f=json", encUsername, encPassword, encRequestIp);
                    componentUrl.Port = uri.Port;
                    string url = componentUrl.ToString();
                    jsonResultObj = _httpUtil.SendPostRequest<JObject>(url, postParams, out statusCode);
                }

                // A reply without a token key yields a null token. RegisterAGS checks for null or
                // empty and stops there.
                token = jsonResultObj.Value<String>(key: "token");
            }
            catch (Exception ex)
            {
                // Every failure, including a failed retry, is logged and rethrown with the
                // registration error text for the component, wrapping the cause.
                LOGGER.LogError(ex, _localizer[WebAdaptorResource.wa_getAdminTokenFailure]);
                var isMonitorRegistration = waRequest._component == WASupportedComponent.ArcGISMonitor;
                var errorMsg = isMonitorRegistration ? _localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]
                : string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure],
                    WebAdaptorUtil.GetComponentName(waRequest._component));
                throw new Exception(errorMsg, ex);
            }

            return token;
        }

        /// <summary>
        /// Requests a portal token from the sharing REST endpoint with the same scheme and port
        /// handling as GetAdminToken, but with no encrypted retry.
        /// </summary>
        private string GetPortalToken(WARequest waRequest)
        {
            var token = string.Empty;

            //If username or passowrd is not there, marking this function as complete and return
            //so that token will be empty and normal flow will continue
            if (waRequest._componentUrl == null
                || waRequest._username == null
                || waRequest._password == null)
                return string.Empty;
            try
            {
                UriBuilder componentUrl = new UriBuilder();
                var uri = new Uri(waRequest._componentUrl);
                componentUrl.Host = uri.Host;
                componentUrl.Path = "/arcgis/sharing/rest/generateToken";
                componentUrl.Scheme = uri.Scheme;
                componentUrl.Port = uri.Port;
                if (String.Compare(uri.Scheme, Uri.UriSchemeHttps, false) < 0)
                {
                    componentUrl.Scheme = Uri.UriSchemeHttps;
                    componentUrl.Port = waRequest._httpsPort;
                }
                // Uses client=referer and sends the adaptor's own URL as the referer. This is the
                // same value set as the Referer header in RegisterPortal.
                string postParams = string.Format("username={0}&password={1}&client={2}&encrypted=false&referer={3}&f=json",
                    HttpUtility.UrlEncode(waRequest._username),
                    HttpUtility.UrlEncode(waRequest._password),
                    "referer",
                    waRequest._webAdaptorUrl);

                string url = componentUrl.ToString();
                JObject jsonResultObj;
                HttpStatusCode statusCode;
                jsonResultObj = _httpUtil.SendPostRequest<JObject>(url, postParams, out statusCode);

                // A missing token key leaves the result to the caller's null or empty check.
                jsonResultObj.TryGetString("token", out token);
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _localizer[WebAdaptorResource.wa_getPortalAdminTokenFailure]);
                throw new Exception(_localizer[WebAdaptorResource.wa_getPortalAdminTokenFailure], ex);
            }

            return token;
        }

        /// <summary>
        /// Sets headers on the shared HTTP helper. They stay until RemovePortalRequestHeaders is
        /// called.
        /// </summary>
        private void SetPortalRequestHeaders(IEnumerable<KeyValuePair<string, string>> headers)
        {
            _httpUtil.SetHeaders(headers);
        }

        /// <summary>
        /// Called from Register's finally block so the portal headers do not stay on the helper
        /// after a registration.
        /// </summary>
        private void RemovePortalRequestHeaders(IEnumerable<string> headers)
        {
            _httpUtil.RemoveHeaders(headers);
        }

        /// <summary>
        /// GET form of GetAdminToken, used by UnRegisterWebAdaptor for notebook-server URLs. The
        /// credentials go in the query string and follow the same encrypted retry path.
        /// </summary>
        private string GetAdminTokenUsingGetRequest(WARequest waRequest)
        {
            var token = string.Empty;

            if (waRequest._componentUrl == null || waRequest._username == null || waRequest._password == null)
                return string.Empty;
            try
            {

                UriBuilder componentUrl = new UriBuilder();
                var uri = new Uri(waRequest._componentUrl);
                componentUrl.Host = uri.Host;
                componentUrl.Port = uri.Port;
                componentUrl.Path = "/arcgis/admin/generateToken";
                componentUrl.Scheme = uri.Scheme;
                componentUrl.Port = uri.Port;
                if (String.Compare(uri.Scheme, Uri.UriSchemeHttps, false) < 0)
                {
                    componentUrl.Scheme = Uri.UriSchemeHttps;
                    componentUrl.Port = waRequest._httpsPort;
                }
                // Only the first plain attempt asks for expiration=60. The encrypted retry below
                // leaves the expiration parameter out.
                string postParams = string.Format("username={0}&password={1}&client={2}&encrypted=false&expiration=60&f=json",
                    HttpUtility.UrlEncode(waRequest._username),
                    HttpUtility.UrlEncode(waRequest._password),
                    "requestip");
                JObject jsonResultObj;
                HttpStatusCode statusCode;
                try
                {
                    string url = componentUrl.ToString();
                    jsonResultObj = _httpUtil.SendGetRequest<JObject>(url + "?" + postParams, out statusCode);
                }
                catch (Exception)
                {
                    componentUrl.Scheme = uri.Scheme;
                    UriBuilder publicKeyUrl = new UriBuilder(waRequest._componentUrl);
                    publicKeyUrl.Port = uri.Port;
                    publicKeyUrl.Path = "/arcgis/admin/publickey";
                    publicKeyUrl.Query = "f=json";
                    // The public key is requested with a null body, where GetAdminToken sends an
                    // empty string.
                    JObject publicKeyRes = _httpUtil.SendPostRequest<JObject>(publicKeyUrl.ToString(), null, out statusCode);
                    string exponent, modulus;
                    string encPassword = string.Empty;
                    string encUsername = string.Empty;
                    string encRequestIp = string.Empty;
                    if (publicKeyRes.TryGetString("publicKey", out exponent) && publicKeyRes.TryGetString("modulus", out modulus))
                    {
                        RSAParameters parameters = new RSAParameters()
                        {
                            Exponent = exponent.HexStrToBytes(),
                            Modulus = modulus.HexStrToBytes()
                        };
                        using (var rsa = new RSACryptoServiceProvider(WebAdaptorConstants.DEFAULT_RSA_KEY_SIZE))
                        {
                            rsa.ImportParameters(parameters);
                            byte[] cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes(waRequest._password), false);
                            encPassword = cipherTextBytes.BytesToHexStr();
                            cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes(waRequest._username), false);
                            encUsername = cipherTextBytes.BytesToHexStr();
                            cipherTextBytes = rsa.Encrypt(Encoding.UTF8.GetBytes("requestip"), false);
                            encRequestIp = cipherTextBytes.BytesToHexStr();
                        }
                    }
                    postParams = String.Format("username={0}&password={1}&client={2}&encrypted=true&f=json", encUsername, encPassword, encRequestIp);
                    componentUrl.Port = uri.Port;
                    string url = componentUrl.ToString();
                    jsonResultObj = _httpUtil.SendGetRequest<JObject>(url + "?" + postParams, out statusCode);
                }

                token = jsonResultObj.Value<String>(key: "token");
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _localizer[WebAdaptorResource.wa_getAdminTokenFailure]);
                // Failures are rethrown with the general registration error for the component,
                // even for Monitor.
                throw new Exception(string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure], WebAdaptorUtil.GetComponentName(waRequest._component)), ex);
            }

            return token;
        }

        /// <summary>
        /// Lists the adaptors the portal already knows. The token goes in the query string, and the
        /// post body is null.
        /// </summary>
        private JObject GetPortalRegisteredWebAdaptors(string siteUrl, string token)
        {
            var componentGetWAUrl = $"{siteUrl}/arcgis/portaladmin/system/webadaptors?f=json&token={token}";
            HttpStatusCode statusCode;
            return _httpUtil.SendPostRequest<JObject>(componentGetWAUrl, null, out statusCode);
        }
        /// <summary>
        /// Returns whether an entry with this URL, compared without case, has an id. A reply with
        /// no webAdaptors array also returns true.
        /// </summary>
        private static bool CheckPortalWebAdaptorRegistered(string waUrl, JObject webAdaptorsJsonResult)
        {
            if (string.IsNullOrEmpty(waUrl)) return false;
            if (!webAdaptorsJsonResult.TryGetArray("webAdaptors", out var webAdaptors)) return true;
            string waId = null;
            foreach (JObject webAdaptor in webAdaptors)
            {
                if (!webAdaptor.TryGetString("webAdaptorURL", out var url)) continue;

                var urlMatch = url.Equals(waUrl, StringComparison.CurrentCultureIgnoreCase);

                if (!urlMatch) continue;

                if (webAdaptor.TryGetString("id", out waId)) break;
            }
            if (string.IsNullOrEmpty(waId)) return false;
            return true;
        }

        /// <summary>
        /// Reads the component's version from the admin info endpoint. A reply without a version
        /// gives an empty string, which the caller treats as "skip the check".
        /// </summary>
        private string GetServerVersion(string siteUrl, string token)
        {
            string version = string.Empty;
            // Starting at OK means a failure that never sets the status does not pass the 400 test
            // below.
            HttpStatusCode statusCode = HttpStatusCode.OK;
            try
            {
                string componentInfoUrl = $"{siteUrl}/arcgis/admin/info?f=json&token={token}";
                version = _httpUtil.SendGetRequest<string>(componentInfoUrl, out statusCode);
                var jsonResultObj = JObject.Parse(version);
                // Both spellings of the version key are accepted; a reply with neither gives no
                // version, and the check is skipped.
                if (jsonResultObj.TryGetString("currentversion", out var outVersion))
                    version = outVersion;
                else if (jsonResultObj.TryGetString("currentVersion", out outVersion))
                    version = outVersion;
                else
                    version = string.Empty;
            }
            catch
            {
                // Forward the exception to the caller if this is an error
                // It is possible for the servers to return error messages without 
                // raising exceptions in the request
                if ((int)statusCode >= 400)
                { // The error returned from the http status code
                    // For example, a 401 reply gives the message "The remote server returned an
                    // error: (401) Unauthorized."
                    throw new Exception("The remote server returned an error: (" + (int)statusCode + ") " + statusCode + ".");
                }
                // A successful request whose body is not JSON lands here with the raw body still
                // in version. That body becomes the exception message. If the body is empty too,
                // the failure is swallowed and an empty string is returned.
                if (!string.IsNullOrEmpty(version))
                { // The error message returned as a string from a successful http request
                    throw new Exception(version);
                }
            }
            return version;
        }

        /// <summary>
        /// Reads the "version" key from the portaladmin root. Request errors are not caught here.
        /// </summary>
        private string GetPortalVersion(string siteUrl, string token)
        {
            var componentInfoUrl = $"{siteUrl}/arcgis/portaladmin?f=json&token={token}";
            var info = _httpUtil.SendGetRequest<JObject>(componentInfoUrl, out var statusCode);
            if (!info.TryGetString("version", out var outVersion))
                return string.Empty;
            return outVersion;
        }

        /// <summary>
        /// Turns a registration reply into the adaptor ID. It throws unless status is "success" and
        /// webAdaptor.id is present, choosing the error text from the component and from the
        /// reply's messages.
        /// </summary>
        private string GetWebAdaptorId(JObject registrationJsonResult, WASupportedComponent component)
        {
            if (!registrationJsonResult.TryGetString("status", out var status) ||
                !string.Equals("success", status, StringComparison.CurrentCultureIgnoreCase))
            {
                if (!registrationJsonResult.TryGetArray("messages", out var messageValue))
                {
                    throw new Exception(_localizer[WebAdaptorResource.wa_getMachinesFailure]);
                }

                //check if error is due to version incompatibility
                bool isVersionIssue = false;

                // A missing 'name' parameter message is read as a version mismatch and gets its
                // own error. Any other failure gets the component's registration error.
                foreach (var message in messageValue)
                {
                    if (string.Equals(message.ToString(), "Required parameter 'name' not found in request.", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isVersionIssue = true;
                        break;
                    }
                }

                if (isVersionIssue)
                {
                    throw new Exception(WebAdaptorResource.wa_versionmismatch);
                }
                else
                {
                    if (component == WASupportedComponent.Portal)
                        throw new Exception(_localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure]);
                    else if (component == WASupportedComponent.ArcGISMonitor)
                        throw new Exception(_localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]);
                    throw new Exception(string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure], WebAdaptorUtil.GetComponentName(component)));
                }
            }

            // A successful status without a webAdaptor object, or without its id, is still treated
            // as a failed registration.
            if (!registrationJsonResult.TryGetJsonObject("webAdaptor", out var webAdaptorObj))
            {
                if (component == WASupportedComponent.Portal)
                    throw new Exception(_localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure]);
                else if (component == WASupportedComponent.ArcGISMonitor)
                    throw new Exception(_localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]);
                throw new Exception(string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure], WebAdaptorUtil.GetComponentName(component)));
            }
            LOGGER.LogDebug(_logsLocalizer[WebAdaptorLogsResource.wa_logging_regwa_resp] + webAdaptorObj.ToString(Formatting.Indented));
            if (!webAdaptorObj.TryGetString("id", out var waId))
            {
                if (component == WASupportedComponent.Portal)
                    throw new Exception(_localizer[WebAdaptorResource.wa_portalRegisterWebAdaptorFailure]);
                else if (component == WASupportedComponent.ArcGISMonitor)
                    throw new Exception(_localizer[WebAdaptorResource.wa_registerWebAdaptorToMonitorFailure]);
                throw new Exception(string.Format(_localizer[WebAdaptorResource.wa_registerWebAdaptorFailure], WebAdaptorUtil.GetComponentName(component)));
            }
            return waId;
        }

        /// <summary>
        /// Turns the server's hex ciphertext into bytes, decrypts it with PKCS#1 v1.5 padding under
        /// the request's private key, and reads the result as UTF-8.
        /// </summary>
        private string Decrypt(string encryptedText, RSAParameters privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider(WebAdaptorConstants.DEFAULT_RSA_KEY_SIZE))
            {
                // A key without a modulus cannot decrypt anything, so this case is reported with
                // the timeout error text.
                if (privateKey.Modulus == null)
                {
                    throw new Exception(_localizer[WebAdaptorResource.wa_timeoutError]);
                }
                rsa.ImportParameters(privateKey);
                var data = rsa.Decrypt(encryptedText.HexStrToBytes(), false);
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// Fills the port and protocol out-parameters from the registration reply, using the
        /// component defaults when a value is missing.
        /// </summary>
        private void GetServerHttpContextFromJson(JObject registrationJsonResult, WASupportedComponent component, out int? httpPort, out int? httpsPort, out string protocol)
        {
            if (!registrationJsonResult.TryGetValue("httpPort", out var httpPortValue))
            {
                httpPort = WebAdaptorUtil.GetComponentHttpPort(component);
            }
            else
            {
                // The cast throws if the value is not numeric. A negative value such as the -1
                // sent during registration is replaced by the component default, while 0 is kept.
                httpPort = (int)httpPortValue;
                if (httpPort < 0)
                {
                    httpPort = WebAdaptorUtil.GetComponentHttpPort(component);
                }
            }
            if (!registrationJsonResult.TryGetValue("httpsPort", out var httpsPortValue))
            {
                httpsPort = WebAdaptorUtil.GetComponentHttpsPort(component);
            }
            else
            {
                httpsPort = (int)httpsPortValue;
                if (httpsPort < 0)
                {
                    httpsPort = WebAdaptorUtil.GetComponentHttpsPort(component);
                }
            }

            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_http_port] + httpPort.ToString());
            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_https_port] + httpsPort.ToString());

            // A reply without a protocol is recorded as "HTTP".
            if (!registrationJsonResult.TryGetString("protocol", out protocol))
            {
                protocol = "HTTP";
            }
            LOGGER.LogTrace(_logsLocalizer[WebAdaptorLogsResource.wa_logging_svr_protocol] + protocol);
        }
        #endregion

        /// <summary>
        /// One static logger, backed by Serilog, is shared by all instances and created once per
        /// process.
        /// </summary>
        private static readonly ILogger LOGGER = new SerilogLoggerFactory().CreateLogger<WebAdaptorRegistrationManager>();
        #region Members
        /// <summary>
        /// The HTTP helper shared across all calls. RegisterPortal adds headers to it and Register
        /// removes them.
        /// </summary>
        private readonly IWebAdaptorHttpUtil _httpUtil;
        /// <summary>
        /// Localizer for log-message resources.
        /// </summary>
        private readonly IStringLocalizer _logsLocalizer;
        /// <summary>
        /// Localizer for user-facing and error-message resources.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Supplies the current config, the machine and web-context lookups, and saving of the
        /// updated config.
        /// </summary>
        private readonly IWebAdaptorConfigurationService _configurationService;
        #endregion
    }
}
