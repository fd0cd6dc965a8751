using System.Runtime.Serialization;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    /// <summary>
    /// The adaptor's whole configuration, saved as JSON in WebAdaptor.config by the data contract
    /// names: the server-type registration, the portal registration and the adaptor's own settings.
    /// </summary>
    [DataContract]
    public class WebAdaptorConfig
    {
        [DataMember(Name = "server")]
        public WebAdaptorServerConfig ServerConfigurations { get; set; } = new();

        [DataMember(Name = "portal")]
        public WebAdaptorPortalConfig PortalConfigurations { get; set; } = new();

        /// <summary>
        /// Sends the signed-in user's name, encrypted, in the REMOTE-USER header.
        /// </summary>
        [DataMember(Name = "forwardUserIdentity")]
        public bool ForwardUserIdentity { get; set; }

        /// <summary>
        /// Lets requests for the back end's administrative endpoints through the adaptor.
        /// </summary>
        [DataMember(Name = "enableAdminAccess")]
        public bool EnableAdminAccess { get; set; }
    }

    /// <summary>
    /// The portal registration: the server settings plus the check of the adaptor's port.
    /// </summary>
    [DataContract]
    public class WebAdaptorPortalConfig : WebAdaptorServerConfig
    {
        /// <summary>
        /// When set, the adaptor registers with a portal only when it is reached on the default port.
        /// </summary>
        [DataMember(Name = "enableDefaultPortValidation")]
        public bool EnableDefaultPortValidation { get; set; }
    }
}
