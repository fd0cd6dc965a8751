using System;
using System.Text;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils
{
    internal static class WebAdaptorConstants
    {
        internal const string GET = "GET";
        internal const string POST = "POST";
        internal const string PUT = "PUT";
        internal const string PATCH = "PATCH";
        internal const string DELETE = "DELETE";
        internal const string OPTIONS = "OPTIONS";
        internal const string HEAD = "HEAD";

        internal const string HTTP = "HTTP";
        internal const string HTTPS = "HTTPS";
        internal const string HTTP_PROTOCOL1_1 = "HTTP/1.1";
        internal const string http = "http";
        internal const string https = "https";

        public const string STATUS_MOVED = "301"; //Permanent redirect, 301 Moved Permanently.
        public const string STATUS_FOUND = "302"; //Temporary redirect, 302 Found / 303 See Other.
        public const string STATUS_SEE_OTHER = "303"; //Temporary redirect, 302 Found / 303 See Other.
        public const string STATUS_NOT_MODIFIED = "304"; //Caching, 304 Not Modified.

        internal const string wa_displayRightToLeft = "wa_displayRightToLeft";
        internal const string wa_IE_browser_error = "Internet Explorer is not a supported web browser. Refer to the following link to learn about the supported web browsers:\n";
        internal const string status = "status";
        internal const string lastUpdated = "lastUpdated";
        internal const string txt_description = "txt_description";
        internal const string baseComponentUrl = "baseComponentUrl";

        internal const string wa_status_lastUpdated = "wa_status_lastUpdated";
        internal const string wa_serviceDirectoryDesc1 = "wa_serviceDirectoryDesc1";
        internal const string wa_MissionServerRestDesc = "wa_MissionServerRestDesc";
        internal const string wa_MonitorRestDesc = "wa_MonitorRestDesc";
        internal const string wa_adminNotebbokServerDirectoryDesc = "wa_adminNotebbokServerDirectoryDesc";
        internal const string wa_portalURLDesc1 = "wa_portalURLDesc1";

        internal const string adminEndpoint = "/admin";
        internal const string restEndpoint = "/rest";
        internal const string monitorEndpoint = "/monitor";
        internal const string homeAppEndpoint = "/home";
        internal const string servicesEndpoint = "/rest/services";
        internal const string webadaptor = "webadaptor";

        internal const string ags_block_message = "ags_block_message";
        internal const string ags_block_message1 = "ags_block_message1";
        internal const string ags_block_message_monitor = "ags_block_message_monitor";

        internal const string wa_help = "wa_help";
        internal const string wa_about = "wa_about";
        internal const string wa_help_tip = "wa_help_tip";

        internal const string wa_iis = "wa_iis";
        internal const string waInfo1 = "waInfo1";
        internal const string wa_version = "wa_version";
        internal const string wa_build = "wa_build";
        internal const string wa_description2 = "wa_description2";
        internal const string wa_config_server_or_portal = "wa_config_server_or_portal";
        internal const string wa_config_server = "wa_config_server";
        internal const string wa_config_portal = "wa_config_portal";
        internal const string wa_config_notebookserver = "wa_config_notebookserver";
        internal const string wa_config_missionserver = "wa_config_missionserver";
        internal const string wa_config_geoeventserver = "wa_config_geoeventserver";
        internal const string wa_config_workflowmanagerserver = "wa_config_workflowmanagerserver";
        internal const string wa_config_videoserver = "wa_config_videoserver";
        internal const string wa_config_monitor = "wa_config_monitor";
        internal const string wa_config_datapipelines = "wa_config_datapipelines";
        internal const string wa_config_next = "wa_config_next";
        internal const string wa_changeconfigurationmessage = "wa_changeconfigurationmessage";
        internal const string wa_changeconfigurationtooltip = "wa_changeconfigurationtooltip";
        internal const string wa_changeconfigurationtooltip1 = "wa_changeconfigurationtooltip1";
        internal const string wa_changeconfigurationtooltip2 = "wa_changeconfigurationtooltip2";
        internal const string wa_portal_prerequisite = "wa_portal_prerequisite";
        internal const string waConfigError1 = "waConfigError1";
        internal const string waConfigServerError1 = "waConfigServerError1";
        internal const string waConfigServerError3 = "waConfigServerError3";
        internal const string serverConfigStatus = "serverConfigStatus";
        internal const string portalConfigStatus = "portalConfigStatus";

        internal const string isConfigured = "isConfigured";
        internal const string wa_portal_configured_status = "wa_portal_configured_status";
        internal const string wa_server_configured_status = "wa_server_configured_status";
        internal const string wa_server_configured_status_notebookserver = "wa_server_configured_status_notebookserver";
        internal const string wa_server_configured_status_missionserver = "wa_server_configured_status_missionserver";
        internal const string wa_server_configured_status_geoeventserver = "wa_server_configured_status_geoeventserver";
        internal const string wa_server_configured_status_workflowmanagerserver = "wa_server_configured_status_workflowmanagerserver";
        internal const string wa_server_configured_status_videoserver = "wa_server_configured_status_videoserver";
        internal const string wa_server_configured_status_monitor = "wa_server_configured_status_monitor";
        internal const string wa_server_configured_status_data_pipelines = "wa_server_configured_status_data_pipelines";

        internal const string WEBADAPTOR_CONFIG = "WebAdaptor.config";
        internal const string WEBADAPTOR_HELP = "WebAdaptorHelp";
        internal const string currentUrl = "currentUrl";
        internal const string componentInfo = "componentInfo";
        internal const string siteUrlLabel = "siteUrlLabel";
        internal const string wa_configPageGisServerToolTip = "wa_configPageGisServerToolTip";
        internal const string exampleUrl = "exampleUrl";
        internal const string wa_userNameLabel = "wa_userNameLabel";

        internal const string WEBADAPTOR_RESOURCE = "WebAdaptorResource";
        internal const string wa_configPageAdminUserNameToolTip = "wa_configPageAdminUserNameToolTip";
        internal const string wa_configPageAdminPasswordToolTip = "wa_configPageAdminPasswordToolTip";
        internal const string wa_configPageEnableAdminToolTip = "wa_configPageEnableAdminToolTip";
        internal const string wa_submitButton = "wa_submitButton";
        internal const string wa_passwordLabel = "wa_passwordLabel";
        internal const string exponent = "exponent";
        internal const string modulus = "modulus";

        internal const string wa_status_machinesList = "wa_status_machinesList";
        internal const string wa_portal_machinesList = "wa_portal_machinesList";
        internal const string wa_status_machinesList_notebookserver = "wa_status_machinesList_notebookserver";
        internal const string wa_status_machinesList_missionserver = "wa_status_machinesList_missionserver";
        internal const string wa_status_machinesList_geoeventserver = "wa_status_machinesList_geoeventserver";
        internal const string wa_status_machinesList_workflowmanagerserver = "wa_status_machinesList_workflowmanagerserver";
        internal const string wa_status_machinesList_videoserver = "wa_status_machinesList_videoserver";
        internal const string wa_status_machinesList_monitor = "wa_status_machinesList_monitor";
        internal const string wa_status_machinesList_data_pipelines = "wa_status_machinesList_data_pipelines";

        internal const string wa_status_noMachines = "wa_status_noMachines";
        internal const string wa_portalstatus_noMachines = "wa_portalstatus_noMachines";
        internal const string wa_status_noMachines_nbserver = "wa_status_noMachines_nbserver";
        internal const string wa_status_noMachines_missionserver = "wa_status_noMachines_missionserver";
        internal const string wa_status_noMachines_geoeventserver = "wa_status_noMachines_geoeventserver";
        internal const string wa_status_noMachines_workflowmanagerserver = "wa_status_noMachines_workflowmanagerserver";
        internal const string wa_status_noMachines_videoserver = "wa_status_noMachines_videoserver";
        internal const string wa_status_noMachines_monitor = "wa_status_noMachines_monitor";
        internal const string wa_status_noMachines_data_pipelines = "wa_status_noMachines_data_pipelines";


        internal const string wa_config_prev = "wa_config_prev";
        internal const string wa_configPageAdminUserNameToolTipNotebookServer = "wa_configPageAdminUserNameToolTipNotebookServer";
        internal const string wa_configPageAdminUserNameToolTipMissionServer = "wa_configPageAdminUserNameToolTipMissionServer";
        internal const string wa_configPageAdminUserNameToolTipGeoEventServer = "wa_configPageAdminUserNameToolTipGeoEventServer";
        internal const string wa_configPageAdminUserNameToolTipWorkFlowManagerServer = "wa_configPageAdminUserNameToolTipWorkFlowManagerServer";
        internal const string wa_configPageAdminUserNameToolTipVideoServer = "wa_configPageAdminUserNameToolTipVideoServer";
        internal const string wa_configPageAdminUserNameToolTipMonitor = "wa_configPageAdminUserNameToolTipMonitor";
        internal const string wa_configPageAdminUserNameToolTipDataPipelines = "wa_configPageAdminUserNameToolTipDataPipelines";

        internal const string wa_configPageAdminPasswordToolTipNoteBookServer = "wa_configPageAdminPasswordToolTipNoteBookServer";
        internal const string wa_configPageAdminPasswordToolTipMissionServer = "wa_configPageAdminPasswordToolTipMissionServer";
        internal const string wa_configPageAdminPasswordToolTipGeoEventServer = "wa_configPageAdminPasswordToolTipGeoEventServer";
        internal const string wa_configPageAdminPasswordToolTipWorkFlowManagerServer = "wa_configPageAdminPasswordToolTipWorkFlowManagerServer";
        internal const string wa_configPageAdminPasswordToolTipVideoServer = "wa_configPageAdminPasswordToolTipVideoServer";

        internal const string wa_configPageGisServerToolTipNotebookServer = "wa_configPageGisServerToolTipNotebookServer";
        internal const string wa_configPageGisServerToolTipMissionServer = "wa_configPageGisServerToolTipMissionServer";
        internal const string wa_configPageGisServerToolTipGeoEventServer = "wa_configPageGisServerToolTipGeoEventServer";
        internal const string wa_configPageGisServerToolTipWorkFlowManagerServer = "wa_configPageGisServerToolTipWorkFlowManagerServer";
        internal const string wa_configPageGisServerToolTipVideoServer = "wa_configPageGisServerToolTipVideoServer";

        internal const string wa_configPageAdminPasswordToolTipMonitor = "wa_configPageAdminPasswordToolTipMonitor";
        internal const string wa_configPageAdminPasswordToolTipDataPipelines = "wa_configPageAdminPasswordToolTipDataPipelines";
        internal const string wa_configPageGisServerToolTipMonitor = "wa_configPageGisServerToolTipMonitor";
        internal const string wa_configPageGisServerToolTipDataPipelines = "wa_configPageGisServerToolTipDataPipelines";
       
        internal const string wa_portal_description1 = "wa_portal_description1";
        internal const string wa_portal_portalUrlLabel = "wa_portal_portalUrlLabel";
        internal const string wa_portal_configPagePortalToolTip = "wa_portal_configPagePortalToolTip";
        internal const string wa_portal_exampleUrl = "wa_portal_exampleUrl";
        internal const string wa_portalConfigPageAdminUserNameToolTip = "wa_portalConfigPageAdminUserNameToolTip";
        internal const string wa_portalConfigPageAdminPasswordToolTip = "wa_portalConfigPageAdminPasswordToolTip";

        internal const string wa_portal_loading_message = "wa_portal_loading_message";
        internal const string wa_portal_loading_message1 = "wa_portal_loading_message1";

        internal const string portalExponent = "portalExponent";
        internal const string portalModulus = "portalModulus";
        internal const string wa_portal_fqdn_reqd = "wa_portal_fqdn_reqd";
        internal const string wa_portal_not_configured_wacontexturl = "wa_portal_not_configured_wacontexturl";

        internal const String wa_getAdminTokenFailure = "wa_getAdminTokenFailure";

        internal const string httpsUrlPrefix = "https://";
        internal const string httpUrlPrefix = "http://";
        internal const string ApplicationPath = "arcgis";
        internal const string wa_application_error = "wa_application_error";
        internal const string wa_adminOperationsNotAllowed = "wa_adminOperationsNotAllowed";
        internal const string wa_portaladminOperationsNotAllowed = "wa_portaladminOperationsNotAllowed";
        
        internal const string waPortalStatus = "waPortalStatus";
        internal const string waPortalConfigError1 = "waPortalConfigError1";
        internal const string waPortalConfigError2 = "waPortalConfigError2";
        internal const string wa_portal_prereq_desc1 = "wa_portal_prereq_desc1";
        internal const string wa_portal_prereq_desc2 = "wa_portal_prereq_desc2";
        internal const string wa_portal_prereq_desc3 = "wa_portal_prereq_desc3";

        internal const string waPortalErrorLink = "waPortalErrorLink";
        internal const string wa_portalnohttps = "wa_portalnohttps";
        internal const string wa_portal_prerq_https_443reqd = "wa_portal_prerq_https_443reqd";
        internal const string wa_portal_prereq_https_desc1 = "wa_portal_prereq_https_desc1";
        internal const string wa_portal_prereq_https_desc2 = "wa_portal_prereq_https_desc2";
        internal const string wa_portal_prereq_https_desc3 = "wa_portal_prereq_https_desc3";
        internal const string wa_portal_prerq_https_desc1_443reqd = "wa_portal_prerq_https_desc1_443reqd";


        internal const string INSTALL_LINK = "https://docs.example/en/web-adaptor/latest/install/iis/install-arcgis-web-adaptor-server.htm";
        internal const string SSL_HELP_LINK = "https://docs.example/en/web-adaptor/latest/install/iis/enable-https-on-your-web-server-portal-.htm";
        internal const string SYSTEM_REQUREMENTS_LINK = "https://docs.example/en/system-requirements/latest/windows/arcgis-web-adaptor-system-requirements.htm";

        internal const string DECRYPT_KEY = "<DECRYPT_KEY_PLACEHOLDER>";

        internal const int UTIL_CLIENT_TIMEOUT_MINUTES = 30;

        internal const string INTER_NETWORK = "InterNetwork";
        internal const string LOCALHOST = "localhost";

        internal const string SERVER_PORT = "SERVER_PORT";
        internal const string SERVER_PORT_SECURE = "SERVER_PORT_SECURE";
        internal const string SERVER_NAME = "SERVER_NAME";
        internal const string NON_SECURE_PROTOCOL = "0";

        internal const string HEX_FORMAT = "{0:x2}";

        internal const string SERVER_ID = "server";
        internal const string SERVER = "ArcGIS Server";
        internal const string PORTAL_ID = "portal";
        internal const string PORTAL = "Portal for ArcGIS" ;
        internal const string NOTEBOOK_SERVER_ID = "notebookserver";
        internal const string NOTEBOOK_SERVER = "Notebook Server";
        internal const string MISSION_SERVER_ID = "missionserver";
        internal const string MISSION_SERVER = "Mission Server";
        internal const string GEOANALYTICS_SERVER_ID = "geoeventserver";
        internal const string GEOEVENT_SERVER = "GeoEvent Server";
        internal const string VIDEO_SERVER_ID = "videoserver";
        internal const string ARCGIS_MONITOR_ID = "monitor";
        internal const string ARCGIS_MONITOR = "ArcGIS Monitor";
        internal const string VIDEO_SERVER = "Video Server";
        internal const string WORKFLOWMANAGER_SERVER_ID = "workflowmanagerserver";
        internal const string WORKFLOWMANAGER_SERVER = "Workflowmanager Server";
        internal const string DATA_PIPELINES_SERVER_ID = "datapipelinesserver";
        internal const string DATA_PIPELINE_SERVER = "Data Pipelines Server";

        internal const string wa_server_example = "wa_server_example";
        internal const string wa_missionserver_example = "wa_missionserver_example";
        internal const string wa_notebookserver_example = "wa_notebookserver_example";
        internal const string wa_geoeventserver_example = "wa_geoeventserver_example";
        internal const string wa_workflowmanagerserver_example = "wa_workflowmanagerserver_example";
        internal const string wa_videoserver_example = "wa_videoserver_example";
        internal const string wa_monitor_example = "wa_monitor_example";
        internal const string wa_data_pipelines_example = "wa_data_pipelines_example";


        internal const string wa_description_server = "wa_description_server";
        internal const string wa_description_notebook_server = "wa_description_notebook_server";
        internal const string wa_description_mission_server = "wa_description_mission_server";
        internal const string wa_description_workflowmanager_server = "wa_description_workflowmanagerserver";
        internal const string wa_description_geoevent_server = "wa_description_geoevent_server";
        internal const string wa_description_video_server = "wa_description_video_server";
        internal const string wa_description_monitor = "wa_description_monitor";
        internal const string wa_description_data_pipelines_server = "wa_description_data_pipelines_server";

        internal const int DEFAULTPORT_HTTP = 80;
        internal const int DEFAULTPORT_HTTPS = 443;
        internal const int DEFAULT_PORTAL_HTTPS_PORT = 7443;
        internal const int DEFAULT_PORTAL_HTTP_PORT = 7080;
        internal const int DEFAULT_TURING_SERVER_HTTPS_PORT = 11443;
        internal const int DEFAULT_TURING_SERVER_HTTP_PORT = 11080;
        internal const int DEFAULT_MISSION_SERVER_HTTP_PORT = 20080;
        internal const int DEFAULT_MISSION_SERVER_HTTPS_PORT = 20443;
        internal const int DEFAULT_MISSION_SERVER_WSS_PORT = 20301;
        internal const int DEFAULT_MISSION_SERVER_WSS_PORT_EVENTS = 20301;
        internal const int DEFAULT_SERVER_HTTP_PORT = 6080;
        internal const int DEFAULT_SERVER_HTTPS_PORT = 6443;
        internal const int DEFAULT_WORKFLOWMANAGER_SERVER_HTTP_PORT = 13080; 
        internal const int DEFAULT_WORKFLOWMANAGER_SERVER_HTTPS_PORT = 13443;
        internal const int DEFAULT_GEOEVENT_SERVER_HTTP_PORT = 20080;
        internal const int DEFAULT_GEOEVENT_SERVER_HTTPS_PORT = 20443;
        internal const int DEFAULT_VIDEO_SERVER_HTTP_PORT = 21080;
        internal const int DEFAULT_VIDEO_SERVER_HTTPS_PORT = 21443;
        internal const int DEFAULT_MONITOR_HTTP_PORT = 30080;
        internal const int DEFAULT_DATA_PIPELINES_HTTP_PORT = 14080;
        internal const int DEFAULT_DATA_PIPELINES_HTTPS_PORT = 14443;
        internal const int DEFAULT_MONITOR_HTTPS_PORT = 30443;

        internal const int INITIAL_DELAY = 10000; //10secs
        internal const int MINUTE_INTERVAL_MS = 60000; //1min
        internal const int HOUR = 3600000;

        internal const string NODE_NAME = "nodeName";
        internal const string WEBADAPTOR_LOGS_RESOURCE = "WebAdaptorLogsResource";
        internal const string wa_logging_unreg_wa = "wa_logging_unreg_wa";
        internal const string wa_logging_unregwa_fail = "wa_logging_unregwa_fail";
        internal const string wa_registerWebAdaptorFailure = "wa_registerWebAdaptorFailure";
        internal const string wa_registerWebAdaptorToMonitorFailure = "wa_registerWebAdaptorToMonitorFailure";
        internal const string wa_logging_get_request = "wa_logging_get_request";
        internal const string wa_logging_http_response_code = "wa_logging_http_response_code";
        internal const string wa_logging_http_response = "wa_logging_http_response";
        internal const string wa_logging_http_port = "wa_logging_http_port";
        internal const string wa_logging_http_url_req = "wa_logging_http_url_req";
        internal const string wa_logging_https_port = "wa_logging_https_port";
        internal const string wa_logging_https_url_req = "wa_logging_https_url_req";
        internal const string wa_logging_get_request_error = "wa_logging_get_request_error";
        internal const string wa_logging_post_request = "wa_logging_post_request";
        internal const string wa_logging_post_request_error = "wa_logging_post_request_error";
        internal const string wa_logging_wa_id = "wa_logging_wa_id";
        internal const string wa_logging_svr_protocol = "wa_logging_svr_protocol";
        internal const string wa_logging_reg_success = "wa_logging_reg_success";
        internal const string wa_logging_getmachines_req = "wa_logging_getmachines_req";
        internal const string wa_logging_getmachines_resp = "wa_logging_getmachines_resp";
        internal const string wa_logging_gemachines_reqfail = "wa_logging_gemachines_reqfail";
        internal const string wa_logging_getmachines_req_fail = "wa_logging_getmachines_req_fail";
        internal const string wa_logging_getsystemprops_resp = "wa_logging_getsystemprops_resp";
        internal const string wa_logging_getwa_req_fail = "wa_logging_getwa_req_fail";
        internal const string wa_logging_config_req_url = "wa_logging_config_req_url";
        internal const string wa_logging_next_node = "wa_logging_next_node";
        internal const string wa_logging_waconfig_404_resp = "wa_logging_waconfig_404_resp";
        internal const string wa_logging_unreg_wa_url = "wa_logging_unreg_wa_url";
        internal const string wa_logging_healthcheck_status = "wa_logging_healthcheck_status";
        internal const string wa_logging_update_nodelist = "wa_logging_update_nodelist";
        internal const string wa_logging_updated_nodelist = "wa_logging_updated_nodelist";
        
        internal const string wa_logging_remove_node = "wa_logging_remove_node";
        internal const string wa_logging_remove_all_nodes = "wa_logging_remove_all_nodes";
        internal const string wa_logging_health_check = "wa_logging_health_check";
        internal const string wa_logging_add_node = "wa_logging_add_node";
        internal const string wa_logging_mark_node = "wa_logging_mark_node";
        internal const string wa_logging_load_config_file_fail = "wa_logging_load_config_file_fail";
        internal const string wa_logging_framework_background_checks_error = "wa_logging_framework_background_checks_error";
        internal const string wa_logging_framework_initialize_failure = "wa_logging_framework_initialize_failure";

        internal const string wa_logging_not_registered = "wa_logging_not_registered";
        internal const string wa_logging_send_request_error = "wa_logging_send_request_error";
        internal const string wa_logging_proxy_url = "wa_logging_proxy_url";
        internal const string wa_logging_construct_request_url_error = "wa_logging_construct_request_url_error";
        internal const string wa_logging_getwalist_fail = "wa_logging_getwalist_fail";

        internal const string wa_logging_portal_healthcheck_status = "wa_logging_portal_healthcheck_status";
        internal const string wa_logging_portal_wareg_succ = "wa_logging_portal_wareg_succ";
        internal const string wa_logging_regwa_resp = "wa_logging_regwa_resp";
        internal const string wa_logging_getmachines_requrl = "wa_logging_getmachines_requrl";
        internal const string wa_logging_portal_gemachines_reqfail = "wa_logging_portal_gemachines_reqfail";
        internal const string wa_logging_req_failed = "wa_logging_req_failed";
       
        internal const string wa_portalversionmismatch = "wa_portalversionmismatch";

        internal const int EXECUTION_TIME = 100000000;
        internal const int BUFFER_SIZE = 8;
        internal const string URL_SEPARATOR_STRING = "/";
        internal const string COLON = ":";
        internal static char[] URL_SEPARATOR = { URL_SEPARATOR_STRING[0] };
        internal const string TOKENS = "tokens";
        internal const string GENERATE_TOKEN = "generatetoken";
        internal const string HOME = "home";

        internal const long DEFAULT_CACHE_EXPIRATION = 6000;
        internal const long DEFAULT_COOKIE_EXPIRATION = 300;

        
        internal const string HTTP_HEADER_ATTRIBUTE_LOCATION = "Location"; //redirect location

        //http headers
        internal const string SET_COOKIE = "Set-Cookie";
        internal const string HTTP_HEADER_ATTRIBUTE_KEEPALIVE = "Keep-Alive";
        internal const string HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH = "Content-Length";
        internal const string HTTP_HEADER_ATTRIBUTE_CONTENT_TYPE = "Content-Type";
        internal const string HTTP_HEADER_ATTRIBUTE_CONTENT_ENCODING = "Content-Encoding";
        internal const string HTTP_HEADER_APPLICATION_ZIP = "application/zip";
        internal const string HTTP_HEADER_APPLICATION_NETCDF = "application/x-netcdf";
        internal const string CONTENT_TYPE_OCTET_STREAM = "application/octet-stream";

        internal const string HTTP_HEADER_ATTRIBUTE_CACHE_CONTROL = "Cache-Control";
        internal const string TRANSFER_ENCODING = "Transfer-Encoding";
        internal const string HTTP_HEADER_WWW_AUTHENTICATE = "WWW-Authenticate";
        internal const string DISPOSITION = "Content-Disposition";
        internal const string X_ESRI_STREAM_RESPONSE = "X-Esri-Stream-Response";

        //cache-control directives
        internal const string CACHE_internal = "internal";
        internal const string CACHE_PUBLIC = "public";
        internal const string CACHE_PRIVATE = "private";
        internal const string CACHE_NO_CACHE = "no-cache";
        internal const string CACHE_NO_STORE = "no-store";
        internal const string CACHE_NO_TRANSFROM = "no-transform";
        internal const string CACHE_MUST_REVALIDATE = "must-revalidate";
        internal const string CACHE_PROXY_REVALIDATE = "proxy-revalidate";
        internal const string CACHE_MAX_AGE = "max-age";

        internal const string HTTP_HEADER_ATTRIBUTE_CONNECTION = "Connection";
        internal const string ACCEPT = "Accept";
        internal const string HOST = "Host";
        internal const string USER_AGENT = "User-Agent";

        internal const string HTTP_HEADER_ATTRIBUTE_REFERER = "Referer";
        internal const string referer = "referer";
        internal const string EXPECT = "Expect";
        internal const string HTTP_HEADER_ATTRIBUTE_IF_MODIFIED_SINCE = "If-Modified-Since";
        internal const string HTTP_HEADER_ATTRIBUTE_DATE = "Date";
        internal const string HTTP_HEADER_ATTRIBUTE_RANGE = "Range";
        internal const string COMMON_CHUNKED = "chunked";
        internal const string HTTP_HEADER_BYTES = "bytes";
       
        internal const string X_FORWARD_URL_BASE = "X-Forwarded-Url-Base";
        internal const string X_FORWARDED_REQUEST_CONTEXT= "X-Forwarded-Request-Context";
        internal const string X_HTTP_METHOD_OVERRIDE = "X-HTTP-Method-Override";
        internal const string REMOTE_USER = "REMOTE-USER";

        internal const string WEBADAPTORID = "webAdaptorID";

        internal const string PORTAL_WEBADAPTORID = "portalWebAdaptorID";      
        
        internal const string X_FORWARDED_FOR = "X-Forwarded-For";

        internal const string HTTP_HEADER_ATTRIBUTE_IF_NONE_MATCH = "If-None-Match";
        internal const string Location = "Location";//Moved Permanently

        internal const string FRAMEWORK_FAILURE = "Failed to Initialize the Web Adaptor Framework.";
        internal const string wa_getMachinesFailure = "wa_getMachinesFailure";
        internal const string wa_versionmismatch = "wa_versionmismatch";
        internal const string wa_versionmismatch_monitor = "wa_versionmismatch_monitor";
        internal const string wa_timeoutError = "wa_timeoutError";
        internal const string wa_webAdaptorAccessedRemotely = "wa_webAdaptorAccessedRemotely";
        internal const string wa_no_server_nodes = "wa_no_server_nodes";
        internal const string wa_https_req = "wa_https_req";
        internal const string wa_getPortalAdminTokenFailure = "wa_getPortalAdminTokenFailure";
        internal const string wa_portalRegisterWebAdaptorFailure = "wa_portalRegisterWebAdaptorFailure";
        internal const string wa_server_not_configured_status = "wa_server_not_configured_status";
        internal const string wa_portal_not_configured = "wa_portal_not_configured";
        internal const string wa_no_portalnodes = "wa_no_portalnodes";
        internal const string wa_serialization_failed = "wa_serialization_failed";
        internal const string WebContextUrlNotConfigured = "WebContextUrlNotConfigured";
        internal const string ROLE_COOKIE = "AGSWA_ROLES";

        //Help Link
        internal const string HELP_PREFIX = "https://docs.example/en/web-adaptor/";
        internal const string HELP_SUFFIX = "/install/iis/welcome-arcgis-web-adaptor-install-guide.htm";
        internal const string HELP_SUFFIX_CONFIGURE_MULTIPLE_WA = "/install/iis/configure-multiple-arcgis-web-adaptors.htm";

        //Key RSA KeyPair Size       
        internal const Int32 DEFAULT_RSA_KEY_SIZE = 2048;
        public static string MEDIA_TYPE_FORM = "application/x-www-form-urlencoded";
        public static string MEDIA_TYPE_JSON = "application/json";
        
    }
}
