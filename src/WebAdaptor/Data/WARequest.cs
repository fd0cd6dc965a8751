/*
 * Groups the values for one web adaptor request: the component as a string and as a parsed enum, a
 * component URL, ports, credentials, a reindex value, the web adaptor URL and an RSA private key.
 * All values live in internal properties, and the constructor sets none of them.
 */
using System.Security.Cryptography;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    public class WARequest
    {
        internal string _componentStr { get; set;  }

        internal WASupportedComponent _component { get; set;  }

        internal string _componentUrl { get; set; }

        internal int _httpsPort { get; set; }

        internal int _httpPort { get; set; }

        internal string _username { get; set; }

        internal string _password { get; set; }

        internal string _reindex { get; set; }

        internal string _webAdaptorUrl { get; set; } 

        internal RSAParameters _privateKey { get; set; }

        public WARequest()
        {
        }
    }
}
