/*
 * Button element for one query column that opens a context menu of column commands when clicked.
 * OnApplyTemplate finds PART_Button, builds its menu once, hooks the click and binds the button
 * content to this element's Text. Which items the menu holds depends on the column's state at
 * build time. Each handler checks EditMode when it is clicked, so a later change of EditMode still
 * takes effect. The commands change the column or its parent list directly: sorting, delete, move,
 * and switching between a plain attribute column and an aggregate column by replacing the column
 * in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls {
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class ColumnButton : XElement {

        private Button button;
        private Column column;

        static ColumnButton() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnButton), new FrameworkPropertyMetadata(typeof(ColumnButton)));
        }

        /// <summary>
        /// Sorting is allowed in All, FixedList, FixedColumnsDontMove and SortingOnly, and moving
        /// in All, FixedList, FixedColumns and OrderOnly. Delete needs All. Switching the column
        /// type is allowed in All, FixedList, FixedColumns and FixedColumnsDontMove.
        /// </summary>
        public QueryColumnsPanel.EditModeKind EditMode { get; set; }

        public ColumnButton(Column column) {
            this.column = column;
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            // If the template has no PART_Button, no menu is built, the click is not hooked and
            // the content binding is skipped.
            button = this.GetTemplateChild("PART_Button") as Button;
            if (button != null) {
                AddContextMenuItems();
                button.Click += OnButtonClick;
                // The binding's source is this element, so the button label follows this element's
                // Text property.
                var textBinding = new System.Windows.Data.Binding("Text") { Source = this };
                button.SetBinding(Button.ContentProperty, textBinding);
            }
        }

        private void AddContextMenuItems() {
            button.ContextMenu = new ContextMenu();
            button.ContextMenu.MinWidth = 120;
            //Sorting menu
            var miSortOrder = new MenuItem { Header = QueryPanel.Texts.Get("CmdGroupSort") };
            var miSortAsc = new MenuItem { Header = QueryPanel.Texts.Get("CmdAscending") };
            miSortAsc.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All
                     || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove
                            || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly) {
                    column.Sorting = SortDirection.Ascending;
                }
            };
            miSortOrder.Items.Add(miSortAsc);
            var miSortDesc = new MenuItem { Header = QueryPanel.Texts.Get("CmdDescending") };
            miSortDesc.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All
                    || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove
                            || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly) {
                    column.Sorting = SortDirection.Descending;
                }
            };
            miSortOrder.Items.Add(miSortDesc);
            var miSortNone = new MenuItem { Header = QueryPanel.Texts.Get("CmdNone") };
            miSortNone.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All
                     || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                         || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove
                             || EditMode == QueryColumnsPanel.EditModeKind.SortingOnly) {
                    column.Sorting = SortDirection.None;
                }
            };
            miSortOrder.Items.Add(miSortNone);

            //Delete menu. Will be inserted first
            var miDelete = new MenuItem { Header = QueryPanel.Texts.Get("CmdDeleteColumn") };
            miDelete.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All) {
                    // Removes the column from the list that holds it.
                    column.Parent.Remove(column);
                }
            };
            button.ContextMenu.Items.Add(miDelete);
            button.ContextMenu.Items.Add(miSortOrder);


            button.ContextMenu.Items.Add(new Separator());

            var miMoveUp = new MenuItem();
            miMoveUp.Header = QueryPanel.Texts.Get("CmdMoveUp");
            miMoveUp.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All
                     || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedColumns
                            || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly) {
                    // Shifts the column by one slot, so a column at index 2 goes to index 1.
                    int idx = column.Parent.IndexOf(column);
                    column.Parent.Move(idx, idx - 1);
                }
            };
            button.ContextMenu.Items.Add(miMoveUp);

            var miMoveDown = new MenuItem();
            miMoveDown.Header = QueryPanel.Texts.Get("CmdMoveDown");
            miMoveDown.Click += (o, e) => {
                if (EditMode == QueryColumnsPanel.EditModeKind.All
                     || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedColumns
                           || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly) {
                    int idx = column.Parent.IndexOf(column);
                    column.Parent.Move(idx, idx + 1);
                }
            };
            button.ContextMenu.Items.Add(miMoveDown);

            // The type-switch options appear for non-aggregate columns and for columns whose
            // expression is an AggrFuncExpr; other aggregate columns get neither option.
            if (!column.IsAggregate || (column.Expr is AggrFuncExpr)) {
                // separator
                button.ContextMenu.Items.Add(new Separator());

                //Expr type
                var optExpr = new MenuItem { Header = QueryPanel.Texts.Get("ColTypeSimple"), IsCheckable = true };
                optExpr.Click += (o, e) => {
                    if (EditMode == QueryColumnsPanel.EditModeKind.All
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                            || EditMode == QueryColumnsPanel.EditModeKind.FixedColumns
                                || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove) {
                        // The replacement is built on the same base attribute and keeps the sort
                        // direction. It is inserted at the old index before the old column is
                        // removed. For a column at index 3, the new one goes in at 3, the old one
                        // shifts to 4 and is then removed, so the new one stays at 3.
                        var newColumn = column.ParentQuery.CreateColumn();
                        newColumn.Expr = column.ParentQuery.CreateEntityAttrExpr(column.Model, column.BaseAttr);
                        newColumn.Sorting = column.Sorting;
                        column.Parent.Insert(column.Parent.IndexOf(column), newColumn);
                        column.Parent.Remove(column);
                    }
                };
                var optFunc = new MenuItem { Header = QueryPanel.Texts.Get("ColTypeAggrFunc"), IsCheckable = true };
                optFunc.Click += (o, e) => {
                    if (EditMode == QueryColumnsPanel.EditModeKind.All
                        || EditMode == QueryColumnsPanel.EditModeKind.FixedList
                            || EditMode == QueryColumnsPanel.EditModeKind.FixedColumns
                                || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove) {
                        // SUM is chosen only when the data type is in RangeDataTypes and is also
                        // one of the listed date, time or numeric types. Any other type, a string
                        // attribute for instance, gets COUNT.
                        string func = 
                        (DataTypeList.RangeDataTypes.Contains(column.BaseAttr.DataType) && 
                          AggrColumnRow.TypeIsInList(column.BaseAttr.DataType, DataType.DateTime, DataType.Date, DataType.Time, DataType.Integer, DataType.Smallint, DataType.Float, DataType.Numeric)
                        ) 
                            ? "SUM"
                            : "COUNT";

                        var newColumn = column.ParentQuery.CreateColumn();
                        var exprAttr = column.ParentQuery.CreateEntityAttrExpr(column.Model, column.BaseAttr);
                        // The aggregate wraps a fresh attribute expression rather than the old
                        // column's expression.
                        var exprFunc = column.ParentQuery.CreateAggrFuncExpr(column.Model, func, exprAttr);
                        newColumn.Expr = exprFunc;
                        newColumn.Sorting = column.Sorting;
                        column.Parent.Insert(column.Parent.IndexOf(column), newColumn);
                        column.Parent.Remove(column);
                    }
                };
                // The check marks are set once, while the menu is built, and show the expression
                // type at that moment.
                optExpr.IsChecked = (column.Expr is EntityAttrExpr);
                optFunc.IsChecked = (column.Expr is AggrFuncExpr);

                button.ContextMenu.Items.Add(optExpr);
                button.ContextMenu.Items.Add(optFunc);
            }
        }

        /// <summary>
        /// A left click opens the menu directly below the button, so the user does not need to
        /// right-click.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e) {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.OpenWithCaution();
        }
    }

    
}
