/*
 * Holds the adaptor's configuration in memory, loading WebAdaptor.config lazily on first use and
 * writing it back on request with the shared keys encrypted. Every reader goes through
 * GetCurrentConfig, so one SaveConfig changes what the routes, the filters and the WebSocket relay
 * see. The load-balancer methods health-check the given machines in parallel and bring the server
 * and portal node sets in line with the lists they receive. The back-end queries (machines,
 * adaptor record, notebook containers) go through IWebAdaptorHttpUtil, first setting the adaptor's
 * id header for the current flow. Failures are mostly logged and answered with the last known
 * data; a registration that cannot list machines throws instead.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    /// <summary>
    /// Keeps the one live configuration and its file, runs the server and portal load balancers,
    /// and asks the back end for its machines, its containers and this adaptor's record.
    /// </summary>
    public class WebAdaptorConfigurationService : IWebAdaptorConfigurationService
    {
        /// <summary>
        /// One static logger shared by every instance, created outside dependency injection.
        /// </summary>
        private static readonly ILogger LOGGER = new SerilogLoggerFactory().CreateLogger<WebAdaptorConfigurationService>();

        private readonly IWebAdaptorHttpUtil _httpUtil;
        private readonly IStringLocalizer _logsLocalizer;
        /// <summary>
        /// Guards both the lazy load and the replacement of _config, so readers never see a
        /// half-written swap.
        /// </summary>
        private readonly object _configLock = new();
        /// <summary>
        /// Null until the first GetCurrentConfig; after that it is replaced only by SaveConfig.
        /// </summary>
        private WebAdaptorConfig _config;

        /// <summary>
        /// Notebook container id to the machine that holds it.
        /// </summary>
        private Dictionary<string, string> _containers = new();

        /// <summary>
        /// Program sets this through an object initializer, after the constructor has run and
        /// before any configuration is read.
        /// </summary>
        public string ConfigFilePath { get; set; } = WebAdaptorConstants.WEBADAPTOR_CONFIG;

        public WebAdaptorConfigurationService(IWebAdaptorHttpUtil httpUtil, IStringLocalizerFactory factory)
        {
            _httpUtil = httpUtil;
            _logsLocalizer = factory.Create(nameof(WebAdaptorLogsResource), typeof(WebAdaptorLogsResource).GetTypeInfo().Assembly.GetName().Name);
        }

        public bool IsWebAdaptorRegistered()
        {
            var config = GetCurrentConfig();
            // Counts as registered when either side, server or portal, holds an adaptor id.
            return !string.IsNullOrEmpty(config.ServerConfigurations.WaId) || !string.IsNullOrEmpty(config.PortalConfigurations.WaId);
        }

        public bool IsServerLoadBalancerConfigured() => WebAdaptorServerNodes.HasNextNode();

        public bool IsPortalLoadBalancerConfigured() => WebAdaptorPortalNodes.HasNextNode();

        /// <summary>
        /// Any answer counts, whatever its status, because the HTTP utility returns answers and
        /// throws only when the request cannot be sent. The response is disposed at once.
        /// </summary>
        public bool isHttpsUrlExists(string url)
        {
            try
            {
                using var response = _httpUtil.SendHeadRequest(url);
                return true;
            }
            catch (Exception ex)
            {
                LOGGER.LogDebug(ex, url);
                return false;
            }
        }

        /// <summary>
        /// Returns true when any node was added or removed. A null list leaves that side untouched,
        /// and an empty list removes every node. Example: the server side holds a and b, and the
        /// call passes [b, c]; b and c are added with their health, a is not in the list and is
        /// removed, and changed ends true if any of these calls reported a change. The workflow
        /// manager checks run one node at a time, after that node's general check.
        /// </summary>
        public async Task<bool> ConfigureLoadBalancer(IEnumerable<string> serverNodes, IEnumerable<string> portalNodes, bool resetBeforeConfiguration = false)
        {
            var config = GetCurrentConfig();
            bool changed = false;
            if (serverNodes != null)
            {
                // Clearing first means every listed node is added afresh rather than updated in
                // place.
                if (resetBeforeConfiguration)
                {
                    ResetServerLoadBalancer();
                }
                var nodes = serverNodes.ToList();
                // Task.WhenAll keeps input order, so health[i] is the result for nodes[i].
                var health = await Task.WhenAll(nodes.Select(node => _httpUtil.IsServerMachineHealthy(config, node)));
                for (int i = 0; i < nodes.Count; i++)
                {
                    LOGGER.LogInformation(_logsLocalizer[WebAdaptorConstants.wa_logging_healthcheck_status, nodes[i], health[i]]);
                    changed |= WebAdaptorServerNodes.AddNode(nodes[i], health[i]);
                    if (config.ServerConfigurations.ComponentID == WASupportedComponent.WorkflowmanagerServer)
                    {
                        WebAdaptorServerNodes.AddWorkflowManagerNode(nodes[i], await _httpUtil.IsWorkflowManagerHealthy(config, nodes[i]));
                    }
                }
                // Drops the nodes that the new list no longer names.
                foreach (var node in WebAdaptorServerNodes.GetLoadBalancerSnapshot().Where(node => !nodes.Contains(node.Name)))
                {
                    changed |= WebAdaptorServerNodes.RemoveNode(node.Name);
                }
            }
            if (portalNodes != null)
            {
                if (resetBeforeConfiguration)
                {
                    ResetPortalLoadBalancer();
                }
                var nodes = portalNodes.ToList();
                var health = await Task.WhenAll(nodes.Select(node => _httpUtil.IsPortalMachineHealthy(config, node)));
                for (int i = 0; i < nodes.Count; i++)
                {
                    LOGGER.LogInformation(_logsLocalizer[WebAdaptorConstants.wa_logging_healthcheck_status, nodes[i], health[i]]);
                    changed |= WebAdaptorPortalNodes.AddNode(nodes[i], health[i]);
                }
                foreach (var node in WebAdaptorPortalNodes.GetLoadBalancerSnapshot().Where(node => !nodes.Contains(node.Name)))
                {
                    changed |= WebAdaptorPortalNodes.RemoveNode(node.Name);
                }
            }
            return changed;
        }

        /// <summary>
        /// Null when no node is available, so callers must check before building a URL.
        /// </summary>
        public string GetNextServerNode() => WebAdaptorServerNodes.HasNextNode() ? WebAdaptorServerNodes.GetNextNode() : null;

        public string GetNextPortalNode() => WebAdaptorPortalNodes.HasNextNode() ? WebAdaptorPortalNodes.GetNextNode() : null;

        /// <summary>
        /// Availability is judged by the server node set, and the workflow manager node comes from
        /// that same set.
        /// </summary>
        public string GetNextWorkflowManagerNode() => WebAdaptorServerNodes.HasNextNode() ? WebAdaptorServerNodes.GetNextWorkflowManagerNode() : null;

        public bool ResetServerLoadBalancer() => WebAdaptorServerNodes.ClearNodes();

        public bool ResetPortalLoadBalancer() => WebAdaptorPortalNodes.ClearNodes();

        /// <summary>
        /// Reads WebAdaptor.config and decrypts its shared keys; a missing or unreadable file is an
        /// unregistered adaptor.
        /// </summary>
        public WebAdaptorConfig ReadWebAdaptorConfigFile()
        {
            // A missing file is not an error: it yields an empty, unregistered configuration.
            if (!File.Exists(ConfigFilePath))
            {
                return new WebAdaptorConfig();
            }
            try
            {
                // A file containing only JSON null also yields an empty configuration.
                var config = JsonConvert.DeserializeObject<WebAdaptorConfig>(File.ReadAllText(ConfigFilePath)) ?? new WebAdaptorConfig();
                foreach (var part in new WebAdaptorServerConfig[] { config.ServerConfigurations, config.PortalConfigurations })
                {
                    // Each side's shared key is decrypted into the in-memory plain-text field; an
                    // empty encrypted value gives an empty key.
                    part._sharedKeyPlainText = string.IsNullOrEmpty(part.EncryptedSharedKey) ? string.Empty : WebAdaptorAESEncryptor.Decrypt(part.EncryptedSharedKey, WebAdaptorConstants.DECRYPT_KEY);
                }
                return config;
            }
            catch (Exception ex)
            {
                // Any parse or decrypt failure is logged with the path and treated like a missing
                // file, so a damaged file reads as unregistered.
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorConstants.wa_logging_load_config_file_fail] + ConfigFilePath);
                return new WebAdaptorConfig();
            }
        }

        public WebAdaptorConfig GetCurrentConfig()
        {
            lock (_configLock)
            {
                // Read once and then served from memory; later edits to the file on disk are not
                // picked up until SaveConfig replaces the instance.
                return _config ??= ReadWebAdaptorConfigFile();
            }
        }

        public WebAdaptorServerConfig GetCurrentAGSConfig() => GetCurrentConfig().ServerConfigurations;

        /// <summary>
        /// Makes the configuration the live one and, when asked, writes it with its shared keys
        /// encrypted.
        /// </summary>
        public void SaveConfig(WebAdaptorConfig config, bool writeToDisk)
        {
            lock (_configLock)
            {
                // The given object becomes live even when nothing is written, and later changes to
                // it are seen at once by every reader.
                _config = config;
                if (!writeToDisk)
                {
                    return;
                }
                foreach (var part in new WebAdaptorServerConfig[] { config.ServerConfigurations, config.PortalConfigurations })
                {
                    // Re-encrypts from the plain-text key, so the file always matches the key in
                    // memory; this changes the live object's EncryptedSharedKey fields.
                    part.EncryptedSharedKey = string.IsNullOrEmpty(part._sharedKeyPlainText) ? string.Empty : WebAdaptorAESEncryptor.Encrypt(part._sharedKeyPlainText, WebAdaptorConstants.DECRYPT_KEY);
                }
                // Written inside the lock so that two saves cannot interleave their writes.
                File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }

        /// <summary>
        /// Blocks on the async lookup and unpacks its (machines, single, protocol) tuple into the
        /// out parameters.
        /// </summary>
        public List<string> GetServerMachines(WebAdaptorConfig config, bool register, out string protocol, out bool isSingleMachine)
        {
            List<string> machines;
            (machines, isSingleMachine, protocol) = GetServerMachinesAsync(config, register).GetAwaiter().GetResult();
            return machines;
        }

        public Task<(List<string>, bool, string)> GetServerMachinesAsync(WebAdaptorConfig config, bool register)
        {
            return GetMachinesAsync(config.ServerConfigurations, "admin", register);
        }

        public List<string> GetPortalMachines(WebAdaptorConfig config, bool register, out bool isSingleMachine)
        {
            List<string> machines;
            (machines, isSingleMachine, _) = GetPortalMachinesAsync(config, register).GetAwaiter().GetResult();
            return machines;
        }

        public Task<(List<string>, bool, string)> GetPortalMachinesAsync(WebAdaptorConfig config, bool register)
        {
            return GetMachinesAsync(config.PortalConfigurations, "portaladmin", register);
        }

        public string GetPortalWebContextUrl(string portalUrl, string token)
        {
            // The token is sent in the query string, and the portal's WebContextURL property is
            // read from the reply.
            var properties = _httpUtil.SendGetRequest<JObject>($"{portalUrl}/arcgis/portaladmin/system/properties?f=json&token={token}", out _);
            properties.TryGetString("WebContextURL", out var webContextUrl);
            return webContextUrl;
        }

        /// <summary>
        /// Asks the back end for this adaptor's record; a 404 means the adaptor was unregistered
        /// there, so that side of the configuration is reset.
        /// </summary>
        public WebAdaptorConfig PerformWebAdaptorsApiRequest(WebAdaptorConfig config, bool isPortalRequest, out bool reset)
        {
            // False unless the back end answers 404 for this adaptor's id.
            reset = false;
            WebAdaptorServerConfig part = isPortalRequest ? config.PortalConfigurations : config.ServerConfigurations;
            try
            {
                // Only the status is used; the record's body is discarded.
                GetWebAdaptorRecord(part, isPortalRequest ? "portaladmin" : "admin", out var statusCode);
                if (statusCode == HttpStatusCode.NotFound)
                {
                    LOGGER.LogInformation(_logsLocalizer[WebAdaptorConstants.wa_logging_waconfig_404_resp] + part.WaId);
                    // Clears that side of the given configuration object in place; the caller
                    // still decides whether to save it.
                    part.Reset();
                    reset = true;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreachable back end, leaves the configuration
                // unchanged.
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorConstants.wa_logging_getwa_req_fail] + part.Url);
            }
            return config;
        }

        public Dictionary<string, string> UpdateContainersList()
        {
            var server = GetCurrentAGSConfig();
            try
            {
                // The adaptor id header is set for this flow before the request.
                _httpUtil.SetHeaders(new Dictionary<string, string> { [WebAdaptorConstants.WEBADAPTORID] = server.WaId });
                var reply = _httpUtil.SendGetRequest<JObject>($"{server.Url}/arcgis/admin/notebooks/containers?f=json", out _);
                if (reply.TryGetArray("containers", out var containers))
                {
                    // Entries that are not objects are skipped. A duplicate id makes ToDictionary
                    // throw, which leaves the previous map in place.
                    _containers = containers.OfType<JObject>().ToDictionary(container => (string)container["id"], container => (string)container["machineName"]);
                }
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorConstants.wa_logging_get_request_error] + server.Url);
            }
            // On failure, or when the reply has no containers array, the previous map is returned
            // unchanged.
            return _containers;
        }

        /// <summary>
        /// The record's webSocketMaxMessageSize; throws when it cannot be read.
        /// </summary>
        public int GetWebSocketSize()
        {
            // Always queries the server side's record, never the portal's.
            var record = JObject.Parse(GetWebAdaptorRecord(GetCurrentAGSConfig(), "admin", out _));
            if (!record.TryGetAsInteger("webSocketMaxMessageSize", out int size))
            {
                throw new Exception(WebAdaptorConstants.wa_serialization_failed);
            }
            return size;
        }

        /// <summary>
        /// The machine that holds the container of a /notebooks/{id}/ URL.
        /// </summary>
        public string GetHostNameForContainer(string originalUrl)
        {
            var match = Regex.Match(originalUrl ?? string.Empty, "/notebooks/([^/?]+)");
            return match.Success && _containers.TryGetValue(match.Groups[1].Value, out var host) ? host : null;
        }

        /// <summary>
        /// The machine list of one registration, whether it holds only one machine, and the
        /// protocol the back end names. A failure throws during a registration; otherwise the
        /// configured machines are kept.
        /// </summary>
        private async Task<(List<string>, bool, string)> GetMachinesAsync(WebAdaptorServerConfig part, string adminPath, bool register)
        {
            string url = $"{part.Url}/arcgis/{adminPath}/machines?f=json";
            LOGGER.LogDebug(_logsLocalizer[WebAdaptorConstants.wa_logging_getmachines_req] + url);
            try
            {
                _httpUtil.SetHeaders(new Dictionary<string, string> { [WebAdaptorConstants.WEBADAPTORID] = part.WaId });
                var reply = await _httpUtil.SendGetRequestAsync<JObject>(url);
                // A reply without a machines array, such as an error object, becomes an exception
                // carrying the reply's text, so it takes the same failure path.
                if (!reply.TryGetArray("machines", out var machineArray))
                {
                    throw new Exception(reply.ToString(Formatting.None));
                }
                // Entries that are not objects are skipped; each remaining entry contributes its
                // machineName.
                var machines = machineArray.OfType<JObject>().Select(machine => (string)machine["machineName"]).ToList();
                reply.TryGetString("protocol", out var protocol);
                // A single machine is exactly one entry; zero entries give false.
                return (machines, machines.Count == 1, protocol);
            }
            catch (Exception ex)
            {
                LOGGER.LogError(ex, _logsLocalizer[WebAdaptorConstants.wa_logging_gemachines_reqfail] + url);
                // During registration the failure is wrapped and rethrown, so the registration
                // stops.
                if (register)
                {
                    throw new Exception(WebAdaptorResource.wa_getMachinesFailure, ex);
                }
                // Otherwise the configured node list is reused, with an empty protocol.
                return (part.Nodes, part.Nodes.Count == 1, string.Empty);
            }
        }

        /// <summary>
        /// Returns the raw body of the adaptor's record and hands back the HTTP status, which is
        /// 404 when the back end no longer knows the id.
        /// </summary>
        private string GetWebAdaptorRecord(WebAdaptorServerConfig part, string adminPath, out HttpStatusCode statusCode)
        {
            _httpUtil.SetHeaders(new Dictionary<string, string> { [WebAdaptorConstants.WEBADAPTORID] = part.WaId });
            return _httpUtil.SendGetRequest<string>($"{part.Url}/arcgis/{adminPath}/system/webadaptors/{part.WaId}?f=json", out statusCode);
        }
    }
}
