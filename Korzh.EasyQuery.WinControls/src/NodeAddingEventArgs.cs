using System;
using System.Windows.Forms;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Delegate that defines event handlers called when a <see cref="Node"/> object is added to the 
    /// <see cref="Condition.Nodes">Condition.Nodes</see> collection. 
    /// </summary>
    /// <seealso cref="Condition.Nodes"/>
    public delegate void NodeAddingEventHandler(object sender, NodeAddingEventArgs e);

    /// <summary>
    /// Provides data for the EntitiesPanel.NodeAdding event: the tree node about to be added; set Cancel to leave it out.
    /// </summary>
    public class NodeAddingEventArgs : EventArgs
    {
        public NodeAddingEventArgs(TreeNode node)
        {
            Node = node;
        }

        public TreeNode Node { get; private set; }

        public bool Cancel { get; set; }
    }
}
