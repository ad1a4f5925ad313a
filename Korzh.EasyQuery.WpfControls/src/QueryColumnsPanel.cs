/*
 * Shows a query's result columns as editable rows and lets the user add columns, either from a
 * context menu built from the data model or by dropping a model entity or attribute onto the
 * panel. The Query dependency property drives everything: its change callback moves the
 * ColumnsChanged and ModelChanged handlers from the old query to the new one. Those handlers
 * rebuild the rows, the add-column menu and the grid row sizes. Template parts are looked up in
 * OnApplyTemplate, while drag-and-drop handlers are attached on Loaded and detached on Unloaded.
 * Columns are added by menu or by drop only when EditMode is All.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Template-based panel. Its grid, list box and add-column text block come from the control
    /// template and stay null until OnApplyTemplate finds them, which is why every method that uses
    /// them checks for null first.
    /// </summary>
    [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_NewRowTextBlock", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
    public class QueryColumnsPanel : XPanel

    {
        /// <summary>
        /// Template grid. The code switches the height of its row 0, and in UpdatePanelLayout also
        /// row 2, between Auto and Star, so the template must define at least three rows.
        /// </summary>
        private Grid grid = null;

        /// <summary>
        /// List box from the template. Its DesiredSize decides the grid row sizes, and its
        /// ItemsSource is cast to XRowList when a newly added column is scrolled into view.
        /// </summary>
        private ListBox listBox = null;

        /// <summary>
        /// Text block that anchors the add-column context menu. AttachToVisualTree gives it a new
        /// ContextMenu, which RefreshMenuItems and UpdateModelInfo clear and refill.
        /// </summary>
        private TextBlock newRowTextBlock = null;

        /// <summary>
        /// Hyperlink inside the add-column text. Clicking it opens the context menu below the text
        /// block.
        /// </summary>
        private Hyperlink newRowHyperlink = null;

        /// <summary>
        /// Stops RegisterDragDropEvents from subscribing twice when Loaded fires again.
        /// UnregisterDragDropEvents resets it.
        /// </summary>
        private bool _isDragDropHandlersRegistered;

        /// <summary>
        /// The drag-and-drop delegates are kept in fields so that Unloaded can remove exactly the
        /// delegates that Loaded added.
        /// </summary>
        private DragEventHandler _dragEnterHandler;

        private DragEventHandler _dropEventHandler;

        /// <summary>
        /// Query handlers are kept on the instance so QueryChanged can detach them from the
        /// previous query when Query is replaced. The layout handler is created in
        /// AttachToVisualTree and the other two in QueryChanged.
        /// </summary>
        private ColumnsChangedEventHandler _columnsChangedHandler;

        private EventHandler _modelChangedHandler;

        private ColumnsChangedEventHandler _layoutColumnsChangedHandler;

        /// <summary>
        /// Levels of editing the panel allows. In this class only All permits adding columns, and
        /// the value is also handed to every row that Refresh builds.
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


        /// <summary>
        /// QueryChanged is registered as the change callback. Setting the property through XAML or
        /// a binding bypasses the CLR setter, so this callback is what still rewires the handlers
        /// and rebuilds the rows in that case.
        /// </summary>
        public static readonly DependencyProperty QueryProperty =
               DependencyProperty.Register("Query", typeof(Query), typeof(QueryColumnsPanel),
               new FrameworkPropertyMetadata(null, new PropertyChangedCallback(QueryChanged)));

        private EditModeKind editMode = EditModeKind.All;

        /// <summary>
        /// Order of the add-column menu. Ascending or Descending sorts entities by Name and
        /// attributes by Caption; any other value keeps the model's own order.
        /// </summary>
        private XSortOrder sortEntities;

        /// <summary>
        /// Attaches DragEnter and Drop handlers to the template grid. Does nothing before the
        /// template has been applied, or when the handlers are already attached.
        /// </summary>
        private void RegisterDragDropEvents()
        {
            if (grid == null)
                return;

            if (_isDragDropHandlersRegistered)
                return;

            _dragEnterHandler =
                new DragEventHandler(
                    (o, e) =>
                    {
                        // Data that lacks the "myFormat" entry gets the no-drop effect, so the
                        // cursor shows that the drop is refused.
                        if (!e.Data.GetDataPresent("myFormat"))
                        {
                            e.Effects = DragDropEffects.None;
                        }
                    }
                );
            grid.DragEnter += _dragEnterHandler;

            _dropEventHandler =
                new DragEventHandler(
                    (o, e) =>
                    {
                        // Check if all editing operations are forbidden
                        if (EditMode != EditModeKind.All) return;

                        // The dragged item is a CheckedEntity whose Data is either a single
                        // attribute or an entity; anything else is ignored.
                        CheckedEntity data = e.Data.GetData("myFormat") as CheckedEntity;

                        if (data != null)
                        {
                            // A single dropped attribute becomes one column. Unlike the entity
                            // case below, its UseInResult flag is not checked.
                            var attr = data.Data as EntityAttr;
                            if (attr != null)
                            {
                                Column column = this.Query.CreateColumn();
                                column.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, attr);
                                Query.Columns.Add(column);
                            }
                            else
                            {
                                var entity = data.Data as Entity;
                                // Only the entity's direct children are examined, and only
                                // attributes with UseInResult become columns; child entities are
                                // skipped. Example: for an entity with children Id and Name (both
                                // UseInResult) and Notes (not), two columns are added.
                                if (entity != null)
                                {
                                    // BeginUpdate and EndUpdate bracket the batch of additions.
                                    // The finally makes sure EndUpdate runs even if one of the
                                    // adds throws.
                                    Query.Columns.BeginUpdate();
                                    try
                                    {
                                        foreach (var child in data.Children)
                                        {
                                            EntityAttr attr1 = child.Data as EntityAttr;
                                            if (attr1 != null && attr1.UseInResult)
                                            {
                                                Column column1 = this.Query.CreateColumn();
                                                column1.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, attr1);
                                                Query.Columns.Add(column1);
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        Query.Columns.EndUpdate();
                                    }
                                }

                            }
                        }
                    }
                );
            grid.Drop += _dropEventHandler;

            _isDragDropHandlersRegistered = true;
        }

        private void UnregisterDragDropEvents()
        {
            // The flag is cleared before the null check, so a later Loaded registers fresh
            // handlers even if the grid was missing this time.
            _isDragDropHandlersRegistered = false;

            if (grid == null)
                return;

            grid.DragEnter -= _dragEnterHandler;
            grid.Drop -= _dropEventHandler;
        }

        public QueryColumnsPanel()
        {
            // The EditMode setter also calls Refresh, which returns at once here because Query is
            // still null.
            EditMode = EditModeKind.All;

            this.Loaded += (obj, args) =>
                {
                    // Outside the designer, a panel with no query hides the add row and shows a
                    // single red error row, using the errQueryNotSet text, instead of columns.
                    if (!DesignerProperties.GetIsInDesignMode(this) && this.Query == null)
                    {
                        IsAddRowVisible = false;
                        XRow row = new XRow();
                        XElement elem = new XElement();
                        elem.Text = QueryPanel.Texts.Get("errQueryNotSet");
                        elem.Foreground = new SolidColorBrush(Colors.Red);
                        elem.FontSize = 16;
                        row.Elements.Add(elem);
                        Rows.Add(row);
                    }
                    // Registered on Loaded because the grid exists only after the template has
                    // been applied. Loaded and Unloaded can fire repeatedly as the control enters
                    // and leaves the visual tree.
                    RegisterDragDropEvents();
                };

            this.Unloaded += (obj, args) =>
                {
                    UnregisterDragDropEvents();
                };
        }

        static QueryColumnsPanel()
        {
            // Points the default style key at this type, so WPF takes the control template for
            // QueryColumnsPanel from the assembly's generic theme dictionary.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(QueryColumnsPanel),
                new FrameworkPropertyMetadata(typeof(QueryColumnsPanel)));
        }

        /// <summary>
        /// Runs after the new value is stored, so panel.Query already returns the new query. The
        /// menu is rebuilt from the new model first; then the handlers move from the old query to
        /// the new one.
        /// </summary>
        private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var panel = o as QueryColumnsPanel;
            if (panel == null)
                return;

            panel.RefreshMenuItems();

            var oldQuery = e.OldValue as Query;

            // Detaching uses the stored delegates, so the old query stops calling into this panel.
            if (oldQuery != null)
            {
                oldQuery.ColumnsChanged -= panel._columnsChangedHandler;
                oldQuery.ModelChanged -= panel._modelChangedHandler;
                oldQuery.ColumnsChanged -= panel._layoutColumnsChangedHandler;
            }

            // With no new query, only the handlers are removed and the existing rows stay as they
            // were.
            if (panel.Query == null)
                return;

            // The layout handler comes from AttachToVisualTree, so it exists only once the
            // template has been applied while a query was set.
            panel.Query.ColumnsChanged += panel._layoutColumnsChangedHandler;

            // Each column change rebuilds the rows and then resizes the grid rows from the new
            // list height.
            panel._columnsChangedHandler = (O, args) =>
                {
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                };
            panel.Query.ColumnsChanged += panel._columnsChangedHandler;

            // A model change also rebuilds the add-column menu, because the entities and
            // attributes it lists come from the model.
            panel._modelChangedHandler = (obj, args) =>
                {
                    panel.RefreshMenuItems();
                    panel.Refresh();
                    panel.UpdatePanelLayout();
                };
            panel.Query.ModelChanged += panel._modelChangedHandler;
            panel.Refresh();
        }

        /// <summary>
        /// For callers that changed the model without ModelChanged being raised. It refills the
        /// add-column menu from the root entity and rebuilds the rows, and is skipped until the
        /// text block exists and a query with a model is set.
        /// </summary>
        public void UpdateModelInfo()
        {
            if (Query == null || Query.Model == null || newRowTextBlock == null)
                return;
            newRowTextBlock.ContextMenu.Items.Clear();
            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
            Refresh();
        }

        private void RefreshMenuItems()
        {
            // Skipped until the template part exists and a query with a model is set. It always
            // starts from an empty menu, so repeated calls never duplicate items.
            if (newRowTextBlock == null || Query == null || Query.Model == null) return;

            newRowTextBlock.ContextMenu.Items.Clear();
            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
        }

        /// <summary>
        /// Shows or hides the add-column text. Row 0 gets Auto height while the text is shown and
        /// Star while it is hidden; the getter returns false while the part is missing.
        /// </summary>
        public bool IsAddRowVisible
        {
            get
            {
                return (this.newRowTextBlock != null) && newRowTextBlock.Visibility == Visibility.Visible;
            }
            set
            {
                // If the template parts are missing, UpdateLayout gives WPF a chance to apply the
                // template, which runs OnApplyTemplate, before the setter gives up.
                if ((this.grid == null) || (this.newRowTextBlock == null)) this.UpdateLayout();

                if ((this.grid == null) || (this.newRowTextBlock == null)) return;

                if (value)
                {
                    this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                    this.newRowTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    this.newRowTextBlock.Visibility = Visibility.Collapsed;
                }

                this.UpdateLayout();
            }
        }

        public EditModeKind EditMode
        {
            get { return editMode; }
            // Rows receive the edit mode when they are built, so changing it rebuilds all rows.
            set { editMode = value; Refresh(); }
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            // Resolves the template parts. Each later step depends on the text block being found;
            // without it, no menu, grid or layout handler is set up.
            newRowTextBlock = GetTemplateChild("PART_NewRowTextBlock") as TextBlock;
            if (newRowTextBlock != null)
            {
                // A new menu is created for each template application, and RefreshMenuItems fills
                // it right after.
                newRowTextBlock.ContextMenu = new ContextMenu() { MinWidth = 120 };
                newRowHyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
                if (newRowHyperlink != null)
                {
                    newRowHyperlink.Click += OnNewRowHyperlinkClick;
                    var textBlock = GetTemplateChild("PART_InnerTextBlock") as TextBlock;
                    if (textBlock != null)
                    {
                        // The link label is the CmdClickToAddColumn text wrapped in square
                        // brackets.
                        textBlock.Text = "[" + QueryPanel.Texts.Get("CmdClickToAddColumn") + "]";
                    }
                }

                RefreshMenuItems();

                this.grid = GetTemplateChild("PART_Grid") as Grid;

                if (this.grid != null)
                {
                    this.listBox = GetTemplateChild("PART_ListBox") as ListBox;

                    // Removes the handler from an earlier template application before a new one is
                    // built, so reapplying the template does not stack handlers on the query.
                    if (Query != null)
                        Query.ColumnsChanged -= _layoutColumnsChangedHandler;

                    if ((listBox != null) && (Query != null))
                    {
                        var query = Query;

                        // A lighter version of UpdatePanelLayout. Only row 0 switches: to Star
                        // when the list plus the add row fill the grid, otherwise to Auto.
                        _layoutColumnsChangedHandler = (o, e) =>
                        {
                            if ((listBox.DesiredSize.Height + newRowTextBlock.ActualHeight) >= grid.ActualHeight)
                            {
                                this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                            }
                            else
                            {
                                this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                            }

                            this.UpdateLayout();
                        };
                        query.ColumnsChanged += _layoutColumnsChangedHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Sizes the grid rows from the list's desired height. Example: grid 300 high, add row 20.
        /// A list wanting 290 gives 310 ≥ 300, so row 0 is Star and row 2 Auto. A list wanting 100
        /// gives 120 &lt; 300, so row 0 is Auto and row 2 Star takes the rest.
        /// </summary>
        private void UpdatePanelLayout()
        {
            if (listBox == null || newRowTextBlock == null || grid == null)
                return;
            if ((listBox.DesiredSize.Height + newRowTextBlock.ActualHeight) >= grid.ActualHeight)
            {
                this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                this.grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
            }
            else
            {
                this.grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                this.grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }

            this.UpdateLayout();
        }

        private void FillEntityContextMenuItems(ItemCollection items, Entity parent)
        {
            // Builds the menu for one entity recursively. Each non-empty sub-entity with
            // UseInResult gets a submenu, listed before the entity's own attributes with
            // UseInResult. Entity items only open submenus; attribute items carry the attribute ID
            // in Tag for OnNewRowMenuItemClick.
            var entities = parent.SubEntities.Where(e => !e.IsEmpty && e.UseInResult);
            if (sortEntities == XSortOrder.Ascending)
            {
                entities = entities.OrderBy(e => e.Name);
            }
            else if (sortEntities == XSortOrder.Descending)
            {
                entities = entities.OrderByDescending(e => e.Name);
            }
            foreach (var entity in entities)
            {
                var item = new MenuItem();
                item.Header = entity.Name;
                item.Tag = entity.Name;
                items.Add(item);
                FillEntityContextMenuItems(item.Items, entity);
            }

            {
                var attrs = parent.Attributes.Where(a => a.UseInResult);
                if (sortEntities == XSortOrder.Ascending)
                {
                    attrs = attrs.OrderBy(e => e.Caption);
                }
                else if (sortEntities == XSortOrder.Descending)
                {
                    attrs = attrs.OrderByDescending(e => e.Caption);
                }
                foreach (var attr in attrs)
                {
                    var item = new MenuItem
                               {
                                   Header = attr.Caption,
                                   Tag = attr.ID
                               };
                    item.Click += OnNewRowMenuItemClick;
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from Query.Columns in column order. A column whose expression is an
        /// aggregate function gets an AggrColumnRow; any other gets a SimpleColumnRow.
        /// </summary>
        private void Refresh()
        {
            if (this.Rows == null || this.Query == null)
                return;

            Rows.Clear();
            foreach (Column column in Query.Columns)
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

            this.UpdateLayout();
        }

        private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e)
        {
            // The click is marked handled first, so the routed Click stops bubbling even when the
            // edit mode then blocks the addition.
            e.Handled = true;

            if (EditMode != EditModeKind.All) return;

            var item = sender as MenuItem;
            if (item != null)
            {
                String id = (String)item.Tag;
                // The ID stored in Tag by FillEntityContextMenuItems is looked up again from the
                // root entity.
                EntityAttr attr = Query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, id);
                Column column = this.Query.CreateColumn();
                column.Expr = this.Query.CreateEntityAttrExpr(this.Query.Model, attr);
                Query.Columns.Add(column);
                if (listBox != null)
                {
                    // The last row is taken to be the new column's row, and the cast expects the
                    // list box to be bound to an XRowList.
                    XRowList rows = (XRowList)listBox.ItemsSource;
                    listBox.ScrollIntoView(rows[rows.Count - 1]);
                    this.listBox.SelectedIndex = rows.Count - 1;
                }
            }
        }

        private void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // Opens the add-column menu directly below the text block when its hyperlink is
            // clicked.
            newRowTextBlock.ContextMenu.PlacementTarget = newRowTextBlock;
            newRowTextBlock.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            newRowTextBlock.ContextMenu.OpenWithCaution();
        }

        public XSortOrder SortEntities
        {
            get { return sortEntities; }
            // Changing the order only rebuilds the menu; the rows are unaffected.
            set { sortEntities = value; RefreshMenuItems(); }
        }

        public Query Query
        {
            get
            {
                return (Query)this.GetValue(QueryProperty);
            }
            set
            {
                // SetValue also runs QueryChanged, which subscribes the handlers.
                this.SetValue(QueryProperty, value);
                // Setting through this wrapper also calls Refresh for a non-null value, after
                // QueryChanged has already refreshed once.
                if (value != null)
                {
                    Refresh();
                }
            }
        }
    }
}
