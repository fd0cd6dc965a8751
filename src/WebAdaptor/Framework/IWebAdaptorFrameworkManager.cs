/*
 * Contract with one call that initializes the adaptor framework.
 */
namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorFrameworkManager
    {
        void InitializeFramework();
    }
}
