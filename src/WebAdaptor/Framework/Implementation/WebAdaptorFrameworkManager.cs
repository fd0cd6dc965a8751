namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
    using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
    using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
    using ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class that provides all implementations for the WebAdaptor framework
    /// </summary>
    public class WebAdaptorFrameworkManager : IWebAdaptorFrameworkManager
    {
        /// <summary>
        /// Logger local instance
        /// </summary>
        private static readonly ILogger LOGGER = new Serilog.Extensions.Logging.SerilogLoggerFactory(null, false, null).CreateLogger<IWebAdaptorFrameworkManager>();

        /// <summary>
        /// Server backgound poll checks
        /// </summary>
        private static System.Threading.Timer s_serverPollingBackgroundTimer;

        /// <summary>
        /// Portal backgound poll checks
        /// </summary>
        private static System.Threading.Timer s_portalPollingBackgroundTimer;

        /// <summary>
        /// Localizer to localize resources
        /// </summary>
        private readonly IStringLocalizer _localizer;

        /// <summary>
        /// The configuration service
        /// </summary>
        private readonly IWebAdaptorConfigurationService _configurationService;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebAdaptorFrameworkManager" /> class.
        /// </summary>
        /// <param name="factory">Localizer factory</param>
        /// <param name="configurationService">Configuration service</param>
        public WebAdaptorFrameworkManager(IStringLocalizerFactory factory, IWebAdaptorConfigurationService configurationService)
        {
            var type = typeof(WebAdaptorLogsResource);
            var assemblyName = new AssemblyName(type.GetTypeInfo().Assembly.FullName);
            _localizer = factory.Create(nameof(WebAdaptorLogsResource), assemblyName.Name);
            _configurationService = configurationService;
            // Both timers start disarmed (Timeout.Infinite due time and period), so no check runs
            // until StartBackgroundChecks arms them. The fields are static, so constructing
            // another manager replaces the timers the checkers stop on error.
            s_serverPollingBackgroundTimer = new Timer(new BackgroundChecker(_localizer, configurationService).RunServerNodesChecks, null, Timeout.Infinite, Timeout.Infinite);
            s_portalPollingBackgroundTimer = new Timer(new BackgroundChecker(_localizer, configurationService).RunPortalNodesChecks, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Initializes the framework with the Web Adaptor system settings
        /// </summary>
        public void InitializeFramework()
        {
            // An unregistered Web Adaptor gets no load balancer and no polling; the timers stay
            // disarmed.
            if (_configurationService.IsWebAdaptorRegistered())
            {
                try
                {
                    WebAdaptorConfig config = _configurationService.GetCurrentConfig();
                    // true is passed only here, at startup, with both node lists; the periodic
                    // checks pass false and one list, leaving the other null.
                    Task<bool> result = _configurationService.ConfigureLoadBalancer(config.ServerConfigurations.Nodes, config.PortalConfigurations.Nodes, true);
                    // Blocks until the load balancer is set up, so the checks armed below never
                    // run before it exists. A fault surfaces as an AggregateException, whose
                    // message is rethrown.
                    result.Wait(); // Initialize the Load balancer

                    StartBackgroundChecks(_localizer, _configurationService);
                }
                catch (Exception exception)
                {
                    // Only the message is kept; the inner exception, its type and the stack trace
                    // are lost to callers.
                    throw new Exception(exception.Message);
                }
            }
        }

        /// <summary>
        /// Starts the background checks for each component.
        /// </summary>
        /// <param name="localizer">Resource localizer</param>
        /// <param name="configurationService">Configuration service</param>
        private static void StartBackgroundChecks(IStringLocalizer localizer, IWebAdaptorConfigurationService configurationService)
        {
            int serverRefreshInterval = WebAdaptorConstants.HOUR; // refresh interval = 3600000ms i.e. 1 hour
            int portalRefreshInterval = WebAdaptorConstants.HOUR; // refresh interval = 3600000ms i.e. 1 hour
            WebAdaptorConfig config = configurationService.GetCurrentConfig();
            if (config != null)
            {
                // The configured interval is in minutes and Timer.Change takes milliseconds, e.g.
                // 60 gives 60 * 60000 = 3600000 ms, one hour. A value above 35791 minutes
                // overflows int; zero makes the timer fire once only.
                serverRefreshInterval = config.ServerConfigurations._refreshServerListInterval * WebAdaptorConstants.MINUTE_INTERVAL_MS;
                portalRefreshInterval = config.PortalConfigurations._refreshServerListInterval * WebAdaptorConstants.MINUTE_INTERVAL_MS;
            }

            // Both start true so that a component that is not registered, whose timer is never
            // armed, does not count as a failure.
            bool server = true;
            bool portal = true;
            // config is dereferenced here even though it may be null above.
            if(config.ServerConfigurations.ComponentID != WASupportedComponent.None)
                server = s_serverPollingBackgroundTimer.Change(WebAdaptorConstants.INITIAL_DELAY, serverRefreshInterval);
            if(config.PortalConfigurations.ComponentID != WASupportedComponent.None)
                portal = s_portalPollingBackgroundTimer.Change(WebAdaptorConstants.INITIAL_DELAY, portalRefreshInterval);
            // Timer.Change returns false only when the timer cannot be changed, so this logs but
            // does not stop startup.
            if (!(server && portal))
            {
                LOGGER.LogError(localizer["wa_logging_framework_initialize_failure"]);
            }
        }

        /// <summary>
        /// Inner private class to handle background checks of the ArcGIS Server machine
        /// </summary>
        private class BackgroundChecker
        {
            /// <summary>
            /// Localizer to use for localizations
            /// </summary>
            private readonly IStringLocalizer _localizer;

            /// <summary>
            /// Configuration service
            /// </summary>
            private readonly IWebAdaptorConfigurationService _configurationService;

            /// <summary>
            /// List of supported components of Web Adaptor that use web sockets
            /// </summary>
            private readonly WASupportedComponent[] webSocketComponents =
            {
                WASupportedComponent.NotebookServer,
                WASupportedComponent.MissionServer,
                WASupportedComponent.WorkflowmanagerServer
            };

            /// <summary>
            /// Initializes a new instance of the <see cref="BackgroundChecker" /> class.
            /// </summary>
            /// <param name="localizer">Localizer to use for localizations</param>
            /// <param name="configurationService">Configuration service</param>
            public BackgroundChecker(IStringLocalizer localizer, IWebAdaptorConfigurationService configurationService)
            {
                _localizer = localizer;
                _configurationService = configurationService;
            }

            /// <summary>
            /// Runs background service on the ArcGIS Server Nodes
            /// </summary>
            /// <param name="stateInfo">Timer state</param>
            public async void RunServerNodesChecks(object stateInfo)
            {
                try
                {
                    WebAdaptorConfig config = _configurationService.GetCurrentConfig();
                    // An empty WaId means no server registration, so the tick does nothing.
                    if (!string.IsNullOrEmpty(config.ServerConfigurations.WaId))
                    {
                        // Get the server Machines
                        var (modifiedNodeList, isSingleNode, protocol) = await _configurationService.GetServerMachinesAsync(config, false);
                        // When the external URL host is localhost, the machine list is fetched a
                        // second time and only the node list of that second call is kept.
                        if(!isSingleNode && config.ServerConfigurations.Url != null)
                        {
                            UriBuilder externalURI = new UriBuilder(config.ServerConfigurations.Url);
                            if (string.Equals(externalURI.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                            {
                                (modifiedNodeList, _, _) = await _configurationService.GetServerMachinesAsync(config, false);
                            }
                        }
                        // reconfigure load balancer
                        bool isUpdate = await _configurationService.ConfigureLoadBalancer(modifiedNodeList, null, false);
                        // Save server configuration
                        if (isUpdate)
                        {
                            config.ServerConfigurations.Nodes = modifiedNodeList;
                        }
                        // A changed protocol forces a full save even when the nodes did not
                        // change; an empty result keeps the stored protocol.
                        if (!string.IsNullOrEmpty(protocol) && !string.Equals(protocol, config.ServerConfigurations.Protocol, StringComparison.OrdinalIgnoreCase))
                        {
                            isUpdate = true;
                            config.ServerConfigurations.SetProtocol(protocol);
                        }

                        // Call back into root for component specific information like proxy
                        config = _configurationService.PerformWebAdaptorsApiRequest(config, false, out bool errorOccurred);
                        // A failed registration check saves the config, clears the server load
                        // balancer and stops this timer for good; only a new Change call resumes
                        // polling. Unlike the portal check, execution carries on to the websocket
                        // step.
                        if (errorOccurred)
                        {
                            _configurationService.SaveConfig(config, true);
                            _configurationService.ResetServerLoadBalancer();
                            s_serverPollingBackgroundTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                        else
                        {
                            // The second argument of SaveConfig is true only when nodes or
                            // protocol changed.
                            if (isUpdate)
                            {
                                _configurationService.SaveConfig(config, true);
                            }
                            else
                            {
                                _configurationService.SaveConfig(config, false);
                            }
                        }
                        // Only for components that use websockets default to 64 if not able to fetch from server
                        WASupportedComponent registeredComponent = config.ServerConfigurations.ComponentID;
                        if (webSocketComponents.Any<WASupportedComponent>((component) => (component == registeredComponent)))
                        {
                            try
                            {
                                // Set web socket buffer size
                                var webSocketSize = _configurationService.GetWebSocketSize();
                                // Zero or negative sizes keep the current buffer size.
                                if (webSocketSize > 0)
                                {
                                    WebSocketConfig.SetWebSocketSize(webSocketSize);
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure to read the size falls back to 64.
                                WebSocketConfig.SetWebSocketSize(64);
                            }
                        }
                        if (registeredComponent == WASupportedComponent.NotebookServer)
                        {
                            // Only notebook servers keep a container list refreshed.
                            _configurationService.UpdateContainersList();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOGGER.LogError(_localizer["wa_logging_framework_background_checks_error"]);
                    // Exception details go only to debug level; the error line carries the
                    // localized message alone.
                    LOGGER.LogDebug(ex.Message);
                    LOGGER.LogDebug(ex.Source);
                    LOGGER.LogDebug(ex.StackTrace);
                }
            }

            /// <summary>
            /// Runs background service on the Portal Nodes
            /// </summary>
            /// <param name="stateInfo">Timer state</param>
            public async void RunPortalNodesChecks(object stateInfo)
            {
                try
                {
                    WebAdaptorConfig config = _configurationService.GetCurrentConfig();
                    if (!string.IsNullOrEmpty(config.PortalConfigurations.WaId))
                    {
                        // Get the Portal Machines
                        var (modifiedNodeList, isSingleNode, protocol) = await _configurationService.GetPortalMachinesAsync(config, false);
                        if(!isSingleNode && config.PortalConfigurations.Url != null)
                        {
                            UriBuilder externalURI = new UriBuilder(config.PortalConfigurations.Url);
                            if(string.Equals(externalURI.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                            {
                                (modifiedNodeList, isSingleNode, protocol) = await _configurationService.GetPortalMachinesAsync(config, false);
                            }
                        }
                        // reconfigure load balancer
                        bool isUpdate = await _configurationService.ConfigureLoadBalancer(null, modifiedNodeList, false);
                        // Save Portal configuration
                        if (isUpdate)
                        {
                            config.PortalConfigurations.Nodes = modifiedNodeList;

                        }
                        
                        // Call back into root for component specific information like proxy
                        config = _configurationService.PerformWebAdaptorsApiRequest(config, true, out bool errorOccurred);
                        if (errorOccurred)
                        {
                            _configurationService.SaveConfig(config, true);
                            _configurationService.ResetPortalLoadBalancer();
                            s_portalPollingBackgroundTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            // Stops this tick at once; the timer stays disarmed until it is
                            // changed again.
                            return;
                        }
                        else if (isUpdate)
                        {
                            _configurationService.SaveConfig(config, true);
                        }
                        else
                        {
                            _configurationService.SaveConfig(config, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the server check, the summary is logged as information and the
                    // details as errors.
                    LOGGER.LogInformation(_localizer["wa_logging_framework_background_checks_error"]);
                    LOGGER.LogError(ex.Message);
                    LOGGER.LogError(ex.Source);
                    LOGGER.LogError(ex.StackTrace);
                }
            }
        }
    }
}
