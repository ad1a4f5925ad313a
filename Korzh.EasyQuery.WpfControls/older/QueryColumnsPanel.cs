/*
 * Shows the result columns of a Query as editable rows and lets the user add columns from a
 * context menu of the model's entities, or by dropping dragged entities onto the panel. Setting
 * Query, whether through the CLR property or the dependency property, hooks the query's
 * ColumnsChanged and ModelChanged events. Each such change rebuilds the rows, the add-column menu
 * and the grid row heights. Template parts are looked up in OnApplyTemplate; until then the menu,
 * layout and drag-and-drop steps return early because grid, listBox or newRowTextBlock are null.
 * Drag-and-drop handlers are attached on Loaded and removed on Unloaded, so each load cycle
 * registers them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.ComponentModel;

namespace Korzh.EasyQuery.WpfControls
{
    [TemplatePart(Name ="PART_ListBox" , Type =typeof(ListBox))]
    [TemplatePart(Name = "PART_NewRowTextBlock", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
    public class QueryColumnsPanel : XPanel
    {
        #region private fields
        /// <summary>
        /// Passed to every row that Refresh builds; in this class only All permits adding columns,
        /// by menu or by drop.
        /// </summary>
        public enum EditModeKind
        {
            All,
            FixedList,
            FixedColumns,
            FixedColumnsDontMove,
            SortingOnly,
            OrderOnly,
            None
        }
        private Grid grid;
        private ListBox listBox;
        TextBlock newRowTextBlock;
        Hyperlink newRowHyperlink;

        /// <summary>
        /// Keeps the drag handlers from being attached twice when Loaded fires again;
        /// UnregisterDragDropEvents resets it so the next load attaches them anew.
        /// </summary>
        bool _isDragDropHandlersRegistered = false;
        /// <summary>
        /// Handlers are kept in fields so the same delegate instances can later be removed from the
        /// grid or from the previous query.
        /// </summary>
        DragEventHandler _dragEnterHandler = null;
        DragEventHandler _dropEventHandler = null;
        ColumnsChangedEventHandler _columnsChangedHandler = null;
        EventHandler _modelChangedHandler = null;
        /// <summary>
        /// Created only in AttachToVisualTree, and only if Query is set by then; until that it
        /// stays null.
        /// </summary>
        ColumnsChangedEventHandler _layoutChangedHandler = null;

        /// <summary>
        /// Changing it through EditMode rebuilds the rows, because each row receives the mode when
        /// it is built.
        /// </summary>
        EditModeKind editMode;
        XSortOrder sortEntities;

        #endregion

        #region dependency properties
        /// <summary>
        /// Its change callback, QueryChanged, moves the event handlers from the old query to the
        /// new one; it runs for any value change, including one set by binding rather than through
        /// the Query property.
        /// </summary>
        public static readonly DependencyProperty QueryProperty =
              DependencyProperty.Register(
                   "Query", //name of property
                   typeof(Query), // type of property
                   typeof(QueryColumnsPanel),
                   new FrameworkPropertyMetadata(null, 
                        new PropertyChangedCallback(QueryChanged))); // we want custom behaviour on changes
        #endregion

        #region Methods

        static QueryColumnsPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(QueryColumnsPanel),
                new FrameworkPropertyMetadata(typeof(QueryColumnsPanel)));
        }

        private void RegisterDragDropEvents()
        {
            // Before the template is applied there is no grid; the flag stays false, so a later
            // Loaded can still register.
            if (grid == null)
                return;

            if (!_isDragDropHandlersRegistered)
            {
                _dragEnterHandler = (o, e) =>
                {
                    // Refuses any drag whose data lacks the "myFormat" entry, which is where the
                    // drop handler reads the dragged CheckedEntity.
                    if (!e.Data.GetDataPresent("myFormat"))
                    {
                        e.Effects = DragDropEffects.None;
                    }
                };
                grid.DragEnter += _dragEnterHandler;

                _dropEventHandler = (o, e) =>
                {
                    // Dropping adds columns, so it is ignored in every mode other than All.
                    if (EditMode != EditModeKind.All)
                        return;

                    CheckedEntity checkedEntity = e.Data.GetData("myFormat") as CheckedEntity;
                    if (checkedEntity == null)
                        return;

                    // A dropped entity adds one column for each direct child attribute with
                    // UseInResult set; attributes of nested sub-entities are not added. For
                    // example, children Name (UseInResult), Id (not) and a sub-entity Address add
                    // just one column, Name.
                    if (checkedEntity.Data is Entity)
                    {
                        // BeginUpdate and EndUpdate bracket the adds; EndUpdate sits in finally so
                        // it runs even if creating or adding a column throws.
                        this.Query.Columns.BeginUpdate();
                        try
                        {
                            foreach (CheckedEntity child in checkedEntity.Children)
                            {
                                EntityAttr attr = child.Data as EntityAttr;
                                if (attr != null)
                                {
                                    if (attr.UseInResult)
                                    {
                                        Column column = this.Query.CreateColumn();
                                        column.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, attr);
                                        this.Query.Columns.Add(column);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            this.Query.Columns.EndUpdate();
                        }
                    }
                    else if (checkedEntity.Data is EntityAttr)
                    {
                        // A single dropped attribute is added without checking UseInResult.
                        Column column = this.Query.CreateColumn();
                        column.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, (EntityAttr) checkedEntity.Data);
                        this.Query.Columns.Add(column);
                    }
                };
                grid.Drop += _dropEventHandler;
                _isDragDropHandlersRegistered = true;
            }
        }

        private void UnregisterDragDropEvents()
        {
            // The flag is cleared even when grid is null, so the next RegisterDragDropEvents call
            // attaches handlers again.
            _isDragDropHandlersRegistered = false;

            if (grid == null)
                return;

            grid.DragEnter -= _dragEnterHandler;
            grid.Drop -= _dropEventHandler;
        }

        public QueryColumnsPanel()
        {
            // Setting EditMode here calls Refresh, which returns at once because no Query is set
            // yet.
            EditMode = EditModeKind.All;

            this.Loaded += (obj, args) =>
            {
                // Outside the designer, a panel loaded with no Query hides the add-column row and
                // shows a single red error row instead.
                if (!DesignerProperties.GetIsInDesignMode(this) && this.Query == null)
                {
                    IsAddRowVisible = false;
                    XRow row2 = new XRow();
                    XElement element2 = new XElement();
                    element2.Text = QueryPanel.Texts.Get("errQueryNotSet");
                    element2.Foreground = new SolidColorBrush(Colors.Red);
                    element2.FontSize = 16;
                    row2.Elements.Add(element2);
                    Rows.Add(row2);
                }

                RegisterDragDropEvents();
                
            };

            this.Unloaded += (obj, args) =>
            {
                UnregisterDragDropEvents();
            };
        }

        /// <summary>
        /// Detaches this panel's three handlers from the previous query and stops if the new value
        /// is null. Otherwise it attaches the layout handler, rebuilds the menu, creates and
        /// attaches fresh column and model handlers, and rebuilds the rows.
        /// </summary>
        private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            QueryColumnsPanel panel = o as QueryColumnsPanel;

            if (panel == null)
                return;

            Query oldQuery = e.OldValue as Query;

            if (oldQuery != null)
            {
                // These remove the delegates stored by the previous call, so handlers do not pile
                // up on a query that is replaced.
                oldQuery.ColumnsChanged -= panel._columnsChangedHandler;
                oldQuery.ModelChanged -= panel._modelChangedHandler;
                oldQuery.ColumnsChanged -= panel._layoutChangedHandler;
            }

            if (panel.Query == null)
                return;

            // Attaches whatever _layoutChangedHandler holds now; it is null until
            // AttachToVisualTree has run with a Query set.
            panel.Query.ColumnsChanged += panel._layoutChangedHandler;

            panel.RefreshMenuItems();

            panel._columnsChangedHandler = (obj, args) =>
                {
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                };

            panel.Query.ColumnsChanged += panel._columnsChangedHandler;

            // A model change alters which entities and attributes exist, so the menu is rebuilt as
            // well as the rows.
            panel._modelChangedHandler = (obj, args) =>
            {
                panel.RefreshMenuItems();
                panel.Refresh();
                panel.UpdatePanelLayout();
            };

            panel.Query.ModelChanged += panel._modelChangedHandler;
            
            panel.Refresh();
        }

        public void UpdateModelInfo()
        {
            // Does nothing before the template supplies newRowTextBlock, or while no query or
            // model is set. Unlike RefreshMenuItems it also rebuilds the rows; SubQueryXElement
            // calls it when its inner query's model changes.
            if (this.Query == null || this.Query.Model == null || newRowTextBlock == null)
                return;

            newRowTextBlock.ContextMenu.Items.Clear();
            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, this.Query.Model.EntityRoot);
            Refresh();
        }

        private void RefreshMenuItems()
        {
            if (newRowTextBlock == null || Query == null || Query.Model == null)
                return;

            newRowTextBlock.ContextMenu.Items.Clear();
            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, this.Query.Model.EntityRoot);
        }

        public bool IsAddRowVisible
        {
            get
            {
                return newRowTextBlock != null && newRowTextBlock.Visibility == Visibility.Visible;
            }
            set
            {
                // If the template parts are not found yet, a layout pass is forced, which can
                // apply the template, and then the parts are checked again.
                if (grid == null || newRowTextBlock == null)
                {
                    UpdateLayout();
                }
                if (grid == null || newRowTextBlock == null)
                    return;

                // Visible sets row 0 of the grid to size to its content; hidden gives it the star
                // share, and Hidden, unlike Collapsed, still reserves the text block's space.
                if (value)
                {
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                    newRowTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    newRowTextBlock.Visibility = Visibility.Hidden;
                }
                UpdateLayout();
            }
        }

        /// <summary>Configures which commands and/or controls are allowed to move column in the query</summary>
        public EditModeKind EditMode
        {
            get { return editMode; }
            set { editMode = value;
                Refresh();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            newRowTextBlock = GetTemplateChild("PART_NewRowTextBlock") as TextBlock;
            if (newRowTextBlock != null)
            {
                // A fresh ContextMenu is created each time the template is applied, replacing any
                // earlier menu and its items.
                newRowTextBlock.ContextMenu = new ContextMenu();
                newRowTextBlock.ContextMenu.MinWidth = 120;
                newRowHyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
                if (newRowHyperlink != null)
                {
                    newRowHyperlink.Click += new RoutedEventHandler(OnNewRowHyperlinkClick);

                    TextBlock hypeText = GetTemplateChild("PART_InnerTextBlock") as TextBlock;
                    if (hypeText != null)
                    {
                        hypeText.Text = "[" + QueryPanel.Texts.Get("CmdClickToAddColumn") + "]";
                    }
                }

                // Fills the new menu now if Query and its model are already set; otherwise
                // QueryChanged or UpdateModelInfo fill it later.
                RefreshMenuItems();

                // grid and listBox are looked up only when the text block exists, so a template
                // without PART_NewRowTextBlock leaves both null and disables the layout updates
                // and drag-and-drop.
                grid = GetTemplateChild("PART_Grid") as Grid;

                if (grid != null)
                {
                    listBox = GetTemplateChild("PART_ListBox") as ListBox;
                    if (listBox != null)
                    {
                        if (this.Query != null)
                        {
                            // Removes the previous layout handler before creating a new one, so
                            // reapplying the template leaves only one attached.
                            this.Query.ColumnsChanged -= _layoutChangedHandler;
                            _layoutChangedHandler = (o,e) =>
                                {
                                    // Same fit test as UpdatePanelLayout, but it changes only row
                                    // 0.
                                    if (listBox.DesiredSize.Height + newRowTextBlock.ActualHeight >= grid.ActualHeight)
                                    {
                                        grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                                    }
                                    else
                                    {
                                        grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                                    }
                                    this.UpdateLayout();
                                };
                            this.Query.ColumnsChanged += _layoutChangedHandler;
                        }
                    }
                }
            }
       }

        private void UpdatePanelLayout()
        {
            if (listBox == null || newRowTextBlock == null || grid == null)
                return;

            // With a list desired height of 250, a text block of 20 and a grid of 300, the sum 270
            // is below 300, so row 0 sizes to its content and row 2 takes the rest. At a list
            // height of 290 the sum 310 reaches the grid height, so row 0 gets the star share and
            // row 2 shrinks to its content. The grid needs at least three row definitions.
            if (listBox.DesiredSize.Height + newRowTextBlock.ActualHeight >= grid.ActualHeight)
            {
                grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
            }
            else
            {
                grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }
            this.UpdateLayout();
        }

        private void FillEntityContextMenuItems(ItemCollection items, Entity parent)
        {
            // Sub-entities that are empty or hidden from results are skipped. With XSortOrder
            // Ascending or Descending the items are sorted by name; with any other value the
            // model's order is kept.
            IEnumerable<Entity> sEntities = parent.SubEntities.Where(e => (!e.IsEmpty) && e.UseInResult);
            if (sortEntities == XSortOrder.Ascending)
                sEntities = sEntities.OrderBy(e => e.Name);
            else if (sortEntities == XSortOrder.Descending)
                sEntities = sEntities.OrderByDescending(e => e.Name);

            // Entity items only open a submenu; they get no Click handler, so only attribute items
            // add columns.
            foreach(Entity e in sEntities)
            {
                MenuItem childItem = new MenuItem();
                childItem.Header = e.Name;
                childItem.Tag = e.Name;
                items.Add(childItem);
                FillEntityContextMenuItems(childItem.Items, e);
            }

            IEnumerable<EntityAttr> fAttributes = parent.Attributes.Where(a => a.UseInResult);
            if (sortEntities == XSortOrder.Ascending)
                fAttributes = fAttributes.OrderBy(e => e.Caption);
            else if (sortEntities == XSortOrder.Descending)
                fAttributes = fAttributes.OrderByDescending(e => e.Caption);

            foreach (EntityAttr a in fAttributes)
            {
                // The attribute ID is kept in Tag so OnNewRowMenuItemClick can look the attribute
                // up again.
                MenuItem childItem = new MenuItem() { Header = a.Caption, Tag = a.ID };
                childItem.Click += new RoutedEventHandler(OnNewRowMenuItemClick);
                items.Add(childItem);
            }
        }

        void Refresh()
        {
            // Rows is cleared and rebuilt from scratch, one row per column in query order; a
            // column with an aggregate expression gets an AggrColumnRow.
            if (Rows == null || (this.Query == null))
                return;

            Rows.Clear();

            foreach (Column column in this.Query.Columns)
            {
                if (column.Expr is AggrFuncExpr)
                {
                    Rows.Add(new AggrColumnRow(column, editMode));
                }
                else
                {
                    Rows.Add(new SimpleColumnRow(column, editMode));
                }
            }
            UpdateLayout();
        }

        private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Marked handled before the mode check, so later handlers on the route do not run even
            // when nothing is added.
            e.Handled = true;
            if (EditMode != EditModeKind.All)
                return;

            MenuItem menu = sender as MenuItem;
            if (menu != null)
            {
                string key = (string)menu.Tag;
                // Looks the attribute up by the ID stored in the item's Tag, searching from the
                // model's root entity.
                EntityAttr attr = this.Query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, key);

                Column column = this.Query.CreateColumn();
                column.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, attr);
                this.Query.Columns.Add(column);

                // Adding the column raises ColumnsChanged, whose handlers rebuild Rows. The code
                // then scrolls to and selects the last item of the list's source, which it casts
                // to XRowList.
                if (listBox != null)
                {
                    XRowList cols = (XRowList)listBox.ItemsSource;
                    listBox.ScrollIntoView(cols[cols.Count - 1]);
                    listBox.SelectedIndex = cols.Count - 1;
                }
                
            }
        }

        private void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // Opens the add-column menu directly below the text block when the hyperlink is
            // clicked, without waiting for a right-click.
            newRowTextBlock.ContextMenu.PlacementTarget = newRowTextBlock;
            newRowTextBlock.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            newRowTextBlock.ContextMenu.OpenWithCaution();
        }

        private void OnQueryColumnsChanged(object o, ColumnsChangeEventArgs e)
        {
            Refresh();
        }

        #endregion


        #region dependency properties

        public XSortOrder SortEntities
        {
            get { return sortEntities; }
            // Changing the sort order rebuilds the menu immediately.
            set { sortEntities = value;
                  RefreshMenuItems();
            }
        }

        /// <summary>Attached Query instance</summary>
        public Query Query
        {
            get { return (Query)GetValue(QueryProperty); }
            set 
            {
                // Before the value changes, this setter removes its own OnQueryColumnsChanged
                // subscription from the current query. It then adds that subscription to the new
                // query, on top of the handlers QueryChanged attaches.
                if (Query != null)
                {
                    Query.ColumnsChanged -= OnQueryColumnsChanged;
                }
                SetValue(QueryProperty, value);
                if (value != null)
                {
                    Query.ColumnsChanged += OnQueryColumnsChanged;
                    Refresh();
                }
            }
        }

        #endregion
    }
}
