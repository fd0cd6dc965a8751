/*
 * Lists the component kinds the adaptor can front. Every member except None carries a lowercase
 * Description string.
 */
using System.ComponentModel;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    public enum WASupportedComponent
    {
        /// <summary>
        /// None has no Description attribute, so reading a description for it finds none.
        /// </summary>
        None,
        [Description("server")]
        Server,
        [Description("portal")]
        Portal,
        [Description("missionserver")]
        MissionServer,
        [Description("notebookserver")]
        NotebookServer,
        [Description("videoserver")]
        VideoServer,
        /// <summary>
        /// The description "monitor" does not follow the member name ArcGISMonitor.
        /// </summary>
        [Description("monitor")]
        ArcGISMonitor,
        [Description("geoeventserver")]
        GeoeventServer,
        [Description("workflowmanagerserver")]
        WorkflowmanagerServer,
        [Description("datapipelinesserver")]
        DataPipelinesServer
    }
}
