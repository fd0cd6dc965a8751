/*
 * Keeps a process-wide list of nodes with health flags, plus a separate per-host map of workflow
 * health, and hands out healthy node names in round-robin order. All state is static and shared by
 * every caller. The map is read and changed under _workflowLock, and wherever both locks are held,
 * _nodesLock is taken first. GetNextNode needs only the node's own flag.
 * GetNextWorkflowManagerNode also needs a true entry in the map, and both methods advance the same
 * _lastRedirect cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    internal class WebAdaptorServerNodes 
    {
        private static List<WebAdaptorNode> _waNodes = new List<WebAdaptorNode>();
        /// <summary>
        /// Keyed by host name, and a missing host counts as unhealthy. Entries can exist for hosts
        /// that are not in the node list.
        /// </summary>
        private static readonly Dictionary<string, bool> workFlowManagerHealthChecks = new Dictionary<string, bool>();
        private static readonly object _nodesLock = new object();
        private static readonly object _workflowLock = new object();
        /// <summary>
        /// Shared by both round-robin methods, so mixing calls to them interleaves their positions.
        /// </summary>
        private static int _lastRedirect = 0;
        public static void SetInitialNodesStatus(List<WebAdaptorNode> initialNodesStatus)
        {
            if (initialNodesStatus != null)
            {
                // The passed list becomes the shared list itself, not a copy, and the workflow map
                // is left as it is.
                _waNodes = initialNodesStatus;
            }
        }

        /// <summary>
        /// Returns true only for a new name. An existing name keeps its place and just takes the
        /// new health value. The workflow map is not touched.
        /// </summary>
        internal static bool AddNode(string nodeName, bool healthStatus)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(nodeName))
            {
                lock (_nodesLock)
                {
                    int index = _waNodes.FindIndex(node => node.Name == nodeName);
                    if (index == -1)
                    {
                        _waNodes.Add(new WebAdaptorNode(nodeName, healthStatus));
                        ret = true;
                    }
                    else
                    {
                        _waNodes[index].Healthy = healthStatus;                      
                    }
                }
            }
            return ret;
        }

        public static void AddWorkflowManagerNode(string hostname, bool isWorkflowManagerHealthy)
        {
            lock (_workflowLock)
            {
                // Indexer assignment adds or overwrites, so repeated reports for a host keep only
                // the latest value. A null hostname makes the dictionary throw.
                workFlowManagerHealthChecks[hostname] = isWorkflowManagerHealthy;
            }
        }

        public static bool RemoveNode(string nodeName)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(nodeName))
            {
                lock (_nodesLock)
                {
                    int index = _waNodes.FindIndex(node => node.Name == nodeName);
                    if (index != -1)
                    {
                        _waNodes.RemoveAt(index);
                        // Also drops the host's workflow entry, so a node added again later does
                        // not inherit its old workflow health.
                        RemoveWorkflowManagerNode(nodeName);
                        ret = true;
                    }
                }
            }
            return ret;
        }

        public static bool RemoveWorkflowManagerNode(string nodeName)
        {
            bool ret = false;
            lock (_workflowLock)
            {
                // Returns false if the host had no entry.
                ret = workFlowManagerHealthChecks.Remove(nodeName);
             }
            return ret;
        }

        /// <summary>
        /// Advances _lastRedirect with wrap-around and checks up to Count + 1 positions for a
        /// healthy node, returning null if none is found. With an empty list the modulo divides by
        /// zero and throws, so callers check HasNextNode first.
        /// </summary>
        public static string GetNextNode()
        {
            lock (_nodesLock)
            {
                WebAdaptorNode waNode = null;
                int iterations = 0;
                do
                {
                    iterations++;
                    _lastRedirect = (_lastRedirect + 1) % _waNodes.Count;
                    waNode = _waNodes[_lastRedirect];
                } while ((!waNode.Healthy) && (iterations <= _waNodes.Count));
                if (!waNode.Healthy) return null;
                else return waNode.Name;
            }
        }

        /// <summary>
        /// Picks the next node whose own flag is true and whose workflow map entry is true.
        /// Example: with nodes A, B, C all healthy, only C in the map as true and _lastRedirect at
        /// 0, B fails, C passes, the loop breaks, and C is returned with _lastRedirect at 2.
        /// </summary>
        public static string GetNextWorkflowManagerNode()
        {
            lock (_nodesLock)
            {
                WebAdaptorNode waNode = null;
                int iterations = 0;
                do
                {
                    iterations++;
                    _lastRedirect = (_lastRedirect + 1) % _waNodes.Count;
                    waNode = _waNodes[_lastRedirect];
                    // Takes _workflowLock inside _nodesLock, the same nesting order used by
                    // RemoveNode and ClearNodes.
                    if (waNode.Healthy && GetWorkflowManagerNodeHealth(waNode.Name))
                        break;
                 } while (iterations <= _waNodes.Count);
                
                    // Rechecked because the loop also ends after Count + 1 tries without a match,
                    // and in that case this returns null. An empty list throws on the modulo, as
                    // in GetNextNode.
                    return waNode.Healthy && GetWorkflowManagerNodeHealth(waNode.Name) ? waNode.Name : null;
                
            }
        }
        internal static List<WebAdaptorNode> GetLoadBalancerSnapshot()
        {
            lock (_nodesLock)
            {
                // A new list holding the same node objects, so their health flags still change
                // with later updates.
                return _waNodes.ToList();
            }
        }
        /// <summary>
        /// Reports only the node's own flag, not its workflow health. An unknown or empty name
        /// gives false.
        /// </summary>
        public static bool GetNodeHealth(string nodeName)
        {
            bool ret = false;
           
                lock (_nodesLock)
                {
                    if (!string.IsNullOrEmpty(nodeName))
                    {

                        WebAdaptorNode waNode = _waNodes.Find(node => node.Name == nodeName);
                        if (waNode != null)
                        {
                            ret = waNode.Healthy;
                        }
                    }
                    return ret;
                }
            
        }

        public WebAdaptorServerNodes()
        {
        }

        /// <summary>
        /// An instance method over static state, so every instance sees the same nodes.
        /// </summary>
        internal bool Contains(string nodeName)
        {
            if (!string.IsNullOrEmpty(nodeName))
            {
                lock (_nodesLock)
                {

                    int index = _waNodes.FindIndex(node => node.Name == nodeName);
                    if (index != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool HasNextNode()
        {
            lock (_nodesLock)
            {
                return _waNodes.Count != 0;
            }
        }

        /// <summary>
        /// Empties both the node list and the workflow map. The result says only whether nodes
        /// existed beforehand, whatever the map held.
        /// </summary>
        public static bool ClearNodes()
        {
            lock (_nodesLock)
            {
                bool hasNodes = _waNodes.Any();
                _waNodes.Clear();
                lock (_workflowLock)
                {
                    workFlowManagerHealthChecks.Clear();
                }

                return hasNodes;
            }
        }
        private static bool GetWorkflowManagerNodeHealth(string hostname)
        {
            lock (_workflowLock)
            {
                bool ret = false;
                // TryGetValue leaves ret false when the host is absent, so an unknown host counts
                // as unhealthy.
                workFlowManagerHealthChecks.TryGetValue(hostname, out ret);
                return ret;                
            }
        }

    }
}
