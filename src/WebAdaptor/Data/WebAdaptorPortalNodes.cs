/*
 * Keeps a process-wide list of nodes with health flags and hands out healthy node names in
 * round-robin order. All state is static, so every instance and caller shares one list and one
 * cursor. Callers add or update nodes with AddNode, pick targets with GetNextNode after checking
 * HasNextNode, and can take a copy of the list for reporting. A separate workflow health map is
 * held as well, but in this class it is only ever cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    internal class WebAdaptorPortalNodes 
    {
        /// <summary>
        /// Not readonly, because SetInitialNodesStatus can swap in a caller's list.
        /// </summary>
        private static List<WebAdaptorNode> _waNodes = new ();
        private static readonly Dictionary<string, bool> workFlowManagerHealthChecks = new ();
        private static readonly object _nodesLock = new ();
        private static readonly object _workflowLock = new ();
        /// <summary>
        /// Index of the last node returned. GetNextNode advances it before reading, so the first
        /// pick after start is index 1, or 0 when there is one node.
        /// </summary>
        private static int _lastRedirect = 0;
        public static void SetInitialNodesStatus(List<WebAdaptorNode> initialNodesStatus)
        {
            if (initialNodesStatus != null)
            {
                // The caller's list object becomes the shared list itself rather than a copy. A
                // null argument leaves the current list in place.
                _waNodes = initialNodesStatus;
            }
        }

        /// <summary>
        /// Returns true only when a new node is appended. An existing name just gets its health
        /// updated and returns false, so names stay unique.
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
                        ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Steps forward from _lastRedirect with wrap-around and checks at most Count + 1 positions
        /// for a healthy node. Example: with nodes A, B, C, only C healthy and _lastRedirect at 0,
        /// it visits B, then C, returns C, and leaves _lastRedirect at 2. With an empty list the
        /// modulo divides by zero and throws.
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
                // The loop also stops after a full pass, so the last node seen may still be
                // unhealthy, and this check turns that case into null.
                if (!waNode.Healthy) return null;
                else return waNode.Name;
            }
        }
        internal static List<WebAdaptorNode> GetLoadBalancerSnapshot()
        {
            lock (_nodesLock)
            {
                // The list is new, but the WebAdaptorNode objects inside it are shared, so their
                // Healthy flags still follow later updates.
                return _waNodes.ToList();
            }
        }
        /// <summary>
        /// An unknown or empty name reports false, the same result as an unhealthy node.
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

#nullable enable
        public WebAdaptorPortalNodes()
        {
        }

        /// <summary>
        /// An instance method, but it reads the same static list as every other caller.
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
        /// Also empties the workflow map, taking _workflowLock while _nodesLock is held. Returns
        /// whether any node was present before clearing.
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

#nullable disable
    }
}
