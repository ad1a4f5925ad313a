/*
 * Presents one query column as a row of inline editors: a column button, a picker of data-model
 * attributes, a fixed "as" label, an editable caption and a sorting list. The constructor stores
 * the Column, fills the attribute picker from the column's model and seeds each editor from the
 * column's current state before adding them in display order. Edits in any child element bubble up
 * as XElement.ValueChangedEvent to one handler. That handler checks EditMode for the source
 * element and either writes the new value back to the Column or calls Column.Parent.EndUpdate and
 * leaves the column unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;
using System.Linq;
using System.Xml.XPath;

using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.WpfControls
{
    /*! <summary>A render class for <see cref="Korzh.EasyQuery.Column"/>...</summary> */
    public class SimpleColumnRow : XRow
    {
        /// <summary>
        /// Set at construction and consulted on each edit; the same value is also handed to the
        /// ColumnButton.
        /// </summary>
        public QueryColumnsPanel.EditModeKind EditMode { 
            get; 
            set; 
        }
        
        /// <summary>
        /// Defaults to EditModeKind.All, under which the handler accepts caption, attribute and
        /// sorting edits.
        /// </summary>
        public SimpleColumnRow(Column column) : this(column, QueryColumnsPanel.EditModeKind.All){ }

        /// <summary>
        /// Field initializers run before any constructor body, so these three editors already exist
        /// when the constructor fills them.
        /// </summary>
        private ListXElement sorting = new ListXElement();
        private ListXElement baseExpr = new ListXElement();
        private EditXElement title = new EditXElement();

        public SimpleColumnRow(Column column, QueryColumnsPanel.EditModeKind mode)
        {
            EditMode = mode;

            Column = column;

            // Must follow the Column assignment, since it reads Column.Model and Column.BaseAttr.
            FillElementByEntityTree();
            

            title.Text = column.Caption;
            
            // Item values are SortDirection member names, which the handler later passes to
            // Enum.Parse; a value outside those names would make the parse throw.
            sorting.Items.Add(new ValueItem("None", QueryPanel.Texts.Get("CmdNone")));
            sorting.Items.Add(new ValueItem("Ascending", QueryPanel.Texts.Get("CmdAscending")));
            sorting.Items.Add(new ValueItem("Descending", QueryPanel.Texts.Get("CmdDescending")));

            // The shown text uses the same key scheme as the items: Sorting Ascending gives the
            // key "CmdAscending", matching the second item's caption.
            sorting.Text = QueryPanel.Texts.Get("Cmd" + column.Sorting);
            sorting.Value = column.Sorting.ToString();

            XElement prefix = new XElement();
            prefix.Text = QueryPanel.Texts.Get("MsgAs");

            var button = new ColumnButton(column)
            {
                EditMode = mode
            };

            // The order of these Add calls is the left-to-right order of the row.
            Elements.Add(button);
            Elements.Add(baseExpr);  
            Elements.Add(prefix);
            Elements.Add(title);
            Elements.Add(sorting);

            // Registered on the row itself, so changes from any child arrive here with that child
            // as OriginalSource.
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }
     
        /// <summary>
        /// Only the caption, attribute and sorting elements are handled; events from other elements
        /// pass through every branch with no effect.
        /// </summary>
        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == title)
            {
                // Caption edits are refused in None, OrderOnly and SortingOnly.
                if (EditMode == QueryColumnsPanel.EditModeKind.None
                    || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly
                    || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
                {
                    Column.Parent.EndUpdate();
                    return;
                }


                Column.Caption = title.Text;
            }
            else if (e.OriginalSource == baseExpr)
            {
                // Attribute changes are accepted only in FixedList and All.
                if (EditMode != QueryColumnsPanel.EditModeKind.FixedList
                    && EditMode != QueryColumnsPanel.EditModeKind.All)
                {
                    Column.Parent.EndUpdate();
                    return;
                }
     
                Column.Expr.Value = baseExpr.Value;
                Column.Expr.Text = baseExpr.Text;
            }
            else if (e.OriginalSource == sorting)
            {
                // Sorting changes are accepted only in these five modes and refused in every
                // other, including None and OrderOnly.
                if (EditMode != QueryColumnsPanel.EditModeKind.FixedList
                    && EditMode != QueryColumnsPanel.EditModeKind.FixedColumnsDontMove
                    && EditMode != QueryColumnsPanel.EditModeKind.All
                    && EditMode != QueryColumnsPanel.EditModeKind.FixedColumns
                    && EditMode != QueryColumnsPanel.EditModeKind.SortingOnly)
                {
                    Column.Parent.EndUpdate();
                    return;
                }

                // sorting.Value holds the chosen item's Value, e.g. "Descending", which parses to
                // SortDirection.Descending.
                Column.Sorting = (SortDirection)System.Enum.Parse(typeof(SortDirection), sorting.Value);
            }
        }   

        /// <summary>
        /// Replaces the attribute list with items built from the column's data model and preselects
        /// the column's base attribute by ID, showing its caption.
        /// </summary>
        private void FillElementByEntityTree()
        {
            baseExpr.Items.Clear();
            baseExpr.Items = SharedMethods.CreateQCValueItemsFromDataModel(Column.Model);

            baseExpr.Text = Column.BaseAttr.Caption;
            baseExpr.Value = Column.BaseAttr.ID;
        }

        #region Properties

        public Column Column
        {
            get { return (Column)GetValue(ColumnProperty); }
            set { SetValue(ColumnProperty, value); }
        }

        public static readonly DependencyProperty ColumnProperty;

        #endregion

        static SimpleColumnRow()
        {
            // Makes WPF look up the default style keyed by this type rather than by XRow.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleColumnRow), new FrameworkPropertyMetadata(typeof(SimpleColumnRow)));
            // Registered without metadata, so it has no default value or change callback.
            ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(SimpleColumnRow));
        }
    }
}
