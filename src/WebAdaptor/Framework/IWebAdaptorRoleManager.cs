/*
 * Builds a remote-user string from the HTTP context and an optional principal name; portal
 * requests use their own variant.
 */
using Microsoft.AspNetCore.Http;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorRoleManager
    {
        string GetRemoteUserString(HttpContext context, string userPrincipalName);
        string GetRemoteUserStringForPortal(HttpContext context, string userPrincipalName);
    }
}
