using System;
using System.Xml.Linq;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the <see cref="QueryPanel.CreateValueElement" qualify="true"/> event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventHandler/*'/>
    public delegate void CreateValueElementEventHandler(object sender, CreateValueElementEventArgs e);

    /// <summary>
    /// Provides data for the <see cref="QueryPanel.CreateValueElement">CreateValueElement</see> event.
    /// </summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventArgs/*'/>
    public class CreateValueElementEventArgs : EventArgs
    {
        QueryPanel.ConditionRow conditionRow;
        DataType dataType;
        XElement element;

        /// <summary>Gets the <see cref="QueryPanel.ConditionRow">Condition row</see> this event references.</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventArgs.ConditionRow/*'/>		
        public QueryPanel.ConditionRow ConditionRow
        {
            set { conditionRow = value; }
            get { return conditionRow; }
        }
        /// <summary>Gets or sets the DataType this event references.</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventArgs.DataType/*'/>
        public DataType DataType
        {
            set { dataType = value; }
            get { return dataType; }
        }
        /// <summary>Gets or sets the XElement this event references.</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventArgs.Element/*'/>
        public XElement Element
        {
            set { element = value; }
            get { return element; }
        }

        /// <summary>
        /// Initializes a new instance of the CreateValueElementEventArgs class.
        /// </summary>
        /// <param name="conditionRow"><see cref="QueryPanel.ConditionRow">Source condition row</see>.</param>
        /// <param name="dataType"><see cref="DataType">Data type</see>.</param>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/CreateValueElementEventArgsInstance/*'/>
        public CreateValueElementEventArgs(QueryPanel.ConditionRow conditionRow, DataType dataType)
        {
            this.conditionRow = conditionRow;
            this.dataType = dataType;
            this.Element = null;
        }
    }
}
