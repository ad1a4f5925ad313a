using System;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Delegate that defines event handlers called when a <see cref="Node"/> object is added to the 
    /// <see cref="Condition.Nodes">Condition.Nodes</see> collection. 
    /// </summary>
    /// <seealso cref="Condition.Nodes"/>
    public delegate void NodeAddingEventHandler(object sender, NodeAddingEventArgs e);
}
