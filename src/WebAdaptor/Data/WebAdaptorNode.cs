/*
 * Describes one node by name, with a health flag and a server function.
 */
namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    public class WebAdaptorNode
    {
        internal string Name { get; set; }
        /// <summary>
        /// Volatile, so a health change written by one thread is seen by readers that check Healthy
        /// without taking a lock.
        /// </summary>
        private volatile bool _healthy;
        internal bool Healthy
        {
            get { return _healthy; }
            set { _healthy = value; }
        }
        internal WASupportedComponent ServerFunction { get; set; }
        internal WebAdaptorNode(string name, bool healthy)
        {
            Name = name;
            Healthy = healthy;
        }
    }
}
