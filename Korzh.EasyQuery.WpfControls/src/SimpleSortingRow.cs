/*
 * Presents one sorting entry as a row: a sorting button, an attribute picker and a direction list
 * limited to Ascending and Descending. The constructor fills both lists from the Column and adds
 * them in display order. The ValueChangedEvent handler writes attribute and direction changes back
 * to the Column. For any other source it reloads the direction list from Column.Sorting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;
using System.Xml.XPath;

using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.WpfControls
{
    /*! <summary>A render class for <see cref="Korzh.EasyQuery.Column"/>...</summary> */
    public class SimpleSortingRow : XRow
    {
       
        /// <summary>
        /// The fields declared below are initialized before this body runs, so sorting and baseExpr
        /// already exist here.
        /// </summary>
        public SimpleSortingRow(Column column)
        {
            Column = column;   

            // Needs Column set first, since it reads Column.Model and Column.BaseAttr.
            FillElementByEntityTree();

            // Unlike the column row, no "None" item is offered.
            sorting.Items.Add(new ValueItem("Ascending", QueryPanel.Texts.Get("CmdAscending")));
            sorting.Items.Add(new ValueItem("Descending", QueryPanel.Texts.Get("CmdDescending")));

            // The text key follows the item captions: Sorting Descending gives "CmdDescending".
            sorting.Text = QueryPanel.Texts.Get("Cmd" + column.Sorting);
            sorting.Value = column.Sorting.ToString();

            Elements.Add(new SortingButton(column));
            Elements.Add(baseExpr);

            Elements.Add(sorting);

            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }

        private ListXElement sorting = new ListXElement();
        private ListXElement baseExpr = new ListXElement();

        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == baseExpr)
            {
                Column.Expr.Value = baseExpr.Value;
                Column.Expr.Text = baseExpr.Text;
            } 
            else if (e.OriginalSource == sorting)
            {
                // The item's Value is a SortDirection member name, so Enum.Parse turns "Ascending"
                // into SortDirection.Ascending.
                Column.Sorting = (SortDirection)System.Enum.Parse(typeof(SortDirection), sorting.Value);
            }
            else
            {
                // Events from other elements, such as the SortingButton, reload the value from
                // Column.Sorting; the shown text ends as the localized "Cmd" + Sorting string.
                sorting.Value = Column.Sorting.ToString();
                sorting.Text = Column.Sorting.ToString();
                sorting.Text = QueryPanel.Texts.Get("Cmd" + Column.Sorting);
            }
        }   

        /// <summary>
        /// Fills the picker with items from CreateQSValueItemsFromDataModel, a different builder
        /// from the column and condition rows, and preselects the column's base attribute by ID.
        /// </summary>
        private void FillElementByEntityTree()
        {
            baseExpr.Items.Clear();
            baseExpr.Items = SharedMethods.CreateQSValueItemsFromDataModel(Column.Model);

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

        static SimpleSortingRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleSortingRow), new FrameworkPropertyMetadata(typeof(SimpleSortingRow)));
            // Registered without metadata, so it has no default value or change callback.
            ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(SimpleSortingRow));
        }
    }
}
