/*
 * Registration contract that takes the parsed request and HTTP context and returns JSON.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorRegistrationManager
    {
        JObject Register(WARequest waRequest, HttpContext context);
    }
}
