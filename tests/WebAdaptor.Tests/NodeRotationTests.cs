/*
 * Drives the static WebAdaptorServerNodes registry and the component-id extension methods
 * directly, with no process started. The registry is static and shared across the test process, so
 * the first test clears it before use. Its steps depend on the order in which nodes and workflow
 * checks are added and turns are taken.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using Xunit;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// The rules the load balancer rests on: the round robin over the server nodes, and the names
    /// of the components.
    /// </summary>
    public class NodeRotationTests
    {
        [Fact]
        public void RoundRobinSkipsUnhealthyNodesAndSharesOneRotationWithWorkflow()
        {
            // Clearing first keeps nodes left by another test in the same process from changing
            // the turns.
            WebAdaptorServerNodes.ClearNodes();
            WebAdaptorServerNodes.AddNode("a", true);
            WebAdaptorServerNodes.AddNode("b", false);
            WebAdaptorServerNodes.AddNode("c", true);
            // Four turns over two healthy nodes; the asserts rely only on b never appearing, both
            // a and c appearing, and no node coming twice in a row.
            var turns = Enumerable.Range(0, 4).Select(_ => WebAdaptorServerNodes.GetNextNode()).ToList();
            Assert.DoesNotContain("b", turns);
            Assert.Equal(new[] { "a", "c" }, turns.Distinct().OrderBy(n => n));
            Assert.NotEqual(turns[0], turns[1]);

            // Only c has a healthy workflow check; the workflow turn moves the shared rotation on.
            WebAdaptorServerNodes.AddWorkflowManagerNode("a", false);
            WebAdaptorServerNodes.AddWorkflowManagerNode("c", true);
            Assert.Equal("c", WebAdaptorServerNodes.GetNextWorkflowManagerNode());
            // After the workflow turn returns c, the next plain turn gives a, which shows both
            // lookups advance one shared position.
            Assert.Equal("a", WebAdaptorServerNodes.GetNextNode());

            // AddNode with a name already present updates its health, so after this both nodes are
            // unhealthy and GetNextNode returns null.
            WebAdaptorServerNodes.AddNode("a", false);
            WebAdaptorServerNodes.AddNode("c", false);
            Assert.Null(WebAdaptorServerNodes.GetNextNode());
            // ClearNodes returns true here because nodes were present, and afterwards HasNextNode
            // is false.
            Assert.True(WebAdaptorServerNodes.ClearNodes());
            Assert.False(WebAdaptorServerNodes.HasNextNode());
        }

        [Fact]
        public void ComponentIdsMapBothWays()
        {
            Assert.Equal(WASupportedComponent.ArcGISMonitor, "monitor".ToWASupportedComponent());
            Assert.Equal("workflowmanagerserver", WASupportedComponent.WorkflowmanagerServer.ToComponentID());
            // An unknown id and a null id both map to None, and None maps back to an empty string
            // rather than throwing.
            Assert.Equal(WASupportedComponent.None, "nosuchcomponent".ToWASupportedComponent());
            Assert.Equal(WASupportedComponent.None, ((string)null).ToWASupportedComponent());
            Assert.Equal(string.Empty, WASupportedComponent.None.ToComponentID());
        }
    }
}
