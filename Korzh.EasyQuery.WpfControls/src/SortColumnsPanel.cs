/*
 * Builds the WPF panel where the user picks which query columns are sorted, and in which
 * direction, through an add-column context menu, drag and drop, and per-row sort controls. The
 * panel subscribes to the assigned Query's column, sort-order and model events. Each of those
 * events rebuilds the add-column menu and the rows and resizes the grid, so the rows always mirror
 * Query.SortedColumns. SortingButton edits a single column and raises ValueChangedEvent, which
 * bubbles to the panel and triggers a rebuild. The obsolete SqlListXElement raises a bubbling
 * request carrying its item list so an ancestor can fill it through SqlExecuteEventArgs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Panel whose template must supply PART_NewRowTextBlock, PART_Grid and PART_ListBox; the grid
    /// and list box are looked up only when the text block is found. Rows are rebuilt from
    /// Query.SortedColumns on every query event and every child value change.
    /// </summary>
    [TemplatePart(Name = "PART_NewRowTextBlock", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
    public class SortColumnsPanel : XPanel
    {
        private Grid grid;
        private ListBox listBox;

        private TextBlock newRowTextBlock;
        private Hyperlink newRowHyperlink;

        /// <summary>
        /// Loaded can fire more than once, so this flag keeps the drop handlers from being attached
        /// twice to the same grid.
        /// </summary>
        private bool _isDragDropHandlersRegistered = false;
        /// <summary>
        /// The handler delegates are stored so the exact same instances can later be removed with
        /// -=; a fresh lambda would not match.
        /// </summary>
        private DragEventHandler _dragEnterHandler;
        private DragEventHandler _dropEventHandler;
        private ColumnsChangedEventHandler _columnsChangedHandler;
        private SortOrderChangedEventHandler _sortOrderChangedHandler;
        private EventHandler _modelChangedHandler;
        /// <summary>
        /// Only resizes grid row 0 on column changes; it is attached in AttachToVisualTree, not in
        /// QueryChanged, because it needs the template parts.
        /// </summary>
        private ColumnsChangedEventHandler _layoutColumnsChangedHandler;

        static SortColumnsPanel()
        {
            // Makes the control pick up its implicit style and template keyed by this type instead
            // of XPanel's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SortColumnsPanel), new FrameworkPropertyMetadata(typeof(SortColumnsPanel)));
        }

        /// <summary>
        /// QueryChanged runs on every change of this property, including changes from bindings and
        /// styles that bypass the CLR setter.
        /// </summary>
        public static readonly DependencyProperty QueryProperty = DependencyProperty.Register("Query", typeof(Query), typeof(SortColumnsPanel), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(QueryChanged)));

        
        /// <summary>
        /// Rebuilds the attribute menu from the model root, then the rows; it returns early until
        /// both a model and the template text block exist.
        /// </summary>
        public void UpdateModelInfo()
        {
            if (Query.Model == null || newRowTextBlock == null) return;

            newRowTextBlock.ContextMenu.Items.Clear();
            AddExpressionContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);

            Refresh();
        }

        

        /// <summary>
        /// Needs the template grid, so it is called from Loaded, which comes after OnApplyTemplate
        /// has located PART_Grid.
        /// </summary>
        private void RegisterDragDropEvents()
        {
            if (grid == null)
                return;

            if (!_isDragDropHandlersRegistered)
            {
                _dragEnterHandler = new DragEventHandler((object o, DragEventArgs e) =>
                {
                    // Only payloads stored under the "myFormat" key are accepted; anything else
                    // shows the no-drop cursor.
                    if (!e.Data.GetDataPresent("myFormat"))
                    {
                        e.Effects = DragDropEffects.None;
                    }
                });
                grid.DragEnter += _dragEnterHandler;

                _dropEventHandler = new DragEventHandler((object o, DragEventArgs e) =>
                {
                    // A drop carries a CheckedEntity wrapping either a whole Entity or a single
                    // EntityAttr; any other payload is ignored.
                    var data = e.Data.GetData("myFormat") as CheckedEntity;
                    if (data == null)
                        return;

                    if (data.Data is Entity)
                    {
                        // Adding several columns between BeginUpdate and EndUpdate batches them,
                        // and the finally block ensures EndUpdate runs even if creating a column
                        // throws.
                        Query.JustSortedColumns.BeginUpdate();
                        try
                        {
                            foreach (CheckedEntity entity in data.Children)
                            {
                                EntityAttr attr = entity.Data as EntityAttr;
                                // Children that are not attributes, or that have UseInResult off,
                                // are skipped; for example, an entity with three attributes of
                                // which two are in the result adds two ascending columns.
                                if (attr != null && attr.UseInResult)
                                {
                                    Column column = Query.CreateColumn();
                                    column.Expr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);
                                    column.Sorting = SortDirection.Ascending;
                                    Query.JustSortedColumns.Add(column);
                                }
                            }
                        }
                        finally
                        {
                            Query.JustSortedColumns.EndUpdate();
                        }
                    }
                    else if (data.Data is EntityAttr)
                    {
                        // A single dropped attribute is added without checking UseInResult.
                        Column column = Query.CreateColumn();
                        column.Expr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, (EntityAttr)data.Data);
                        column.Sorting = SortDirection.Ascending;
                        Query.JustSortedColumns.Add(column);
                    }
                });
                grid.Drop += _dropEventHandler;

                _isDragDropHandlersRegistered = true;
            }
        }

        private void UnregisterDragDropEvents()
        {
            // The flag is cleared first so that a later Loaded registers the handlers again.
            _isDragDropHandlersRegistered = false;

            if (grid == null)
                return;

            grid.DragEnter -= _dragEnterHandler;
            grid.Drop -= _dropEventHandler;
        }


        public SortColumnsPanel() : base()
        {
            // ValueChangedEvent bubbles up from any child element, so every edit made inside a row
            // ends in a full Refresh.
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
            this.Loaded += new RoutedEventHandler((obj, args) =>
            {
                // Outside the designer, a panel loaded without a Query hides the add link and
                // shows a single red error row instead.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    if (this.Query == null)
                    {
                        IsAddRowVisible = false;
                        XRow row = new XRow();
                        XElement el = new XElement();
                        el.Text = QueryPanel.Texts.Get("errQueryNotSet");
                        el.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        el.FontSize = 16;
                        row.Elements.Add(el);
                        Rows.Add(row);
                    }
                }

                RegisterDragDropEvents();
            });
            this.Unloaded += new RoutedEventHandler((obj, args) =>
            {
                UnregisterDragDropEvents();
            });
        }

        /// <summary>
        /// Moves the panel's handlers from the old Query to the new one; when the new value is null
        /// it returns before touching any subscriptions.
        /// </summary>
        private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            SortColumnsPanel panel = o as SortColumnsPanel;
            if (panel == null || panel.Query == null)
                return;

            // Rebuilds the menu at once; the rows are filled by the Query setter or by the next
            // query event.
            panel.RefreshMenuItems();            

            Query oldValue = e.OldValue as Query;
            if (oldValue != null) 
            {
                oldValue.ColumnsChanged -= panel._columnsChangedHandler;
                oldValue.SortOrderChanged -= panel._sortOrderChangedHandler;
                oldValue.ModelChanged -= panel._modelChangedHandler;
                oldValue.ColumnsChanged -= panel._layoutColumnsChangedHandler;
            }

            // All three handlers do the same work: menu, rows, then grid layout, in that order,
            // because layout measures the freshly built list.
            panel._columnsChangedHandler = new ColumnsChangedEventHandler((obj, args) =>
                {
                    panel.RefreshMenuItems();
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                });
            panel._modelChangedHandler = new EventHandler((obj, args) =>
                {
                    panel.RefreshMenuItems();
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                });
            panel._sortOrderChangedHandler = new SortOrderChangedEventHandler((obj, args) =>
                {
                    panel.RefreshMenuItems();
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                });
            panel.Query.ColumnsChanged += panel._columnsChangedHandler;
            panel.Query.SortOrderChanged += panel._sortOrderChangedHandler;
            panel.Query.ModelChanged += panel._modelChangedHandler;

        }

        /// <summary>
        /// Row 0 holds the list and row 2 the filler. Once the list plus the add row reach the grid
        /// height, the list takes the star row and can scroll; for example, 300 + 20 &gt;= 300
        /// selects star. Otherwise the list sizes to its content and row 2 absorbs the leftover
        /// space.
        /// </summary>
        private void UpdatePanelLayout()
        {
            // The grid is assumed to define at least three rows.
            if (listBox == null || newRowTextBlock == null || grid == null) return;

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

        /// <summary>
        /// Reads false until the template text block exists.
        /// </summary>
        public bool IsAddRowVisible
        {
            get { 
                return newRowTextBlock != null && newRowTextBlock.Visibility == Visibility.Visible; }
            set {
                // Forcing a layout pass can apply the template and locate the parts, which is why
                // the null check is repeated afterwards.
                if (grid == null || newRowTextBlock == null)
                    this.UpdateLayout();

                if (grid == null || newRowTextBlock == null)
                    return;

                if (value)
                {
                    // Showing the add row lets the list size to its content; hiding it gives the
                    // list all the space.
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                    newRowTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    newRowTextBlock.Visibility = Visibility.Collapsed;
                }
                this.UpdateLayout();
            }
        }

        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        /// <summary>
        /// Locates the template parts, wires the add-column link and its label text, builds the
        /// menu, and attaches the layout handler to the current Query.
        /// </summary>
        private void AttachToVisualTree()
        {
            newRowTextBlock = GetTemplateChild("PART_NewRowTextBlock") as TextBlock;

            if (newRowTextBlock != null)
            {
                // A new empty menu is created on each template application; RefreshMenuItems fills
                // it only once a model exists.
                newRowTextBlock.ContextMenu = new ContextMenu();
                newRowTextBlock.ContextMenu.MinWidth = 120;

                newRowHyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
                if (newRowHyperlink != null)
                {
                    newRowHyperlink.Click += new RoutedEventHandler(OnNewRowHyperlinkClick);

                    var innerTextBlock = GetTemplateChild("PART_InnerTextBlock") as TextBlock;
                    if (innerTextBlock != null)
                        innerTextBlock.Text = "[" + QueryPanel.Texts.Get("CmdClickToAddColumn") + "]";
                }

                RefreshMenuItems();                

                grid = GetTemplateChild("PART_Grid") as Grid;
                if (grid != null)
                {
                    
                    listBox = GetTemplateChild("PART_ListBox") as ListBox;
                    if (listBox != null)
                    {
                        // Removes any earlier layout handler first so that reapplying the template
                        // does not stack subscriptions on the same Query.
                        if (Query != null && _layoutColumnsChangedHandler != null)
                            Query.ColumnsChanged -= _layoutColumnsChangedHandler;
                        if (Query != null)
                            Query.ColumnsChanged += _layoutColumnsChangedHandler = new ColumnsChangedEventHandler((o, e) =>
                            {
                                if (listBox.DesiredSize.Height + newRowTextBlock.ActualHeight >= grid.ActualHeight)
                                {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                                }
                                else
                                {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                                }
                                UpdateLayout();
                            });
                    }
                }
            }                
        }
        

        private void RefreshMenuItems() 
        {
            // Also waits for the hyperlink, so a template without PART_Hyperlink never gets a menu
            // built here.
            if (newRowTextBlock == null || newRowHyperlink == null || Query == null || Query.Model == null)
                return;

                newRowTextBlock.ContextMenu.Items.Clear();

                // Like UpdateModelInfo, this does nothing until Query.Model is set.
                AddExpressionContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
        }

        /// <summary>
        /// Recursive: each non-empty sub-entity becomes a submenu filled by the same method, and
        /// each attribute usable in sorting becomes a clickable leaf tagged with its ID. Submenus
        /// come before leaves at every level.
        /// </summary>
        private void AddExpressionContextMenuItems(ItemCollection items, Entity parent)
        {
            IEnumerable<Entity> subEntities = parent.SubEntities.Where(e => !e.IsEmpty);
            // With XSortOrder.None the model's own order is kept; otherwise entities are ordered
            // by Name and attributes by Caption, in the same direction.
            if (sortEntities == XSortOrder.Ascending)
                subEntities = subEntities.OrderBy(e => e.Name);
            else if (sortEntities == XSortOrder.Descending)
                subEntities = subEntities.OrderByDescending(e => e.Name);

            foreach (Entity sub in subEntities)
            {
                MenuItem subItem = new MenuItem();
                subItem.Header = sub.Name;
                subItem.Tag = sub.Name;
                items.Add(subItem);
                AddExpressionContextMenuItems(subItem.Items, sub);
            }


            IEnumerable<EntityAttr> attrs = parent.Attributes.Where(a => a.UseInSorting);
            
            if (sortEntities == XSortOrder.Ascending)
                attrs = attrs.OrderBy(e => e.Caption);
            else if (sortEntities == XSortOrder.Descending)
                attrs = attrs.OrderByDescending(e => e.Caption);
            foreach (EntityAttr attr in attrs)
            {
                // Only leaves get a Click handler; entity items just open their submenus.
                MenuItem attrItem = new MenuItem() { Header = attr.Caption, Tag=attr.ID };
                attrItem.Click += new RoutedEventHandler(OnNewRowMenuItemClick);
                items.Add(attrItem);
            }
        }

        private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from bubbling on to the parent submenu items.
            e.Handled = true;
            var item = sender as MenuItem;
            if (item != null)
            {
                string entityID = (string) item.Tag;
                // The tag holds the attribute ID set in AddExpressionContextMenuItems, so the
                // attribute is looked up again from the model root.
                EntityAttr attr = Query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, entityID);
                Column column = Query.CreateColumn();
                column.Expr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);
                column.Sorting = SortDirection.Ascending;
                Query.JustSortedColumns.Add(column);
                
                // scrolling to the bottom
                if (listBox != null)
                {
                    // The list's ItemsSource is cast to XRowList; selecting and scrolling to the
                    // last row brings the newly appended column into view.
                    XRowList rows = (XRowList)listBox.ItemsSource;
                    listBox.ScrollIntoView(rows[rows.Count - 1]);
                    listBox.SelectedIndex = rows.Count - 1;
                }
            }
        }

        /// <summary>
        /// Clears and refills Rows from Query.SortedColumns. Columns that are only sorted get a
        /// SimpleSortingRow; the others get a sort button, their caption, and an
        /// ascending/descending chooser.
        /// </summary>
        private void Refresh()
        {
            if (Rows == null || Query == null)
                return;

            Rows.Clear();

            foreach (Column column in Query.SortedColumns)
            {
                if (column.IsJustSorting)
                {
                    Rows.Add(new SimpleSortingRow(column));
                    continue;
                }

                XRow row = new XRow();
                row.Tag = column;

                SortingButton sbtn = new SortingButton(column);
                row.Elements.Add(sbtn);

                row.Elements.Add(new XElement() { Text = column.Caption });

                ListXElement el = new ListXElement();
                // The label key is built from the enum name, so Descending looks up
                // "CmdDescending"; Value keeps the bare name for OnValueChanged to parse back.
                el.Text = QueryPanel.Texts.Get("Cmd" + column.Sorting.ToString());
                el.Value = column.Sorting.ToString();
                el.Items.Add(new ValueItem("Ascending", QueryPanel.Texts.Get("CmdAscending")));
                el.Items.Add(new ValueItem("Descending", QueryPanel.Texts.Get("CmdDescending")));
                row.Elements.Add(el);

                // The row-level handler runs before the panel-level one as the event bubbles, so
                // the new sort direction is stored before Refresh rebuilds the rows.
                row.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnValueChanged));

                Rows.Add(row);
            }
        }

        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            // SortingButton raises the same event with itself as source; it is ignored here and
            // only triggers the panel's Refresh.
            if (e.OriginalSource is ListXElement)
            {
                Column column = (Column)((XRow)sender).Tag;
                // The row's Tag holds its Column; a Value of "Ascending" parses to
                // SortDirection.Ascending.
                column.Sorting = (SortDirection)Enum.Parse(typeof(SortDirection), ((XElement)e.OriginalSource).Value);
            }
        }

        private void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The add-column menu is opened below the text block rather than at the mouse
            // position.
            newRowTextBlock.ContextMenu.PlacementTarget = newRowTextBlock;
            newRowTextBlock.ContextMenu.Placement = PlacementMode.Bottom;
            newRowTextBlock.ContextMenu.OpenWithCaution();            
        }     

        public Query Query
        {
            get { 
                return (Query)GetValue(QueryProperty); 
            }
            // Bindings, styles and XAML set QueryProperty through SetValue directly and skip this
            // setter, so the rows are only filled here when Query is assigned from code.
            set 
            {
                // Rows are filled here only when a first Query is assigned; replacing one Query
                // with another relies on QueryChanged alone.
                if (this.Query == null && value != null)
                {
                    // SetValue also runs QueryChanged, which subscribes the handlers.
                    this.SetValue(QueryProperty, value);
                    Refresh();
                }
                else
                    this.SetValue(QueryProperty, value);
            }
        }

        /// <summary>
        /// Ordering applied to entity and attribute menu items; setting it rebuilds the menu
        /// immediately.
        /// </summary>
        XSortOrder sortEntities = XSortOrder.None;
        public XSortOrder SortEntities
        {
            get { return sortEntities; }
            set { sortEntities = value; RefreshMenuItems(); }
        }
        
    }

    /// <summary>
    /// Per-column button in a sorting row whose context menu changes direction, moves the column
    /// within SortedColumns, and either deletes it or clears its sorting. Changes that affect
    /// display raise ValueChangedEvent so the enclosing panel refreshes.
    /// </summary>
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class SortingButton : XElement
    {
        private Button button;
        private Column column;

        static SortingButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SortingButton), new FrameworkPropertyMetadata(typeof(SortingButton)));
        }

        public SortingButton(Column column) : base()
        {
            // The column is set in the constructor, before the template is applied, because
            // AddContextMenuItems reads it then.
            this.column = column;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            button = GetTemplateChild("PART_Button") as Button;
            if (button != null)
            {                
                AddContextMenuItems();
                button.Click += new RoutedEventHandler(OnButtonClick);
            }
        }

        private void AddContextMenuItems()
        {
            MenuItem subItem;
            button.ContextMenu = new ContextMenu();
                        
            subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdAscending") };
            // Setting Sorting and then raising ValueChangedEvent makes the panel rebuild its rows
            // with the new direction.
            subItem.Click += new RoutedEventHandler((object o, RoutedEventArgs e) => { column.Sorting = SortDirection.Ascending; this.RaiseEvent(new RoutedEventArgs(XElement.ValueChangedEvent, this)); });
            button.ContextMenu.Items.Add(subItem);

            subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdDescending") };
            subItem.Click += new RoutedEventHandler((object o, RoutedEventArgs e) => { column.Sorting = SortDirection.Descending; this.RaiseEvent(new RoutedEventArgs(XElement.ValueChangedEvent, this)); });
            button.ContextMenu.Items.Add(subItem);

            subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdMoveUp") };
            subItem.Click += new RoutedEventHandler((o, e) =>
            {
                // Moves the column one position toward the front of SortedColumns; Move Down below
                // does the same toward the end.
                int t = column.ParentQuery.SortedColumns.IndexOf(column);
                column.ParentQuery.SortedColumns.Move(t, t - 1);
                this.RaiseEvent(new RoutedEventArgs(XElement.ValueChangedEvent, this));
            });            
            button.ContextMenu.Items.Add(subItem);


            subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdMoveDown") };
            subItem.Click += new RoutedEventHandler((o, e) =>
            {
                int t = column.ParentQuery.SortedColumns.IndexOf(column);
                column.ParentQuery.SortedColumns.Move(t, t + 1);
                this.RaiseEvent(new RoutedEventArgs(XElement.ValueChangedEvent, this));
            });
            button.ContextMenu.Items.Add(subItem);

            // Columns that exist only for sorting can be deleted from their parent collection;
            // result columns instead have their sorting set to None.
            if (column.IsJustSorting)
            {
                subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdDeleteColumn") };
                subItem.Click += new RoutedEventHandler((o, e) => { column.Parent.Remove(column); });
                button.ContextMenu.Items.Add(subItem);
            }
            else
            {
                subItem = new MenuItem() { Header = QueryPanel.Texts.Get("CmdNotSorted") };
                subItem.Click += new RoutedEventHandler((o, e) => { column.Sorting = SortDirection.None; });
                button.ContextMenu.Items.Add(subItem);

            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Opens the button's menu below the button on a normal click, not only on right click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.OpenWithCaution();            
        }
    }

    /// <summary>
    /// Obsolete list element that, once loaded, raises a bubbling SqlListRequest carrying its SQL
    /// text and its own item list, so an ancestor handler can fill the items. ICreator lets it be
    /// created by tag name.
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    [Obsolete("Use ListXElement control instead")]
    public class SqlListXElement : ListXElement, ICreator
    {
        public delegate void SqlListRequestEventHandler(object sender, SqlExecuteEventArgs e);
        public static readonly RoutedEvent SqlListRequestEvent;

        static SqlListXElement()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SqlListXElement), new FrameworkPropertyMetadata(typeof(SqlListXElement)));

            SqlListRequestEvent = EventManager.RegisterRoutedEvent("SqlListRequest", RoutingStrategy.Bubble, typeof(SqlListRequestEventHandler), typeof(SqlListXElement));

        }

        public SqlListXElement() : base()
        {
            // A fresh list is assigned before Loaded so the request event never carries a null
            // list, which the args constructor rejects.
            this.Items = new ValueItemList();                        
            this.Loaded += new RoutedEventHandler((o, e) =>
                {
                    SqlExecuteEventArgs args = new SqlExecuteEventArgs(this.sql, this.Items, SqlListRequestEvent);
                    this.RaiseEvent(args);
                });
        }        

        public event SqlListRequestEventHandler SqlListRequest
        {
            add { AddHandler(SqlListRequestEvent, value); }
            remove { RemoveHandler(SqlListRequestEvent, value); }
        }
        
        public override XElement Create()
        {
            // Factory method used by ICreator; each call returns a new, unloaded element.
            return new SqlListXElement();
        }

        public string TagName
        {
            // Fixed tag that pairs with Create for name-based construction.
            get { return "SqlList"; }
        }
    }

    /// <summary> Defines event arguments for SqlExecute events </summary>
    public class SqlExecuteEventArgs : RoutedEventArgs
    {
        private string sql;
        private ValueItemList listItems;
        /// <summary>
        /// Throws when listItems is null, so a handler can always write results into ListItems.
        /// </summary>
        public SqlExecuteEventArgs(string sql, ValueItemList listItems, RoutedEvent routedEvent) : base(routedEvent)
        {
            this.sql = sql;
            this.listItems = listItems;
            if (listItems == null) throw new Exception(QueryPanel.Texts.Get("errListItemsParemeter"));
        }

        public string SQL
        {
            get { return sql; }
        }

        public ValueItemList ListItems
        {
            get { return listItems; }
            set { listItems = value; }
        }

        /// <summary>
        /// Write-only in practice: reading gives an empty string, while assigning XML loads it into
        /// ListItems, which is how a request handler returns its results.
        /// </summary>
        public string ResultXml
        {
            get { return string.Empty; }
            set { this.ListItems.LoadFromXml(value); }
        }
    }

    

    
}
