/*
 * Displays one aggregate query column as a row of editable elements: a column button, a function
 * list, an "of" label, a base-attribute list, an "as" label, a caption editor and a sorting list.
 * The constructor fills these from the Column and its model. A single ValueChanged handler on the
 * row writes each edit back to the column's AggrFuncExpr, caption or sorting. The edit mode
 * decides, element by element, whether an edit is written to the Column or only triggers
 * Column.Parent.EndUpdate.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace Korzh.EasyQuery.WpfControls
{
    public class AggrColumnRow : XRow
    {
        public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.Register("Column", typeof(Column), typeof(AggrColumnRow));
         
        static AggrColumnRow()
        {
            // Makes the theme look up a style keyed by AggrColumnRow instead of the base row
            // style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AggrColumnRow),
                new FrameworkPropertyMetadata(typeof(AggrColumnRow)));
        }

        /// <summary>
        /// Read in OnXElementValueChanged to decide, for each element, whether an edit reaches the
        /// Column.
        /// </summary>
        public QueryColumnsPanel.EditModeKind EditMode { get; set; }


        public AggrColumnRow(Column column) : this(column, QueryColumnsPanel.EditModeKind.All)
        {
        }

        ListXElement
           sorting = new ListXElement(),
           baseExpr = new ListXElement();

       EditXElement
           title = new EditXElement();

       ListXElement
         aggrExpr = new ListXElement();

       /// <summary>
       /// Replaced in the constructor by the model's own list, so this instance only exists until
       /// then.
       /// </summary>
       AggrFunctionList aggrFunctions = new AggrFunctionList();

        public AggrColumnRow(Column column, QueryColumnsPanel.EditModeKind mode)
        {
            EditMode = mode;
            // Column must be set before FillElementByEntityTree and the casts below; column.Expr
            // must be an AggrFuncExpr or the casts throw InvalidCastException.
            this.Column = column;
            aggrFunctions = column.Model.AggrFunctions;
            // Indents by 40 per Level, so Level 2 adds 80 to the left margin.
            this.Margin = new Thickness(this.Margin.Left + Level * 40, this.Margin.Top, this.Margin.Right, this.Margin.Bottom);
            
            FillElementByEntityTree();

            title.Text = column.Caption;

            // Item values are later parsed with Enum.Parse, so they must be SortDirection member
            // names.
            sorting.Items.Add(new ValueItem("None", QueryPanel.Texts.Get("CmdNone")));
            sorting.Items.Add(new ValueItem("Ascending", QueryPanel.Texts.Get("CmdAscending")));
            sorting.Items.Add(new ValueItem("Descending", QueryPanel.Texts.Get("CmdDescending")));
           
            // The text key is built from the enum name; for example, Ascending gives
            // "CmdAscending", the same key the matching item uses.
            sorting.Text = QueryPanel.Texts.Get("Cmd" + column.Sorting);
            sorting.Value = column.Sorting.ToString();

            FillAggrElement(aggrExpr, (AggrFuncExpr)column.Expr);

            XElement xOf = new XElement();
            xOf.Text = QueryPanel.Texts.Get("MsgOf");
            XElement xAs = new XElement();
            xAs.Text = QueryPanel.Texts.Get("MsgAs");


            // The add order sets the visual order: button, function, "of", attribute, "as",
            // caption, sorting.
            Elements.Add(new ColumnButton(column) { EditMode = mode });

            Elements.Add(aggrExpr);
            Elements.Add(xOf);
            Elements.Add(baseExpr);
            Elements.Add(xAs);
            Elements.Add(title);
            Elements.Add(sorting);
            aggrExpr.Text = ((AggrFuncExpr)Column.Expr).Function.Caption;
            
            // Registered on the row, this handler catches ValueChanged as it bubbles up from any
            // child; OriginalSource tells which element changed.
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }

         /// <summary>
         /// Clears the list, then adds the caption and ID of each function that fits the argument's
         /// data type. A range type accepts functions with the NumberType flag, a time type accepts
         /// those with TimeType, and any type accepts those with AnyType. For example, a time-typed
         /// argument keeps functions flagged TimeType or AnyType and skips ones flagged only
         /// NumberType.
         /// </summary>
         internal void FillAggrElement(ListXElement entityElement, AggrFuncExpr expression)
        {
            entityElement.Items.Clear();

            DataType dType = expression.Argument.DataType;

            bool ok;
            foreach(AggrFunction aggrF in  aggrFunctions)
            {
                ok = false;
                if(DataTypeList.RangeDataTypes.Contains(dType) && (((int)aggrF.AppliedToTypes & (int)AggrAppliedTypes.NumberType) > 0))
                {
                    ok = true;
                }
                else if (DataTypeList.TimeDataTypes.Contains(dType) && (((int)aggrF.AppliedToTypes & (int)AggrAppliedTypes.TimeType) > 0))
                {
                    ok = true;
                }
                else if(((int)aggrF.AppliedToTypes & (int)AggrAppliedTypes.AnyType) > 0)
                {
                    ok = true;
                }
                if(ok)
                {
                    entityElement.Items.Add(aggrF.Caption, aggrF.ID);
                }
            }
        }

        /// <summary>
        /// Linear scan by equality; returns false for an empty list.
        /// </summary>
        public static bool TypeIsInList(DataType type, params DataType[] list)
        {
            foreach (DataType t in list)
            {
                if (t == type)
                    return true;
            }
            return false;
        }

        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == title)
            {
                // In None, OrderOnly or SortingOnly mode the caption is not written back; only
                // EndUpdate is called.
                if (EditMode == QueryColumnsPanel.EditModeKind.None || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
                {
                    Column.Parent.EndUpdate();
                }
                else
                {
                    Column.Caption = title.Text;
                }
            }
            else if (e.OriginalSource == baseExpr)
            {
                // The base attribute can change only in FixedList or All mode.
                if (EditMode != QueryColumnsPanel.EditModeKind.FixedList && EditMode != QueryColumnsPanel.EditModeKind.All)
                {
                    Column.Parent.EndUpdate();
                }
                else
                {
                    ((AggrFuncExpr)Column.Expr).Argument.Text = baseExpr.Text;
                    ((AggrFuncExpr)Column.Expr).Argument.Value = baseExpr.Value;
                    ((AggrFuncExpr)Column.Expr).Function = aggrFunctions.FindByID("COUNT");
                }
            }
            else if (e.OriginalSource == aggrExpr)
            {
                if (EditMode == QueryColumnsPanel.EditModeKind.None || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
                {
                    Column.Parent.EndUpdate();
                }
                else
                {
                    ((AggrFuncExpr)Column.Expr).Function = aggrFunctions.FindByID(aggrExpr.Value);
                }
            }
            else if (e.OriginalSource as XElement == sorting)
            {
                // Sorting is writable in FixedList, FixedColumnsDontMove, All, FixedColumns and
                // SortingOnly modes.
                if (EditMode != QueryColumnsPanel.EditModeKind.FixedList && EditMode != QueryColumnsPanel.EditModeKind.FixedColumnsDontMove && EditMode != QueryColumnsPanel.EditModeKind.All && EditMode != QueryColumnsPanel.EditModeKind.FixedColumns && EditMode != QueryColumnsPanel.EditModeKind.SortingOnly)
                {
                    Column.Parent.EndUpdate();
                }
                else
                {
                    // Enum.Parse throws if the value is not a SortDirection name; the
                    // constructor's items supply "None", "Ascending" and "Descending".
                    Column.Sorting = (SortDirection)Enum.Parse(typeof(SortDirection), sorting.Value);
                }
            }
        }

        /// <summary>
        /// Replaces the attribute list with items built from the model and selects the column's
        /// BaseAttr by caption and ID.
        /// </summary>
        private void FillElementByEntityTree()
        {
            baseExpr.Items.Clear();
            baseExpr.Items = Shared.SharedMethods.CreateQCValueItemsFromDataModel(Column.Model);
            baseExpr.Text = Column.BaseAttr.Caption;
            baseExpr.Value = Column.BaseAttr.ID;
        }

        #region Dependency properties

        public Column Column
        {
            get { return (Column)GetValue(ColumnProperty); }
            set { SetValue(ColumnProperty, value); }
        }
        #endregion
    }
}
