/*
 * Portal request contract; controllers pass a null userPrincipalName when no certificate identity
 * is forwarded.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorPortalRequestManager
    {
        Task ProcessRequest(HttpContext context, string userPrincipalName);
        bool ForwardUserIdentity();
    }
}
