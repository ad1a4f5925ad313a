using System;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the <see cref="QueryColumnsPanel.Action">Add</see> event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ActionEventHandler/*'/>
    public delegate void ActionEventHandler(object sender, ActionEventArgs e);
}
