/*
 * Renders the small menu button at the start of a query column row and the popup opened from it.
 * The popup can move the column up or down, delete it, or switch it between a plain attribute
 * column and an aggregate column. OnApplyTemplate looks up the named template parts, localizes
 * their texts and attaches mouse handlers. Each handler checks EditMode before changing the owning
 * column list and then closes the popup. Parts missing from the template are skipped, so a
 * template can leave out any menu entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Korzh.EasyQuery.Silverlight;

namespace Korzh.EasyQuery.SilverlightControls
{

    [System.ComponentModel.DesignTimeVisible(false)]
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class ColumnButton :  XElement
    {

     
        /// <summary>
        /// Keeps the column and the mode. Template parts are resolved later, in OnApplyTemplate.
        /// </summary>
        public ColumnButton(Column column, QueryColumnsPanel.EditModeKind mode): base() 
        {
            EditMode = mode;
            this.column = column;
            this.DefaultStyleKey = typeof(ColumnButton);
        }

        /// <summary>
        /// Checked when a menu entry is clicked, not when the handlers are attached.
        /// </summary>
        public QueryColumnsPanel.EditModeKind EditMode { get; set; }
    
        Border moveUp;
        Border moveDown;
        Border delete;
        Border simpleBorder;
        Border aggregateBorder;
        RadioButton simple;
        RadioButton aggregate;
       

        Button button;
        Column column;
        System.Windows.Controls.Primitives.Popup popup;

          
        /// <summary>
        /// Template parts exist only after the template is applied, so all lookups and event wiring
        /// happen here rather than in the constructor.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        void AttachToVisualTree()
        {
            button = GetTemplateChild("PART_Button") as Button;
            if (button != null)
            {
                // A single space gives the button content without visible text.
                button.Content = " ";
                popup = GetTemplateChild("PART_Popup") as System.Windows.Controls.Primitives.Popup;

                // The menu entries are wired only when the popup part exists.
                if (popup != null)
                {
                    moveUp = GetTemplateChild("PART_MoveUp") as Border;
                    if (moveUp != null)
                    {
                        moveUp.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e)
                        {
                            // Moving is allowed in All, FixedList, FixedColumns and OrderOnly. In
                            // any other mode the click only closes the popup.
                            if (EditMode == QueryColumnsPanel.EditModeKind.All || EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
                                EditMode == QueryColumnsPanel.EditModeKind.FixedColumns || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly)
                            {
                                // Moves the column one place toward the start of the parent list,
                                // e.g. from index 3 to 2.
                                int index = column.Parent.IndexOf(column);
                                column.Parent.Move(index, index - 1);
                            }
                            popup.Close();
                        };
                        moveUp.MouseEnter += delegate(object o, MouseEventArgs e) { BorderMouseEnter(moveUp); };
                        moveUp.MouseLeave += delegate(object o, MouseEventArgs e) { BorderMouseLeave(moveUp); };
                    }

                    // The labels are read from the current text resources each time the template
                    // is applied.
                    TextBlock textBlock;
                    textBlock = GetTemplateChild("PART_TextBlockMoveUp") as TextBlock;
                    if (textBlock != null)
                        textBlock.Text = LocResources.Texts.Get("CmdMoveUp");

                    textBlock = GetTemplateChild("PART_TextBlockMoveDown") as TextBlock;
                    if (textBlock != null)
                        textBlock.Text = LocResources.Texts.Get("CmdMoveDown");

                    textBlock = GetTemplateChild("PART_TextBlockDeleteColumn") as TextBlock;
                    if (textBlock != null)
                        textBlock.Text = LocResources.Texts.Get("CmdDeleteColumn");


                    moveDown = GetTemplateChild("PART_MoveDown") as Border;
                    if (moveDown != null)
                    {
                        moveDown.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e)
                        {
                            if (EditMode == QueryColumnsPanel.EditModeKind.All || EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
                                EditMode == QueryColumnsPanel.EditModeKind.FixedColumns || EditMode == QueryColumnsPanel.EditModeKind.OrderOnly)
                            {
                                int index = column.Parent.IndexOf(column);
                                // Moves the column one place toward the end of the list, e.g. from
                                // index 3 to 4.
                                column.Parent.Move(index, index + 1);
                            }
                            popup.Close();
                        };
                        moveDown.MouseEnter += delegate(object o, MouseEventArgs e) { BorderMouseEnter(moveDown); };
                        moveDown.MouseLeave += delegate(object o, MouseEventArgs e) { BorderMouseLeave(moveDown); };
                    }

                    delete = GetTemplateChild("PART_Delete") as Border;
                    if (delete != null)
                    {
                        delete.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e)
                        {
                            // Only EditModeKind.All allows deleting a column.
                            if (EditMode == QueryColumnsPanel.EditModeKind.All)
                            {
                                column.Parent.Remove(column);
                            }
                            popup.Close();
                        };
                        delete.MouseEnter += delegate(object o, MouseEventArgs e) { BorderMouseEnter(delete); };
                        delete.MouseLeave += delegate(object o, MouseEventArgs e) { BorderMouseLeave(delete); };
                    }


                    simpleBorder = GetTemplateChild("PART_SimpleBorder") as Border;
                    if (simpleBorder != null)
                    {
                       simpleBorder.MouseEnter += delegate(object o, MouseEventArgs e) { BorderMouseEnter(simpleBorder); };
                       simpleBorder.MouseLeave += delegate(object o, MouseEventArgs e) { BorderMouseLeave(simpleBorder); };
                    }

                    aggregateBorder = GetTemplateChild("PART_AggregateBorder") as Border;
                    if (aggregateBorder != null)
                    {
                        aggregateBorder.MouseEnter += delegate(object o, MouseEventArgs e) { BorderMouseEnter(aggregateBorder); };
                        aggregateBorder.MouseLeave += delegate(object o, MouseEventArgs e) { BorderMouseLeave(aggregateBorder); };
                    }

                    // Hides the simple/aggregate switch and its separator for a column that is
                    // marked as aggregate but does not hold an AggrFuncExpr. Plain attribute
                    // columns and AggrFuncExpr columns show the switch.
                    Visibility visibility = column.IsAggregate && !(column.Expr is Korzh.EasyQuery.Silverlight.AggrFuncExpr)
                                                ? Visibility.Collapsed
                                                : Visibility.Visible;

                    simple = GetTemplateChild("PART_Simple") as RadioButton;
                    if (simple != null)
                    {
                        simple.Content = new TextBlock { FontSize = (double)12, Text = LocResources.Texts.Get("ColTypeSimple") };
                        simple.Visibility = visibility;
                        // The initial check state is set before the Checked handler is attached,
                        // so setting it does not convert the column.
                        if (column.Expr is Korzh.EasyQuery.Silverlight.EntityAttrExpr) simple.IsChecked = true;
                        simple.Checked += delegate(object o, RoutedEventArgs e)
                        {
                            // Switching the column type is allowed in All, FixedList, FixedColumns
                            // and FixedColumnsDontMove.
                            if (EditMode == QueryColumnsPanel.EditModeKind.All || EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
                                EditMode == QueryColumnsPanel.EditModeKind.FixedColumns || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove)
                            {
                                // The column is replaced by a new one over the same base
                                // attribute, and the sort direction is carried over.
                                Column c = column.ParentQuery.CreateColumn();
                                c.Expr = column.ParentQuery.CreateEntityAttrExpr(column.Model, column.BaseAttr);
                                c.Sorting = column.Sorting;
                                // Insert happens before Remove so the new column takes the old
                                // one's place. With the old column at index 2, the new one is
                                // inserted at 2, the old one moves to 3 and is then removed.
                                column.Parent.Insert(column.Parent.IndexOf(column), c);
                                column.Parent.Remove(column);
                            }
                            else
                                simple.IsChecked = false;
                            popup.Close();
                        };
                    }
                    Rectangle separator = GetTemplateChild("PART_Separator") as Rectangle;
                    if (separator != null) separator.Visibility = visibility;


                    aggregate = GetTemplateChild("PART_Aggregate") as RadioButton;
                    if (aggregate != null)
                    {
                        aggregate.Content = new TextBlock { FontSize = (double)12, Text = LocResources.Texts.Get("ColTypeAggrFunc") };
                        aggregate.Visibility = visibility;
                        if (column.Expr is AggrFuncExpr) aggregate.IsChecked = true;
                        aggregate.Checked += delegate(object o, RoutedEventArgs e)
                        {
                            if (EditMode == QueryColumnsPanel.EditModeKind.All || EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
                                EditMode == QueryColumnsPanel.EditModeKind.FixedColumns || EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove)
                            {
                                // The default function is SUM only when the base attribute's type
                                // is in both DataTypeList.RangeDataTypes and this numeric list.
                                // Otherwise it is COUNT, e.g. for a string attribute.
                                DataType[] rangeDataTypes = new DataType[] { DataType.AutoInc, DataType.Byte, DataType.Currency, DataType.Double, DataType.Integer,
                                                                             DataType.LargeInt, DataType.Word };
                                string function = Korzh.EasyQuery.Silverlight.DataTypeList.RangeDataTypes.Contains(column.BaseAttr.DataType) && AggrColumnRow.TypeIsInList(column.BaseAttr.DataType, rangeDataTypes) ? "SUM" :
                                                                                                             "COUNT";
                                Column c = column.ParentQuery.CreateColumn();
                                EntityAttrExpr ex = column.ParentQuery.CreateEntityAttrExpr(column.Model, column.BaseAttr);
                                // The new aggregate wraps a fresh attribute expression over the
                                // old column's base attribute.
                                c.Expr = column.ParentQuery.CreateAggrFuncExpr(column.Model, function, ex);
                                c.Sorting = column.Sorting;
                                // Same insert-then-remove order as the simple switch, so the
                                // converted column keeps its position.
                                column.Parent.Insert(column.Parent.IndexOf(column), c);
                                column.Parent.Remove(column);
                            }
                            else
                                aggregate.IsChecked = false;
                            popup.Close();
                        };
                    }
                }
                // The click handler is attached after the popup parts, once per template
                // application.
                button.Click += OnButtonClick;

            }
        }

        void BorderMouseEnter(Border b)
        {
            // Hover highlight for a popup entry. BorderMouseLeave restores a white background.
            b.Background = new SolidColorBrush(Colors.LightGray);
        }
        void BorderMouseLeave(Border b)
        {
            b.Background = new SolidColorBrush(Colors.White);
        }
        void MouseDown(object sender,  MouseButtonEventArgs e)
        {
            popup.Close();
        }
      
        /// <summary>
        /// Opens the popup just below the button.
        /// </summary>
        void OnButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Interop.Content hostCont = System.Windows.Application.Current.Host.Content;
            // Maps the button's bottom-left corner, (0, ActualHeight) in button coordinates, into
            // root-visual coordinates, which are used as the popup's offsets.
            GeneralTransform gtSrc = button.TransformToVisual(System.Windows.Application.Current.RootVisual);
            Point p = gtSrc.Transform(new Point(0, button.ActualHeight));
      
            popup.HorizontalOffset = p.X;
            popup.VerticalOffset = p.Y;
            popup.Open();
        }
    }
}
