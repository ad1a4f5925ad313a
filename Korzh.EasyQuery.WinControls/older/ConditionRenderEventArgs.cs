using System;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the QueryPanel.RenderCondition event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ConditionRenderEventHandler/*'/>
    public delegate void ConditionRenderEventHandler(object sender, ConditionRenderEventArgs e);

    /// <summary>Provides data for the QueryPanel.RenderCondition events that occurs when condition is beeing rendered</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ConditionRenderEventArgs/*'/>
    public class ConditionRenderEventArgs : EventArgs
    {
        QueryPanel.ConditionRow row;

        /// <summary>Returns a ConditionRow instance that is beeing rendered</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/ConditionRenderEventArgs.Row/*'/>
        public QueryPanel.ConditionRow Row
        {
            set { row = value; }
            get { return row; }
        }

        public ConditionRenderEventArgs(QueryPanel.ConditionRow row)
        {
            this.row = row;
        }
    }
}
