/*
 * Gives the localizers typed classes to name as their base names and aliases the message keys they
 * look up. Each constant repeats the matching WebAdaptorConstants key, so code can take a key from
 * either class and reach the same entry. WebAdaptorResource holds the keys of the messages shown
 * to users; WebAdaptorLogsResource holds those of the log messages.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources
{
    /// <summary>
    /// Keys of the messages meant for the user. The texts stand in WebAdaptorResource.resx; the
    /// localizers are created with nameof(WebAdaptorResource) as their base name.
    /// </summary>
    public static class WebAdaptorResource
    {
        /// <summary>
        /// The user-facing failures behind these keys cover admin tokens, machine lists,
        /// registration, monitoring, version mismatches and timeouts.
        /// </summary>
        internal const string wa_getAdminTokenFailure = WebAdaptorConstants.wa_getAdminTokenFailure;
        internal const string wa_getMachinesFailure = WebAdaptorConstants.wa_getMachinesFailure;
        internal const string wa_getPortalAdminTokenFailure = WebAdaptorConstants.wa_getPortalAdminTokenFailure;
        internal const string wa_portalRegisterWebAdaptorFailure = WebAdaptorConstants.wa_portalRegisterWebAdaptorFailure;
        internal const string wa_portal_not_configured_wacontexturl = WebAdaptorConstants.wa_portal_not_configured_wacontexturl;
        internal const string wa_portalversionmismatch = WebAdaptorConstants.wa_portalversionmismatch;
        internal const string wa_registerWebAdaptorFailure = WebAdaptorConstants.wa_registerWebAdaptorFailure;
        internal const string wa_registerWebAdaptorToMonitorFailure = WebAdaptorConstants.wa_registerWebAdaptorToMonitorFailure;
        internal const string wa_timeoutError = WebAdaptorConstants.wa_timeoutError;
        internal const string wa_versionmismatch = WebAdaptorConstants.wa_versionmismatch;
        internal const string wa_versionmismatch_monitor = WebAdaptorConstants.wa_versionmismatch_monitor;
    }

    /// <summary>
    /// Keys of the log messages. The texts stand in WebAdaptorLogsResource.resx.
    /// </summary>
    public static class WebAdaptorLogsResource
    {
        /// <summary>
        /// These are localized through the logs localizer that WebAdaptorConfigurationService
        /// builds from this class's name.
        /// </summary>
        internal const string wa_logging_getwalist_fail = WebAdaptorConstants.wa_logging_getwalist_fail;
        internal const string wa_logging_http_port = WebAdaptorConstants.wa_logging_http_port;
        internal const string wa_logging_https_port = WebAdaptorConstants.wa_logging_https_port;
        internal const string wa_logging_portal_wareg_succ = WebAdaptorConstants.wa_logging_portal_wareg_succ;
        internal const string wa_logging_reg_success = WebAdaptorConstants.wa_logging_reg_success;
        internal const string wa_logging_regwa_resp = WebAdaptorConstants.wa_logging_regwa_resp;
        internal const string wa_logging_svr_protocol = WebAdaptorConstants.wa_logging_svr_protocol;
        internal const string wa_logging_unreg_wa = WebAdaptorConstants.wa_logging_unreg_wa;
        internal const string wa_logging_unreg_wa_url = WebAdaptorConstants.wa_logging_unreg_wa_url;
        internal const string wa_logging_unregwa_fail = WebAdaptorConstants.wa_logging_unregwa_fail;
        internal const string wa_logging_wa_id = WebAdaptorConstants.wa_logging_wa_id;
        /// <summary>
        /// Also listed in WebAdaptorResource, so the key resolves against whichever localizer looks
        /// it up.
        /// </summary>
        internal const string wa_portalRegisterWebAdaptorFailure = WebAdaptorConstants.wa_portalRegisterWebAdaptorFailure;
    }
}
