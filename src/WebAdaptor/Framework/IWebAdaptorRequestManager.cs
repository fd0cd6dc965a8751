/*
 * General request contract; userPrincipalName is null unless a certificate identity is forwarded.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorRequestManager
    {
        Task ProcessRequest(HttpContext context, string userPrincipalName);
        bool ForwardUserIdentity();
    }
}
