/*
 * A column-header button that opens a popup menu of column commands: sort ascending, sort
 * descending, remove sorting, move the column up or down among the query's sorted columns, and
 * delete it. The menu is built once, when the template supplies PART_Button, and is shown just
 * below the button on each click. Every menu item acts on the Column passed to the constructor and
 * then closes the popup.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

using Korzh.EasyQuery.Silverlight;

namespace Korzh.EasyQuery.SilverlightControls {
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    [DesignTimeVisible(false)]
    public class SortingButton : XElement {
        
        private Button button;
        /// <summary>
        /// The column that every menu command acts on; it is set once by the constructor.
        /// </summary>
        private Column column;
        private Popup popup;

        public SortingButton(Column column) {
            this.column = column;
            base.DefaultStyleKey = typeof(SortingButton);
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            button = GetTemplateChild("PART_Button") as Button;
            if (button != null) {
                // A single space gives the button content without any caption.
                button.Content = " ";
                popup = new Popup();
                // A gray one-pixel border on a white, fully opaque background, at least 120 units
                // wide, frames the menu items, which stack vertically inside it.
                Border border = new Border();
                border.BorderBrush = new SolidColorBrush(Colors.Gray);
                border.BorderThickness= new Thickness(1);
                border.MinWidth = 120;
                border.Padding = new Thickness(0, 10, 0, 10);
                border.Background = new SolidColorBrush(Colors.White);
                border.Opacity = 1.0;
                StackPanel stackPanel = new StackPanel();
                border.Child = stackPanel;
                popup.Child = border;

                var sortAsc = new MenuItem() { Text = LocResources.Texts.Get("CmdAscending")};
                sortAsc.MouseLeftButtonDown += (o, e) => {
                    column.Sorting = SortDirection.Ascending;
                    popup.Close();
                };

                var sortDesc = new MenuItem() { Text = LocResources.Texts.Get("CmdDescending") };
                sortDesc.MouseLeftButtonDown += (o, e) => {
                    column.Sorting = SortDirection.Descending;
                    popup.Close();
                };

                var sortNone = new MenuItem() { Text = LocResources.Texts.Get("CmdNotSorted") };
                sortNone.MouseLeftButtonDown += (o, e) => {
                    column.Sorting = SortDirection.None;
                    popup.Close();
                };

                var moveUp = new MenuItem() { Text = LocResources.Texts.Get("CmdMoveUp") };
                moveUp.MouseLeftButtonDown += (o, e) => {
                    // Moving up is only possible from index 1 onward. For the first column (index
                    // 0), or for a column that is not in the sorted list (index -1), the order
                    // stays as it is.
                    int i = column.ParentQuery.SortedColumns.IndexOf(column);
                    if (i > 0) {
                        column.ParentQuery.SortedColumns.Move(i, i - 1);
                    }
                    popup.Close();
                };

                var moveDown = new MenuItem() { Text = LocResources.Texts.Get("CmdMoveDown") };
                moveDown.MouseLeftButtonDown += (o, e) => {
                    int i = column.ParentQuery.SortedColumns.IndexOf(column);
                    // Moving down needs the column to be in the list and not last. For example,
                    // with 3 sorted columns only indices 0 and 1 can move, to 1 and 2.
                    if (i >= 0 && i < column.ParentQuery.SortedColumns.Count - 1) {
                        column.ParentQuery.SortedColumns.Move(i, i + 1);
                    }
                    popup.Close();
                };

                var delete = new MenuItem() { Text = LocResources.Texts.Get("CmdDeleteColumn") };
                delete.MouseLeftButtonDown += (o, e) => {
                    // Removes the column from its parent collection, then closes the popup as the
                    // other commands do.
                    column.Parent.Remove(column);
                    popup.Close();
                };

                stackPanel.Children.Add(sortAsc);
                stackPanel.Children.Add(sortDesc);
                stackPanel.Children.Add(sortNone);
                stackPanel.Children.Add(moveUp);
                stackPanel.Children.Add(moveDown);                
                stackPanel.Children.Add(delete);

                button.Click += new RoutedEventHandler(OnButtonClick);
            }

        }

        private void MouseDown(object sender, MouseButtonEventArgs e) {
            popup.Close(); 
        }

        private void OnButtonClick(object sender, RoutedEventArgs e) {
            // The button's bottom-left point, (0, ActualHeight), is mapped into root-visual
            // coordinates, so the menu drops down directly beneath the button.
            var point = button.TransformToVisual(Application.Current.RootVisual as UIElement).Transform(new Point(0, button.ActualHeight));
            popup.HorizontalOffset = point.X;
            popup.VerticalOffset = point.Y;
            popup.Open();
        }
    }
}
