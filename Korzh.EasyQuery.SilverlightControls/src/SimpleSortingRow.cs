/*
 * Builds one row of the sorting list: a sort menu button, the sorted attribute and its direction.
 * The direction list offers only Ascending and Descending, and a choice is written straight into
 * Column.Sorting with no edit-mode check. The attribute list is filled from the column's model,
 * with the current base attribute preselected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Korzh.EasyQuery.Silverlight;

namespace Korzh.EasyQuery.SilverlightControls
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public class SimpleSortingRow : XRow
    {
        public SimpleSortingRow(Column column): base ()
        {
            this.DefaultStyleKey = typeof(SimpleSortingRow);
            // Must be set before the fill, which reads Column.Model and Column.BaseAttr.
            Column = column;
            FillElementByEntityTree();
            sorting.Items.Add(new ValueItem("Ascending", LocResources.Texts.Get("CmdAscending")));
            sorting.Items.Add(new ValueItem("Descending", LocResources.Texts.Get("CmdDescending")));
            // The key is "Cmd" plus the direction name, e.g. "CmdAscending", matching the item
            // caption.
            sorting.Text = LocResources.Texts.Get("Cmd" + column.Sorting);
            sorting.Value = column.Sorting.ToString();
            sorting.ValueChanged += delegate(string newValue, string newText)
             {
                 Column.Sorting = (SortDirection)Enum.Parse(typeof(SortDirection), newValue, true);
             };
            Elements.Add(new SortingButton(column));
            Elements.Add(baseExpr);
         
            Elements.Add(sorting);
       
            SetParentForXElements();
        }

        ListXElement sorting = new ListXElement(true);
        ListXElement baseExpr = new ListXElement();

        /// <summary>
        /// A change from the attribute element copies its value and text into the column's
        /// expression. A change from any element other than the two lists resets the direction
        /// display to the column's current Sorting. A change from the sorting list itself is
        /// ignored here.
        /// </summary>
        void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == baseExpr)
            {
                Column.Expr.Value = baseExpr.Value;
                Column.Expr.Text = baseExpr.Text;
            }
            else if (e.OriginalSource != sorting)
            {
                sorting.Value = Column.Sorting.ToString();
                sorting.Text = LocResources.Texts.Get("Cmd" + Column.Sorting);
            }
        }

        private void FillElementByEntityTree()
        {
            ((ListXElement)baseExpr).Items.Clear();
            ((ListXElement)baseExpr).Items = Korzh.EasyQuery.Shared.SharedMethods.CreateQSValueItemsFromDataModel(Column.Model);
            ((XElement)baseExpr).Text = Column.BaseAttr.Caption;
            ((XElement)baseExpr).Value = Column.BaseAttr.ID;
        }

        /// <summary>
        /// The dependency property defaults to null until the constructor assigns a column.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ColumnProperty;
        static SimpleSortingRow()
        {
            ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(SimpleSortingRow),
                new PropertyMetadata(null));

        }

        public Column Column
        {
            get { return (Column)GetValue(ColumnProperty); }
            set { SetValue(ColumnProperty, value); }
        }

    }
}
