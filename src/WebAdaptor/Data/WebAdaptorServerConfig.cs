/*
 * Holds one server connection configuration that serializes by data contract: component ID, URL,
 * node names, ports, protocol, encrypted shared key and role-cache settings. Internal runtime
 * values sit alongside these and have no DataMember, so they are never serialized. DeepClone gives
 * an independent copy, and Reset restores the same defaults the initializers set. Encrypt uses the
 * plain-text shared key to produce an encrypted string that is safe to put in a URL.
 */
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    [DataContract]
    public class WebAdaptorServerConfig
    {
        [DataMember(Name = "component")]
        public string Component { get; set; } = string.Empty;

        /// <summary>
        /// Computed from Component on every read, so it always tracks the string, and an
        /// unrecognized string gives None.
        /// </summary>
        [ IgnoreDataMember ]
        public WASupportedComponent ComponentID => Component.ToWASupportedComponent();

        [DataMember(Name = "url")] 
        public string Url { get; set; } = string.Empty;

        [DataMember(Name = "nodes")] 
        public List<string> Nodes { get; set; } = new List<string>();

        /// <summary>
        /// Nullable, so deserialized data can leave a port null, which is distinct from the -1
        /// default.
        /// </summary>
        [DataMember(Name = "httpPort")] 
        public int? HttpPort { get; set; } = -1;

        [DataMember(Name = "httpsPort")] 
        public int? HttpsPort { get; set; } = -1;

        [DataMember(Name = "id")] 
        public string WaId { get; set; } = string.Empty;

        [DataMember(Name = "sharedKey")] 
        public string EncryptedSharedKey { get; set; } = string.Empty;

        internal int _reconnectServerOnFailureInterval { get; set; } = 1;

        internal int _refreshServerListInterval { get; set; } = 1;

        /// <summary>
        /// The key Encrypt works with. Unlike EncryptedSharedKey it has no DataMember, so it is
        /// never serialized.
        /// </summary>
        internal string _sharedKeyPlainText { get; set; } = string.Empty;

        [DataMember(Name = "protocol")] 
        public string Protocol { get; set; } = Uri.UriSchemeHttp;

        /// <summary>
        /// Set directly rather than derived from Component, so it can differ from ComponentID.
        /// </summary>
        [IgnoreDataMember]
        public WASupportedComponent ServerRole { get; set; }

        [IgnoreDataMember]
        private bool _enableGetRolesForUserMember = true;

        /// <summary>
        /// The serializer goes through this property, since its backing field is excluded.
        /// </summary>
        [DataMember(Name = "enableGetRolesForUser")]
        public bool EnableGetRolesForUser
        {
            get { return _enableGetRolesForUserMember; }
            set { _enableGetRolesForUserMember = value; }
        }

        [DataMember(Name = "roleCache")] 
        public RoleCache RoleCache = new();
        internal bool _isComponentUnavailable { get; set; }

        /// <summary>
        /// Nodes and RoleCache are copied, so the clone does not change with the original.
        /// </summary>
        internal WebAdaptorServerConfig DeepClone()
        {
            // The remaining members are strings, numbers, bools or enums, so plain assignment
            // already keeps them independent of the original.
            WebAdaptorServerConfig clone = new()
            {
                Component = this.Component,
                Url = this.Url,
                Nodes = new List<string>(this.Nodes),
                HttpPort = this.HttpPort,
                HttpsPort = this.HttpsPort,
                WaId = this.WaId,
                EncryptedSharedKey = this.EncryptedSharedKey,
                _reconnectServerOnFailureInterval = this._reconnectServerOnFailureInterval,
                _refreshServerListInterval = this._refreshServerListInterval,
                _sharedKeyPlainText = this._sharedKeyPlainText,
                _isComponentUnavailable = this._isComponentUnavailable,
                Protocol = this.Protocol,
                EnableGetRolesForUser = this.EnableGetRolesForUser,
                RoleCache = new RoleCache
                {
                    EnableRoleCache = this.RoleCache.EnableRoleCache,
                    NumberOfUsers = this.RoleCache.NumberOfUsers,
                    Expiration = this.RoleCache.Expiration,
                    CacheAllRolesInMemory = this.RoleCache.CacheAllRolesInMemory
                },
                ServerRole = this.ServerRole
            };

            return clone;
        }

        internal string Encrypt(string url)
        {
            // Encrypts with _sharedKeyPlainText, so that key must be set before this is called.
            var ret = Security.WebAdaptorAESEncryptor.Encrypt(url, _sharedKeyPlainText);
            // Replaces +, / and =, which have special meaning in URLs, with -, _ and . instead;
            // for example "ab+c/d==" becomes "ab-c_d..".
            return ret.Replace('+', '-').Replace('/', '_').Replace('=', '.');
        }

        /// <summary>
        /// Restores every default from the initializers but keeps the same RoleCache object and
        /// resets it in place.
        /// </summary>
        internal void Reset()
        {
            ServerRole = WASupportedComponent.None;
            Component = string.Empty;
            Url = string.Empty;
            Nodes = new List<string>();
            HttpPort = -1;
            HttpsPort = -1;
            WaId = string.Empty;
            EncryptedSharedKey = string.Empty;
            _refreshServerListInterval = 1;
            _reconnectServerOnFailureInterval = 1;
            _sharedKeyPlainText = string.Empty;
            _isComponentUnavailable = false;
            EnableGetRolesForUser = true;
            Protocol = Uri.UriSchemeHttp;
            RoleCache.Reset();
        }

         internal void SetProtocol(string protocol)
        {
            Protocol = protocol;
        }
    }
}
