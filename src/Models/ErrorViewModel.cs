/*
 * Holds the title, message and help link shown for an error.
 */
namespace ESRI.ArcGIS.WebAdaptor.Models
{
    public class ErrorViewModel
    {
        public string Title { get; set; }
        public string ErrorMessage { get; set; }
        public string HelpLink { get; set; }
    }
}
