/*
 * Configuration contract for the adaptor. It checks registration and HTTPS URLs, and sets up
 * server and portal load balancers from node lists. It hands out the next server, portal or
 * workflow manager node and resets balancers. It also reads, gets and saves the configuration and
 * finds server and portal machines.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorConfigurationService
    {
        string ConfigFilePath { get; set; }
        bool IsWebAdaptorRegistered();

        bool IsServerLoadBalancerConfigured();

        bool IsPortalLoadBalancerConfigured();

        bool isHttpsUrlExists(string url);

        /// <summary>
        /// When resetBeforeConfiguration is left out it is false.
        /// </summary>
        Task<bool> ConfigureLoadBalancer(IEnumerable<string> serverNodes, IEnumerable<string> portalNodes, bool resetBeforeConfiguration = false);

        string GetNextServerNode();

        string GetNextPortalNode();

        string GetNextWorkflowManagerNode();

        bool ResetServerLoadBalancer();

        bool ResetPortalLoadBalancer();

        WebAdaptorConfig ReadWebAdaptorConfigFile();

        /// <summary>
        /// The synchronous form returns the protocol and the single-machine flag through out
        /// parameters; the async form returns a tuple of a list, a bool and a string.
        /// </summary>
        List<string> GetServerMachines(WebAdaptorConfig config, bool register, out string protocol, out bool isSingleMachine);

        Task<(List<string>, bool, string)> GetServerMachinesAsync(WebAdaptorConfig config, bool register);

        List<string> GetPortalMachines(WebAdaptorConfig config, bool register, out bool isSingleMachine);

        string GetPortalWebContextUrl(string portalUrl, string token);

        WebAdaptorConfig PerformWebAdaptorsApiRequest(WebAdaptorConfig config, bool isPortalRequest, out bool reset);

        Dictionary<string, string> UpdateContainersList();

        int GetWebSocketSize();

        string GetHostNameForContainer(string originalUrl);

        WebAdaptorConfig GetCurrentConfig();

        WebAdaptorServerConfig GetCurrentAGSConfig();

        /// <summary>
        /// writeToDisk is passed by the caller for each save.
        /// </summary>
        void SaveConfig(WebAdaptorConfig config, bool writeToDisk);

        /// <summary>
        /// Unlike GetPortalMachines, the async portal form also returns a string in its tuple.
        /// </summary>
        Task<(List<string>, bool, string)> GetPortalMachinesAsync(WebAdaptorConfig config, bool register);
    }
}
