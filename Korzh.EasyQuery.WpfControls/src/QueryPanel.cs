/*
 * Shows a query's conditions as a flat list of indented rows and lets the user add simple
 * conditions, either from a context menu built from the data model or by dropping an entity or
 * attribute onto the panel. The Query dependency property's change callback moves
 * ConditionsChanged and ModelChanged handlers from the old query to the new one; those handlers
 * rebuild the menu, the rows and the grid row sizes. The CLR Query setter also refreshes on
 * ColumnsChanged. Template parts are resolved in OnApplyTemplate, drag-and-drop follows Loaded and
 * Unloaded, and each load outside the designer and sub-queries starts a timed registration prompt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using Korzh.Utils;
using Korzh.EasyQuery.WpfControls;

using System.Diagnostics;
using System.ComponentModel;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// User control that provides the user with the ability to edit the query conditions visually.
    /// </summary>
    /// <remarks>
    /// <para> This control should be used in conjuction with the Query and DataModel objects from Korzh.EasyQuery library.
    /// Just drop it on your form and specify the Query that is linked to the DataModel that describes your data. Then the control 
    /// will automatically fill itself with appropriate contents that can be edited by the user.
    /// </para>
    /// <para>
    /// This control internally contains <see cref="System.Windows.Controls.ListBox"/>.
    /// </para>
    /// <para>It's also possible to set custom drawing of the control with setting of <see cref="System.Windows.Controls.ItemsControl.ItemTemplate">ItemTemplate</see>
    ///   property of this control's internal <see cref="System.Windows.Controls.ListBox">ListBox</see> directly at design-time.
    /// </para>
    /// </remarks>
    [TemplatePart(Name = "PART_NewRowTextBlock", Type = typeof(System.Windows.Controls.TextBlock))]
    [TemplatePart(Name = "PART_ListBox", Type = typeof(System.Windows.Controls.ListBox))]
    [TemplatePart(Name = "PART_Grid", Type = typeof(System.Windows.Controls.Grid))]
    public class QueryPanel : XPanel
    {

        /// <summary>
        /// While true, demo starts no registration-prompt timer. The shown code only reads this
        /// flag.
        /// </summary>
        internal bool isInSubQuery = false;
        /// <summary>
        /// Template grid. Rows 0 and 2 are switched between Auto and Star, so the template must
        /// define at least three rows.
        /// </summary>
        private System.Windows.Controls.Grid grid;
        private System.Windows.Controls.ListBox listBox;
        /// <summary>
        /// Text block that anchors the add-condition context menu. It must exist before any menu or
        /// layout handler is set up.
        /// </summary>
        private System.Windows.Controls.TextBlock newRowTextBlock;

        /// <summary>
        /// Hyperlink in the add text. Its Click opens the context menu below the text block.
        /// </summary>
        private System.Windows.Documents.Hyperlink newRowHyperlink;

        /// <summary>
        /// Backing value of Query dependency property
        /// </summary>
        public static readonly DependencyProperty QueryProperty =
            DependencyProperty.Register("Query", typeof(Query), typeof(QueryPanel),
                new FrameworkPropertyMetadata((Query)null,
                    new PropertyChangedCallback(QueryPropChanged)));

        /// <summary>
        /// Registers QueryPanel metadata on application startup.
        /// </summary>
        static QueryPanel()
        {
            // The texts are cached once for the type; the Loaded handler reads its error message
            // from this field.
            texts = TextResources.GetTexts();
            DefaultStyleKeyProperty.OverrideMetadata(typeof(QueryPanel), new FrameworkPropertyMetadata(typeof(QueryPanel)));          

            // Registers three extra element kinds with XElement. A static constructor runs once
            // per application domain, before any panel builds rows.
            XElement.Register(new DateEditXElement());
            XElement.Register(new ListXElement());
            XElement.Register(new SubQueryXElement());
        }

        /// <summary>
        /// Stops RegisterDragDropEvents from subscribing twice when Loaded fires again.
        /// UnregisterDragDropEvents clears it.
        /// </summary>
        bool _isDragDropHandlersRegistered = false;
        DragEventHandler _dragEnterHandler;
        DragEventHandler _dropEventHandler;

        /// <summary>
        /// Attaches DragEnter and Drop handlers to the template grid, and does nothing before the
        /// template has been applied.
        /// </summary>
        void RegisterDragDropEvents()
        {
            if (grid == null)
                return;
            if (!_isDragDropHandlersRegistered)
            {
                _dragEnterHandler = new DragEventHandler((o, e) =>
                {
                    // Data without the "myFormat" entry gets the no-drop effect, so the cursor
                    // shows that the drop is refused.
                    if (!e.Data.GetDataPresent("myFormat"))
                        e.Effects = DragDropEffects.None;
                });
                grid.DragEnter += _dragEnterHandler;

                _dropEventHandler = new DragEventHandler(
                    (o, e) =>
                    {
                        // The drop is ignored when there is no query or when the edit mode is
                        // anything but All.
                        if (Query == null || EditMode != EditModeKind.All)
                            return;

                        var us = e.Data.GetData("myFormat") as CheckedEntity;
                        if (us == null)
                            return;

                        // An entity adds one simple condition for each direct child attribute with
                        // UseInConditions; child entities are not descended into. BeginUpdate and
                        // EndUpdate on the root predicate bracket the batch, and the finally keeps
                        // them paired if an add throws.
                        if (us.Data is Entity) {
                            Query.Root.BeginUpdate();
                            try {
                                foreach (CheckedEntity u in us.Children) {
                                    var attr = u.Data as EntityAttr;
                                    if (attr != null && attr.UseInConditions) {
                                        var newc = Query.CreateSimpleCondition();
                                        // The cast throws InvalidCastException if the created
                                        // expression is not an EqExpression.
                                        newc.BaseExpr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);
                                        this.Query.Root.Conditions.Add(newc);
                                    }
                                }
                            }
                            finally {
                                Query.Root.EndUpdate();
                            }
                        }
                        else if (us.Data is EntityAttr) {
                            // A single dropped attribute becomes one condition without its
                            // UseInConditions flag being checked.
                            var newc = Query.CreateSimpleCondition();
                            newc.BaseExpr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, (EntityAttr)us.Data);
                            this.Query.Root.Conditions.Add(newc);
                        }

                    });
                grid.Drop += _dropEventHandler;

                _isDragDropHandlersRegistered = true;
            }
        }

        void UnregisterDragDropEvents()
        {
            // The flag is cleared before the null check, so the next Loaded registers fresh
            // handlers even if the grid was missing.
            _isDragDropHandlersRegistered = false;
            if (grid == null)
                return;
            grid.DragEnter -= _dragEnterHandler;
            grid.Drop -= _dropEventHandler;
        }


        /// <summary>
        /// Handlers are kept on the instance so QueryPropChanged can detach them from the previous
        /// query. The layout handler comes from AttachToVisualTree, the others from
        /// QueryPropChanged.
        /// </summary>
        private ConditionsChangedEventHandler _conditionsChangedHandler;
        private EventHandler _modelChangedHandler;
        private ConditionsChangedEventHandler _layoutChangedHandler;

        /// <summary>
        /// Runs after the new value is stored, so panel.Query already returns the new query. It
        /// also runs for values set through XAML or a binding, which skip the CLR setter.
        /// </summary>
        static void QueryPropChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            QueryPanel panel = o as QueryPanel;

            if (panel == null)
                return;

            // The menu is rebuilt from the new query's model before the handlers are moved.
            panel.RefreshMenuItems();
   
            Query oldQuery = e.OldValue as Query;
            // Detaching uses the stored delegates, so the old query stops calling into this panel.
            if (oldQuery != null)
            {
                oldQuery.ConditionsChanged -= panel._conditionsChangedHandler;
                oldQuery.ModelChanged -= panel._modelChangedHandler;
                oldQuery.ConditionsChanged -= panel._layoutChangedHandler;
            }

            // With no new query, only the handlers are removed and the existing rows stay.
            if (panel.Query == null)
                return;

            // Unlike the columns panel, a condition change also rebuilds the menu, then the rows,
            // then the grid row sizes.
            panel._conditionsChangedHandler = new ConditionsChangedEventHandler(
                 (obj, args) =>
                 {
                     panel.RefreshMenuItems();
                     panel.Refresh();
                     panel.UpdatePanelLayout();
                 });

            panel.Query.ConditionsChanged += panel._conditionsChangedHandler;
            // The layout handler exists only after AttachToVisualTree has run with a query set,
            // hence the null check.
            if (panel._layoutChangedHandler != null)
                panel.Query.ConditionsChanged += panel._layoutChangedHandler;


            // A model change rebuilds the menu too, because the entities and attributes it lists
            // come from the model.
            panel._modelChangedHandler = new EventHandler((obj, args) =>
            {
                panel.RefreshMenuItems();
                panel.Refresh();
                panel.UpdatePanelLayout();
            });

            panel.Query.ModelChanged += panel._modelChangedHandler;

            panel.Refresh();
        }


        static TextStorage texts;

        /// <summary>
        /// Gets the Tesxts storage which are used in the control
        /// </summary>
        public static new TextStorage Texts { get { return TextResources.GetTexts(); } }

        /// <summary>
        /// Initializes classes instance.
        /// </summary>
        public QueryPanel() : base()
        {
            // The EditMode setter calls Refresh, which returns at once here because Query is still
            // null.
            EditMode = EditModeKind.All;

            // Each Loaded event starts a new prompt timer, so a panel that is loaded again prompts
            // again.
            this.Loaded += (o, e) => { demo(); };

            this.Loaded += (obj, args) =>
            {
                // Outside the designer, a panel with no query hides the add row and shows one red
                // error row, using the errQueryNotSet text, instead of conditions.
                if (!DesignerProperties.GetIsInDesignMode(this) && Query == null)
                {
                    IsAddRowVisible = false;

                    XRow row = new XRow();
                    XElement el = new XElement();

                    el.Text = texts.Get("errQueryNotSet");
                    el.Foreground = new SolidColorBrush(Colors.Red);
                    el.FontSize = 16;
                    row.Elements.Add(el);

                    Rows.Add(row);
                }
                // Registered on Loaded because the grid exists only after the template has been
                // applied.
                RegisterDragDropEvents();
            };

            this.Unloaded += (obj, args) =>
            {
                UnregisterDragDropEvents();
            };
        }

        /// <summary>
        /// Gets or sets whether the add row is visible.
        /// </summary>
        public bool IsAddRowVisible
        {
            get
            {
                // Returns false while the template part is missing.
                return newRowTextBlock != null && newRowTextBlock.Visibility == Visibility.Visible;
            }
            set
            {
                // If the template parts are missing, UpdateLayout gives WPF a chance to apply the
                // template, which runs OnApplyTemplate, before the setter gives up.
                if (grid == null || newRowTextBlock == null) {
                    this.UpdateLayout();
                }
                if (grid == null  || newRowTextBlock == null)
                    return;
                // Row 0 gets Auto height while the add text is shown and Star while it is
                // collapsed.
                if (value)
                {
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

        /// <summary>
        /// Starts a two-second DispatcherTimer whose tick shows the registration prompt. It is
        /// skipped in the designer and in sub-query panels.
        /// </summary>
        void demo()
        {
            if (DesignerProperties.GetIsInDesignMode(this) || isInSubQuery)
                return;
            DispatcherTimer t = new DispatcherTimer();
            t.Tick += new System.EventHandler(TimerEventProcessor);
            t.Interval = new TimeSpan(0, 0, 2);
            t.Start();
        }

        private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
        {
            DispatcherTimer t = ((DispatcherTimer)myObject);
            // The timer is stopped first, so each timer shows the prompt only once. Answering Yes
            // hands the purchase page address to Process.Start.
            t.Stop();
            if (MessageBox.Show("Unlicensed version of QueryPanel control!\nDo you want to register it now?", "EasyQuery.NET library", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                Process.Start("https://vendor.example/easyquery/purchase/#wpf");
        }


        /// <summary>
        ///	Initializes this class after WPF has finalized its instance.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        void AttachToVisualTree()
        {
            // Resolves the template parts. Without the text block, none of the later steps run.
            newRowTextBlock = GetTemplateChild("PART_NewRowTextBlock") as System.Windows.Controls.TextBlock;

            if (newRowTextBlock != null)
            {
                // A new menu is created for each template application, and RefreshMenuItems fills
                // it right after.
                newRowTextBlock.ContextMenu = new ContextMenu();
                newRowTextBlock.ContextMenu.MinWidth = 120;
               
                newRowHyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
                if (newRowHyperlink != null)
                {
                    newRowHyperlink.Click += new RoutedEventHandler(OnNewRowHyperlinkClick);

                    var innerText = GetTemplateChild("PART_InnerTextBlock") as TextBlock;
                    if (innerText != null)
                    {
                        // The link label is the CmdClickToAddColumn text wrapped in square
                        // brackets.
                        innerText.Text = "[" + Texts.Get("CmdClickToAddColumn") + "]";
                    }
                }
                
                RefreshMenuItems();

                grid = GetTemplateChild("PART_Grid") as Grid;

                if (grid != null)
                {
                    listBox = GetTemplateChild("PART_ListBox") as ListBox;
                    // A layout handler is built only when both the list box and a query are
                    // present. Any earlier one is detached first, so reapplying the template does
                    // not stack handlers.
                    if (listBox != null && this.Query != null) {
                        if (_layoutChangedHandler != null)
                            Query.ConditionsChanged -= _layoutChangedHandler;
                        _layoutChangedHandler = new ConditionsChangedEventHandler(
                            (o, e) => {
                                // Only row 0 switches here: to Star when the list plus the add row
                                // fill the grid, otherwise to Auto. UpdatePanelLayout also sets
                                // row 2.
                                if (listBox.DesiredSize.Height + newRowTextBlock.ActualHeight >= grid.ActualHeight) {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                                }
                                else {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                                }
                                this.UpdateLayout();
                            }
                        );
                        Query.ConditionsChanged += _layoutChangedHandler;
    
                    }

                }
            }

        }

        private void RefreshMenuItems()
        {
            // Skipped until the template part exists and a query with a model is set. The menu is
            // cleared first, so repeated calls never duplicate items.
            if (newRowTextBlock == null || Query == null || Query.Model == null)
                return;

            newRowTextBlock.ContextMenu.Items.Clear();

            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
        }



        /// <summary>
        /// Builds the menu for one entity recursively. Each non-empty sub-entity with
        /// UseInConditions gets a submenu, listed before the entity's own attributes with
        /// UseInConditions. Sorting uses Name for entities and Caption for attributes when
        /// SortEntities is Ascending or Descending, otherwise the model order. Attribute items
        /// carry the ID in Tag.
        /// </summary>
        void FillEntityContextMenuItems(ItemCollection items, Entity parent)
        {
            System.Collections.Generic.IEnumerable<Entity> entities = 
                parent.SubEntities.Where(e => !e.IsEmpty && e.UseInConditions);

            if (sortEntities == XSortOrder.Ascending)
                entities = entities.OrderBy(e => e.Name);
            else if (sortEntities == XSortOrder.Descending)
                entities = entities.OrderByDescending(e => e.Name);

            foreach (Entity e in entities)
            {
                MenuItem entityItem = new MenuItem();
                entityItem.Header = e.Name;
                entityItem.Tag = e.Name;
                items.Add(entityItem);
                FillEntityContextMenuItems(entityItem.Items, e);
            }

            {
                System.Collections.Generic.IEnumerable<EntityAttr> attrs = parent.Attributes.Where(a => a.UseInConditions);

                if (sortEntities == XSortOrder.Ascending)
                    attrs = attrs.OrderBy(e => e.Caption);
                else if (sortEntities == XSortOrder.Descending)
                    attrs = attrs.OrderByDescending(e => e.Caption);

                foreach (EntityAttr a in attrs)
                {
                    MenuItem atrItem = new MenuItem() { Header = a.Caption, Tag = a.ID };
                    atrItem.Click += new RoutedEventHandler(OnNewRowMenuItemClick);
                    items.Add(atrItem);
                }
            }
        }

        private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e)
        {
            // The click is marked handled first, so the routed Click stops bubbling even when the
            // edit mode then blocks the addition.
            e.Handled = true;

            if (EditMode != EditModeKind.All)
                return;

            MenuItem item = sender as MenuItem;
            if (item != null)
            {
                string ID = (string)item.Tag;

                // The new condition is added between BeginUpdate and EndUpdate on the root
                // predicate, and the finally keeps the pair matched if creation throws.
                Query.Root.BeginUpdate();
                try {
                    SimpleCondition newc = Query.CreateSimpleCondition();
                    // The ID stored in Tag by FillEntityContextMenuItems is looked up again from
                    // the root entity.
                    EntityAttr attr = Query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, ID);
                    newc.BaseExpr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);
                    this.Query.Root.Conditions.Add(newc);
                }
                finally {
                    Query.Root.EndUpdate();
                }

                if (listBox != null) {
                    // The last row is taken to be the new condition's row, and the cast expects
                    // the list box to be bound to an XRowList.
                    var rows = (XRowList)listBox.ItemsSource;
                    listBox.ScrollIntoView(rows[rows.Count - 1]);
                    listBox.SelectedIndex = rows.Count - 1;
                }

            }

        }


        void Init()
        {
            // Subscribes an anonymous refresh handler to the current query's ConditionsChanged.
            // Query must be non-null, and the handler is not stored in a field.
            this.Query.ConditionsChanged += new ConditionsChangedEventHandler(
                   (o, e) =>
                   {
                       this.Refresh();
                   }
               );

        }

        /// <summary>
        /// Sizes the grid rows from the list's desired height. Example: grid 300 high, add row 20.
        /// A list wanting 290 gives 310 ≥ 300, so row 0 is Star and row 2 Auto. A list wanting 100
        /// gives 120 &lt; 300, so row 0 is Auto and row 2 Star takes the rest.
        /// </summary>
        void UpdatePanelLayout()
        {
            if (listBox == null || newRowTextBlock == null || grid == null)
                return;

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
        /// Refreshes the content of the Conditions Panel
        /// </summary>
        void Refresh()
        {
            // Does nothing while Rows or Query is null, so the old rows stay.
            if (Rows == null || Query == null)
                return;
            Rows.Clear();
            // The root predicate gets its own row at level 0, and its conditions are emitted at
            // level 0 too, not 1. Example: a root with a simple condition A and a group P holding
            // B gives rows root(0), A(0), P(0), B(1).
            PredicateRow row = new PredicateRow(0, Query.Root, editMode);
            Rows.Add(row);
            foreach (Condition con in Query.Root.Conditions)
            {
                CreateConditionRowsFromCondition(con, 0);
            }

            this.UpdateLayout();
        }

        /// <summary>
        /// Depth-first: a group's row comes before its children's rows, which are one level deeper.
        /// A condition that is neither a SimpleCondition nor a Predicate adds no row.
        /// </summary>
        void CreateConditionRowsFromCondition(Condition condition, int level)
        {

            if (condition is SimpleCondition)
            {
                SimpleCondition smpCond = (SimpleCondition)condition;
                SimpleConditionRow row = new SimpleConditionRow(level, smpCond, editMode);
                Rows.Add(row);
            }

            if (condition is Predicate)
            {
                Predicate predicate = (Predicate)condition;
                PredicateRow row = new PredicateRow(level, predicate, editMode);
                Rows.Add(row);

                foreach (Condition con in predicate.Conditions)
                {
                    CreateConditionRowsFromCondition(con, level + 1);
                }

            }
        }

        void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e)
        {

            // Opens the add-condition menu directly below the text block when its hyperlink is
            // clicked.
            newRowTextBlock.ContextMenu.PlacementTarget = newRowTextBlock;
            newRowTextBlock.ContextMenu.Placement = PlacementMode.Bottom;

            newRowTextBlock.ContextMenu.OpenWithCaution();
        }

        /// <summary>
        /// Gets or sets the query that describes current conditions.
        /// </summary>
        public Query Query
        {
            get
            {
                return (Query)GetValue(QueryProperty);
            }
            set
            {
                // The ColumnsChanged subscription is made only in this setter, so a query set
                // through XAML or a binding does not refresh on column changes. Removing by method
                // group works because delegates to the same method and target compare equal.
                if (this.Query != null)
                    this.Query.ColumnsChanged -= OnQueryContentChanged;
                // SetValue also runs QueryPropChanged, which subscribes the ConditionsChanged handlers.
                this.SetValue(QueryProperty, value);
                if (value != null)
                {
                    this.Query.ColumnsChanged += new ColumnsChangedEventHandler(OnQueryContentChanged);

                    // This refresh follows the one QueryPropChanged already ran during SetValue.
                    Refresh();
                }

            }
        }

        /// <summary>
        /// A column change rebuilds the condition rows but not the menu or the grid row sizes.
        /// </summary>
        void OnQueryContentChanged(object sender, EventArgs e)
        {
            this.Refresh();
        }

        /// <summary>
        /// Method that should be called after you've changed model not by calling events of Query object but directly
        /// (e.g. from its <see cref="Query.Model"> property</see>).
        /// </summary>
        public void UpdateModelInfo()
        {
            // Skipped until the template part exists and a query with a model is set. Otherwise it
            // clears and refills the menu from the root entity and rebuilds the rows.
            if (Query == null || Query.Model == null || newRowTextBlock == null)
                return;

            newRowTextBlock.ContextMenu.Items.Clear();

            FillEntityContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);

            Refresh();
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="listName">Custom list name</param>
        public void RefreshList(string listName)
        {
        }

        /// <summary>
        /// Gets or sets the type of conditions that can be created by user.
        /// </summary>
        /// <seealso cref="EditModeKind"/>
        public EditModeKind EditMode
        {
            get { return editMode; }
            // Rows receive the edit mode when they are built, so changing it rebuilds all rows.
            set { editMode = value; Refresh(); }
        }


        /// <summary>
        /// Gets or sets the Sort Order for Entities at AddRow Menu
        /// </summary>
        public XSortOrder SortEntities
        {
            get { return sortEntities; }
            // Changing the order only rebuilds the menu; the rows are unaffected.
            set { sortEntities = value; RefreshMenuItems(); }
        }

        /// <summary>
        /// The edit mode is handed to each row that Refresh builds and is checked before every menu
        /// or drop addition. The sort order is read by FillEntityContextMenuItems.
        /// </summary>
        EditModeKind editMode;
        XSortOrder sortEntities;

    }
}
