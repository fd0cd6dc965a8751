/*
 * Hands each request to the portal request manager, first working out a user principal name when
 * one can be forwarded. A name is looked for only when a user is present, the manager reports that
 * identity forwarding is on, the caller signed in with a client certificate, and a cache was
 * injected. The name is read from the cache under the identity name; on a miss it comes from the
 * UPN claim and is then cached. In every other case the manager receives null.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.Controllers
{
    /// <summary>
    /// Defines request receiving action methods
    /// </summary>
    [ServiceFilter(typeof(RequestFilter))]
    public class WebAdaptorPortalRequestController : Controller
    {
        private readonly IWebAdaptorPortalRequestManager _webAdaptorRequestManager;
        private readonly IWebAdaptorCache _cache;

        public WebAdaptorPortalRequestController(IWebAdaptorPortalRequestManager webAdaptorRequestManager, IWebAdaptorCache cache) 
        {
            _webAdaptorRequestManager = webAdaptorRequestManager;
            _cache = cache;
        }

        public async Task ProcessRequest()
        {
            string userPrincipalName = null;
            var currentUser = User;
            // The conditions short-circuit left to right, so ForwardUserIdentity is only asked
            // when a user exists, and any non-certificate sign-in leaves the name null.
            if (currentUser != null && _webAdaptorRequestManager.ForwardUserIdentity() && currentUser.Identity.AuthenticationType == "Certificate" && _cache != null)
            {
                userPrincipalName = (string)_cache.GetObjectFromCache(currentUser.Identity.Name);
                // A null from the cache counts as a miss, so the claim is read again and the cache
                // entry is written again.
                if (userPrincipalName == null)
                {
                    var upnClaim = currentUser.FindFirst(ClaimTypes.Upn);
                    // A certificate without a UPN claim yields null here, and that null is what
                    // gets cached and forwarded.
                    userPrincipalName = upnClaim?.Value;
                    _cache.AddObjectToCache(currentUser.Identity.Name, userPrincipalName, WebAdaptorConstants.DEFAULT_CACHE_EXPIRATION, -1L);
                }
            }
            await _webAdaptorRequestManager.ProcessRequest(HttpContext, userPrincipalName);
        }

    }
}
