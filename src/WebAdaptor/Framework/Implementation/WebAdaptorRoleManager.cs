using Microsoft.AspNetCore.Http;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    /// <summary>
    /// Gives the name of the signed-in user that the REMOTE-USER header forwards.
    /// </summary>
    public class WebAdaptorRoleManager : IWebAdaptorRoleManager
    {
        /// <summary>
        /// The given user principal name, else the signed-in identity's name; null for an
        /// anonymous user.
        /// </summary>
        public string GetRemoteUserString(HttpContext context, string userPrincipalName)
        {
            var identity = context.User?.Identity;
            if (identity == null || !identity.IsAuthenticated)
            {
                return null;
            }
            return string.IsNullOrEmpty(userPrincipalName) ? identity.Name : userPrincipalName;
        }

        /// <summary>
        /// The portal takes the same user string.
        /// </summary>
        public string GetRemoteUserStringForPortal(HttpContext context, string userPrincipalName)
        {
            return GetRemoteUserString(context, userPrincipalName);
        }
    }
}
