using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils
{
    /// <summary>
    /// Helpers for the adaptor's own URL, this machine's names, the components' names and default
    /// ports, and the proxied requests.
    /// </summary>
    internal static class WebAdaptorUtil
    {
        /// <summary>
        /// The scheme, host, port and application path of the request that came in, e.g.
        /// http://localhost:8080/arcgis.
        /// </summary>
        internal static string GetWebAdaptorUrl(HttpContext context)
        {
            var request = context.Request;
            return new UriBuilder(request.Scheme, request.Host.Host, request.Host.Port ?? -1, request.PathBase.ToString()).Uri.ToString().TrimEnd(WebAdaptorConstants.URL_SEPARATOR);
        }

        /// <summary>
        /// The adaptor's URL for a portal registration. With the default port validation on, an
        /// adaptor reached on a port other than 80 or 443 is refused. No hosted service id is known
        /// here, so it stays empty and the standard ports are registered.
        /// </summary>
        internal static string GetPortalWebAdaptorUrl(HttpContext context, bool enableDefaultPortValidation, out string hostedServiceGuid)
        {
            hostedServiceGuid = string.Empty;
            string url = GetWebAdaptorUrl(context);
            int port = new Uri(url).Port;
            if (enableDefaultPortValidation && port != WebAdaptorConstants.DEFAULTPORT_HTTP && port != WebAdaptorConstants.DEFAULTPORT_HTTPS)
            {
                throw new Exception(WebAdaptorConstants.wa_portal_fqdn_reqd);
            }
            return url;
        }

        /// <summary>
        /// This machine's fully qualified domain name, or its host name when DNS has none.
        /// </summary>
        internal static string GetFQDN()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception)
            {
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// This machine's first IPv4 address, or the loopback address when it has none.
        /// </summary>
        internal static string GetIPv4Address()
        {
            try
            {
                var address = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(ip => ip.AddressFamily.ToString() == WebAdaptorConstants.INTER_NETWORK);
                if (address != null)
                {
                    return address.ToString();
                }
            }
            catch (Exception)
            {
            }
            return IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// Each component's name, default HTTP port and default HTTPS port.
        /// </summary>
        private static readonly Dictionary<WASupportedComponent, (string Name, int HttpPort, int HttpsPort)> s_components = new()
        {
            [WASupportedComponent.Server] = (WebAdaptorConstants.SERVER, WebAdaptorConstants.DEFAULT_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_SERVER_HTTPS_PORT),
            [WASupportedComponent.Portal] = (WebAdaptorConstants.PORTAL, WebAdaptorConstants.DEFAULT_PORTAL_HTTP_PORT, WebAdaptorConstants.DEFAULT_PORTAL_HTTPS_PORT),
            [WASupportedComponent.NotebookServer] = (WebAdaptorConstants.NOTEBOOK_SERVER, WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTPS_PORT),
            [WASupportedComponent.MissionServer] = (WebAdaptorConstants.MISSION_SERVER, WebAdaptorConstants.DEFAULT_MISSION_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_MISSION_SERVER_HTTPS_PORT),
            [WASupportedComponent.GeoeventServer] = (WebAdaptorConstants.GEOEVENT_SERVER, WebAdaptorConstants.DEFAULT_GEOEVENT_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_GEOEVENT_SERVER_HTTPS_PORT),
            [WASupportedComponent.VideoServer] = (WebAdaptorConstants.VIDEO_SERVER, WebAdaptorConstants.DEFAULT_VIDEO_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_VIDEO_SERVER_HTTPS_PORT),
            [WASupportedComponent.ArcGISMonitor] = (WebAdaptorConstants.ARCGIS_MONITOR, WebAdaptorConstants.DEFAULT_MONITOR_HTTP_PORT, WebAdaptorConstants.DEFAULT_MONITOR_HTTPS_PORT),
            [WASupportedComponent.WorkflowmanagerServer] = (WebAdaptorConstants.WORKFLOWMANAGER_SERVER, WebAdaptorConstants.DEFAULT_WORKFLOWMANAGER_SERVER_HTTP_PORT, WebAdaptorConstants.DEFAULT_WORKFLOWMANAGER_SERVER_HTTPS_PORT),
            [WASupportedComponent.DataPipelinesServer] = (WebAdaptorConstants.DATA_PIPELINE_SERVER, WebAdaptorConstants.DEFAULT_DATA_PIPELINES_HTTP_PORT, WebAdaptorConstants.DEFAULT_DATA_PIPELINES_HTTPS_PORT)
        };

        internal static string GetComponentName(WASupportedComponent component)
        {
            return s_components.TryGetValue(component, out var known) ? known.Name : string.Empty;
        }

        internal static int GetComponentHttpPort(WASupportedComponent component)
        {
            return s_components.TryGetValue(component, out var known) ? known.HttpPort : -1;
        }

        internal static int GetComponentHttpsPort(WASupportedComponent component)
        {
            return s_components.TryGetValue(component, out var known) ? known.HttpsPort : -1;
        }

        /// <summary>
        /// A URL on one of the notebook server's default ports.
        /// </summary>
        internal static bool IsNotebookServerRequest(string url)
        {
            int port = new Uri(url).Port;
            return port == WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTP_PORT || port == WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTPS_PORT;
        }

        internal static HttpMethod GetHttpMethod(string method)
        {
            return new HttpMethod(method);
        }

        /// <summary>
        /// Gives the response the server's cache policy.
        /// </summary>
        internal static void ConfigureCachePolicy(HttpResponse response, string cacheControl)
        {
            response.Headers.CacheControl = cacheControl;
        }

        /// <summary>
        /// Lowercase hex, two digits a byte (WebAdaptorConstants.HEX_FORMAT).
        /// </summary>
        internal static string BytesToHexStr(this byte[] bytes)
        {
            return string.Concat(bytes.Select(b => string.Format(WebAdaptorConstants.HEX_FORMAT, b)));
        }

        internal static byte[] HexStrToBytes(this string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
