/*
 * Builds one editable row for an aggregate query column, which reads as "function of attribute as
 * caption" followed by a sort direction. The constructor fills the attribute list from the
 * column's model and the function list from the argument's data type. It then wires each element's
 * ValueChanged handler to write the choice back into the column's AggrFuncExpr, Caption or
 * Sorting, but only when EditMode allows that kind of edit; otherwise most handlers call EndUpdate
 * on the owning column list instead of storing the change. The Column dependency property holds
 * the edited column and must be set before the fill methods run.
 */
using System.Windows;
using System.Windows.Controls;
using Korzh.EasyQuery.Silverlight;

namespace Korzh.EasyQuery.SilverlightControls
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public class AggrColumnRow : XRow
    {
        /// <summary>
        /// Defaults to EditModeKind.All, so every part of the row can be edited.
        /// </summary>
        public AggrColumnRow(Column column): this(column, QueryColumnsPanel.EditModeKind.All)
        {
        }

        /// <summary>
        /// Read by every ValueChanged handler when the event fires, not when it is attached, so a
        /// later change to this property takes effect on the next edit.
        /// </summary>
        public QueryColumnsPanel.EditModeKind EditMode { get; set; }

        public AggrColumnRow(Column column, QueryColumnsPanel.EditModeKind mode)
            : base()
        {
            EditMode = mode;
            // Column is assigned before the fills because FillElementByEntityTree reads
            // Column.Model and Column.BaseAttr.
            this.DefaultStyleKey = typeof(AggrColumnRow);
            Column = column;
            FillElementByEntityTree();
            title.Text = column.Caption;
            
            title.ValueChanged += delegate(string newValue, string newText)
            {
                // The caption can be edited in every mode except None, OrderOnly and SortingOnly.
                if (EditMode != QueryColumnsPanel.EditModeKind.None && EditMode != QueryColumnsPanel.EditModeKind.OrderOnly && EditMode != QueryColumnsPanel.EditModeKind.SortingOnly)
                    Column.Caption = newValue;
                else
                    Column.Parent.EndUpdate();
            };
            sorting.Items.Add(new ValueItem("None", LocResources.Texts.Get("CmdNone")));
            sorting.Items.Add(new ValueItem("Ascending", LocResources.Texts.Get("CmdAscending")));
            sorting.Items.Add(new ValueItem("Descending", LocResources.Texts.Get("CmdDescending")));
            // Builds the same key as the item captions, e.g. Sorting = Descending gives
            // "CmdDescending", so the shown text matches the list entry.
            sorting.Text = LocResources.Texts.Get("Cmd" + column.Sorting);
            sorting.Value = column.Sorting.ToString();
            sorting.ValueChanged += delegate(string newValue, string newText)
             {
                // Sorting can be edited in FixedList, FixedColumnsDontMove, All and SortingOnly.
                // The enum name is parsed ignoring case.
                if (EditMode == QueryColumnsPanel.EditModeKind.FixedList || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove || EditMode == QueryColumnsPanel.EditModeKind.All || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
                    Column.Sorting = (SortDirection)System.Enum.Parse(typeof(SortDirection), newValue, true);
                else
                    Column.Parent.EndUpdate();
                };
            // Choosing a new base attribute also resets the function to COUNT, e.g. a SUM over
            // Price switched to Name becomes a COUNT over Name.
            baseExpr.ValueChanged += delegate(string newValue, string newText)
            {
                if (EditMode == QueryColumnsPanel.EditModeKind.FixedList || EditMode == QueryColumnsPanel.EditModeKind.All)
                {
                    ((AggrFuncExpr)Column.Expr).Argument.Text = baseExpr.Text;
                    ((AggrFuncExpr)Column.Expr).Argument.Value = newValue;
                    ((AggrFuncExpr)Column.Expr).Function = Column.Model.AggrFunctions.FindByID("COUNT");
                }
                else
                    Column.Parent.EndUpdate();
            };
            // Stores the function matching the chosen ID. In modes without edit rights this
            // handler does nothing, unlike the others.
            this.aggrExpr.ValueChanged += delegate(string newValue, string newText)
            {
                if (EditMode == QueryColumnsPanel.EditModeKind.FixedList || EditMode == QueryColumnsPanel.EditModeKind.All)
                {
                    ((AggrFuncExpr)Column.Expr).Function = Column.Model.AggrFunctions.FindByID(newValue);
                }
            };
            // Must run before the Text assignment further down, because it sets Function to COUNT
            // when Function is null, so Function.Caption can be read afterwards.
            FillAggrElement(aggrExpr, (AggrFuncExpr)column.Expr);
            XElement tEx = new XElement { Text = LocResources.Texts.Get("MsgOf") };
            XElement tAs = new XElement { Text = LocResources.Texts.Get("MsgAs") };

            // The order of the elements is the order of the row on screen: menu button, function,
            // "of", attribute, "as", caption, sorting.
            Elements.Add(new ColumnButton(column, EditMode));
            Elements.Add(aggrExpr);
            Elements.Add(tEx);
            Elements.Add(baseExpr);
            Elements.Add(tAs);
            Elements.Add(title);
            Elements.Add(sorting);
            aggrExpr.Text = ((AggrFuncExpr)Column.Expr).Function.Caption;
            SetParentForXElements();
        }

        ListXElement sorting = new ListXElement(true);
        ListXElement baseExpr = new ListXElement();
        EditXElement title = new EditXElement();
        ListXElement aggrExpr = new ListXElement(true);
      

        /// <summary>
        /// Lists only the functions that suit the argument's data type. Numeric types such as
        /// Integer get SUM, AVG, MIN, MAX and COUNT. Date, DateTime, Time and Float get MIN, MAX
        /// and COUNT. Any other type gets COUNT only. A function the model does not define is
        /// skipped.
        /// </summary>
        internal void FillAggrElement(ListXElement entityElement, AggrFuncExpr expression)
        {
            // Clearing first lets the method be called again without leaving duplicate entries.
            entityElement.Items.Clear();
            AggrFunction func = null;
            if (TypeIsInList(
                expression.Argument.DataType,
                new DataType[] { DataType.AutoInc, 
                                    DataType.Byte, 
                                    DataType.Currency, 
                                    DataType.Double,
                                    DataType.Integer,
                                    DataType.LargeInt,
                                    DataType.Word
                }))
            {
                func = Column.Model.AggrFunctions.FindByID("SUM");
                if (func != null) entityElement.Items.Add(new ValueItem("SUM", func.Caption));
                func = Column.Model.AggrFunctions.FindByID("AVG");
                if (func != null) entityElement.Items.Add(new ValueItem("AVG", func.Caption));
            }
            if (TypeIsInList(
                expression.Argument.DataType,
                new DataType[] { DataType.AutoInc, 
                                    DataType.Date,
                                    DataType.Byte, 
                                    DataType.Currency, 
                                    DataType.DateTime,
                                    DataType.Time,
                                    DataType.Float,
                                    DataType.Double,
                                    DataType.Integer,
                                    DataType.LargeInt,
                                    DataType.Word
                }))
            {
                func = Column.Model.AggrFunctions.FindByID("MIN");
                if (func != null) entityElement.Items.Add(new ValueItem("MIN", func.Caption));
                func = Column.Model.AggrFunctions.FindByID("MAX");
                if (func != null) entityElement.Items.Add(new ValueItem("MAX", func.Caption));
           }
            func = Column.Model.AggrFunctions.FindByID("COUNT");
            if (func != null) 
            {
                entityElement.Items.Add(new ValueItem("COUNT", func.Caption));
                // Assigns COUNT as the function when the column has none, and only if the model
                // defines COUNT.
                if (((AggrFuncExpr)Column.Expr).Function == null)
                    ((AggrFuncExpr)Column.Expr).Function = Column.Model.AggrFunctions.FindByID("COUNT");
            }
        }

        /// <summary>
        /// Linear scan. It returns false for an empty list.
        /// </summary>
        public static bool TypeIsInList(DataType type, DataType[] list)
        {
            foreach (DataType t in list)
                if (t == type) return true;
            return false;
        }

        /// <summary>
        /// Offers every attribute of the column's model and preselects the column's current base
        /// attribute by caption and ID.
        /// </summary>
        private void FillElementByEntityTree()
        {
            ((ListXElement)baseExpr).Items.Clear();
            ((ListXElement)baseExpr).Items = Korzh.EasyQuery.Shared.SharedMethods.CreateQCValueItemsFromDataModel(Column.Model);
            ((XElement)baseExpr).Text = Column.BaseAttr.Caption;
            ((XElement)baseExpr).Value = Column.BaseAttr.ID;
        }

        /// <summary>
        /// Registered with a null default, so a row holds no column until the constructor sets one.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ColumnProperty;
        static AggrColumnRow()
        {
            ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(AggrColumnRow),
                new PropertyMetadata(null));

        }

        public Column Column
        {
            get { return (Column)GetValue(ColumnProperty); }
            set { SetValue(ColumnProperty, value); }
        }
    }
}
