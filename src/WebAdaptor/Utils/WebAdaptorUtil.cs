using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using Microsoft.AspNetCore.Http;
using System;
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

        internal static string GetComponentName(WASupportedComponent component)
        {
            return component switch
            {
                WASupportedComponent.Server => WebAdaptorConstants.SERVER,
                WASupportedComponent.Portal => WebAdaptorConstants.PORTAL,
                WASupportedComponent.NotebookServer => WebAdaptorConstants.NOTEBOOK_SERVER,
                WASupportedComponent.MissionServer => WebAdaptorConstants.MISSION_SERVER,
                WASupportedComponent.GeoeventServer => WebAdaptorConstants.GEOEVENT_SERVER,
                WASupportedComponent.VideoServer => WebAdaptorConstants.VIDEO_SERVER,
                WASupportedComponent.ArcGISMonitor => WebAdaptorConstants.ARCGIS_MONITOR,
                WASupportedComponent.WorkflowmanagerServer => WebAdaptorConstants.WORKFLOWMANAGER_SERVER,
                WASupportedComponent.DataPipelinesServer => WebAdaptorConstants.DATA_PIPELINE_SERVER,
                _ => string.Empty
            };
        }

        internal static int GetComponentHttpPort(WASupportedComponent component)
        {
            return component switch
            {
                WASupportedComponent.Server => WebAdaptorConstants.DEFAULT_SERVER_HTTP_PORT,
                WASupportedComponent.Portal => WebAdaptorConstants.DEFAULT_PORTAL_HTTP_PORT,
                WASupportedComponent.NotebookServer => WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTP_PORT,
                WASupportedComponent.MissionServer => WebAdaptorConstants.DEFAULT_MISSION_SERVER_HTTP_PORT,
                WASupportedComponent.GeoeventServer => WebAdaptorConstants.DEFAULT_GEOEVENT_SERVER_HTTP_PORT,
                WASupportedComponent.VideoServer => WebAdaptorConstants.DEFAULT_VIDEO_SERVER_HTTP_PORT,
                WASupportedComponent.ArcGISMonitor => WebAdaptorConstants.DEFAULT_MONITOR_HTTP_PORT,
                WASupportedComponent.WorkflowmanagerServer => WebAdaptorConstants.DEFAULT_WORKFLOWMANAGER_SERVER_HTTP_PORT,
                WASupportedComponent.DataPipelinesServer => WebAdaptorConstants.DEFAULT_DATA_PIPELINES_HTTP_PORT,
                _ => -1
            };
        }

        internal static int GetComponentHttpsPort(WASupportedComponent component)
        {
            return component switch
            {
                WASupportedComponent.Server => WebAdaptorConstants.DEFAULT_SERVER_HTTPS_PORT,
                WASupportedComponent.Portal => WebAdaptorConstants.DEFAULT_PORTAL_HTTPS_PORT,
                WASupportedComponent.NotebookServer => WebAdaptorConstants.DEFAULT_TURING_SERVER_HTTPS_PORT,
                WASupportedComponent.MissionServer => WebAdaptorConstants.DEFAULT_MISSION_SERVER_HTTPS_PORT,
                WASupportedComponent.GeoeventServer => WebAdaptorConstants.DEFAULT_GEOEVENT_SERVER_HTTPS_PORT,
                WASupportedComponent.VideoServer => WebAdaptorConstants.DEFAULT_VIDEO_SERVER_HTTPS_PORT,
                WASupportedComponent.ArcGISMonitor => WebAdaptorConstants.DEFAULT_MONITOR_HTTPS_PORT,
                WASupportedComponent.WorkflowmanagerServer => WebAdaptorConstants.DEFAULT_WORKFLOWMANAGER_SERVER_HTTPS_PORT,
                WASupportedComponent.DataPipelinesServer => WebAdaptorConstants.DEFAULT_DATA_PIPELINES_HTTPS_PORT,
                _ => -1
            };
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
