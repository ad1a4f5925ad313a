/*
 * Shows one sorting entry for a Column as a row of three elements: a SortingButton for the column,
 * a list of attributes taken from the column's model, and an Ascending/Descending list. A single
 * ValueChanged handler writes choices from the two lists back into the column. A change coming
 * from any other element makes the direction list re-read the column's current sorting.
 */
using System; 
using System.Windows;
using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.WpfControls
{
    public class SimpleSortingRow : XRow
    {
        public static readonly DependencyProperty ColumnProperty;

        static SimpleSortingRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SimpleSortingRow),
                new FrameworkPropertyMetadata(typeof(SimpleSortingRow)));

            ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(SimpleSortingRow));

        }

        ListXElement sorting = new ListXElement();

        ListXElement baseExpr = new ListXElement();

        /// <summary>
        /// Column must be assigned before FillElementByEntityTree, which reads its Model and
        /// BaseAttr. The handler is attached last, so the Value assignments made while the lists
        /// are filled here do not write back into the column.
        /// </summary>
        public SimpleSortingRow(Column column) : base()
        {
            Column = column;

            this.FillElementByEntityTree();

            this.sorting.Items.Add(new ValueItem("Ascending", QueryPanel.Texts.Get("CmdAscending"))); 
            this.sorting.Items.Add(new ValueItem("Descending", QueryPanel.Texts.Get("CmdDescending")));

            // The caption key is the direction name with a Cmd prefix: Descending gives
            // CmdDescending, the same key used for that item's text.
            sorting.Text = QueryPanel.Texts.Get("Cmd" + column.Sorting);
            this.sorting.Value = column.Sorting.ToString();

            Elements.Add(new SortingButton(column));
            Elements.Add(baseExpr);
            Elements.Add(sorting);

            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));

        }

        void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if(e.OriginalSource == baseExpr)
            {
                this.Column.Expr.Value = baseExpr.Value;
                this.Column.Expr.Text = baseExpr.Text;
            }
            else if (e.OriginalSource == sorting)
            {
                // The item values Ascending and Descending are parsed as SortDirection names.
                this.Column.Sorting = (SortDirection)Enum.Parse(typeof(SortDirection), sorting.Value);
            }
            else
            {
                // Setting sorting.Value raises ValueChanged again with sorting as the source,
                // which parses the same direction back into Column.Sorting. The text ends up as
                // the localized caption.
                this.sorting.Value = this.Column.Sorting.ToString();
                this.sorting.Text = this.Column.Sorting.ToString();

                this.sorting.Text = QueryPanel.Texts.Get("Cmd" + this.Column.Sorting);
            }

        }

        void FillElementByEntityTree()
        {
            baseExpr.Items.Clear();
            baseExpr.Items = SharedMethods.CreateQSValueItemsFromDataModel(this.Column.Model);

            baseExpr.Text = this.Column.BaseAttr.Caption;
            baseExpr.Value = this.Column.BaseAttr.ID;

        }

        public Column Column
        {
            get
            {
                return (Column)GetValue(ColumnProperty);
            }
            set
            {
                SetValue(ColumnProperty, value);
            }
        }

    }
}
