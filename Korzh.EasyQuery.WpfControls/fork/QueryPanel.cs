/*
 * Shows a query's condition tree as indented rows in a templated WPF panel, and lets the user add
 * conditions from a context menu built from the data model or by dropping model items onto the
 * grid. When the Query property changes, the panel detaches the handlers it had put on the
 * previous query, subscribes new ones and rebuilds its rows. Refresh builds the rows by disposing
 * the current ones and recreating them depth-first from Query.Root, tagging each row with its
 * nesting level. Every delegate the panel subscribes is also stored in a list, so that the Query
 * setter and Dispose can remove exactly those delegates later. Template parts are looked up in
 * OnApplyTemplate, and most members do nothing until those parts and a query are present.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Markup;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Korzh.EasyQuery.WpfControls {
    /// <summary>
    /// Routed event arguments that carry a condition together with three strings. Condition, Value
    /// and Text have setters, so a handler can replace them, while Data can only be set through the
    /// constructor.
    /// </summary>
    public class ValueRequestEventArgs : RoutedEventArgs {
        private Query.Condition _condition; 
        private string fvalue;
        private string text;
        private string data = "";

        public ValueRequestEventArgs(Query.Condition condition, string value, string text, string data, RoutedEvent routedEvent) : base(routedEvent) {
            this._condition = condition;
            this.fvalue = value;
            this.text = text;
            this.data = data;
        }

        public Query.Condition Condition { get => _condition;  set => _condition = value; }
        public string Value { get => fvalue; set => fvalue = value; }
        public string Text { get => text; set => text = value; }
        public string Data { get => data; }
    }

    /// <summary>
    /// AttachToVisualTree finds these parts by name. A part that is missing leaves its field null,
    /// and the members that check that field then return without doing anything.
    /// </summary>
    [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_NewRowTextBlock", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
    public class QueryPanel : Korzh.WpfControls.XPanel, IDisposable {
        /// <summary>
        /// Handle released only in Dispose.
        /// </summary>
        SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        internal bool isInSubQuery = false;
        private Grid grid;

        private ListBox listBox;
        private TextBlock newRowTextBlock;
        private Hyperlink newRowHyperlink;

        /// <summary>
        /// The drop handler checks a dropped entity's Tag against this value, ignoring case. The
        /// change callback is empty, so a change takes effect at the next drop.
        /// </summary>
        public static readonly DependencyProperty DataSourceNameProperty = DependencyProperty.Register("DataSourceName", typeof(string), typeof(QueryPanel), new PropertyMetadata(OnDataSourceNameChanged));
        /// <summary>
        /// Each delegate subscribed to Query or grid events is kept here. A lambda can only be
        /// unsubscribed with the same delegate instance, so these lists are what make detaching
        /// possible.
        /// </summary>
        private List<ConditionsChangedEventHandler> ConditionChangedEventHandlerList;
        private List<ColumnsChangedEventHandler> ColumnsChangedEventHandlerList;
        private List<System.EventHandler> ModelChangedEventHandlerList;
        private List<DragEventHandler> DragEventHandlerList;
        private List<DragEventHandler> DropEventHandlerList;

        /// <summary>
        /// Setting this through the CLR property also copies the name onto the current Query.
        /// TableProperty shares the QueryChanged callback, so a change of value also reruns
        /// QueryChanged.
        /// </summary>
        public string TableName {
            get {
                return (string)GetValue(TableProperty);
            }
            set {
                SetValue(TableProperty, value);
                if(this.Query != null) this.Query.TableName = value;
            }
        }

        public string DataSourceName {
            get {
                return (string)GetValue(DataSourceNameProperty);
            }
            set {
                SetValue(DataSourceNameProperty, value);
            }
        }

        private static void OnDataSourceNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }


        /// <summary>
        /// Static, so every QueryPanel shares the same text table, filled once by the static
        /// constructor.
        /// </summary>
        static TextStorage texts = new TextStorage();

        public static readonly DependencyProperty QueryProperty;
        public static readonly DependencyProperty TableProperty;

        /// <summary>
        /// Sets the default style key so the theme template for QueryPanel is applied. Registers
        /// Query and TableName with the same change callback and registers the XElement kinds the
        /// rows can use. It then loads the texts from the embedded EQWPFMessages resources.
        /// </summary>
        static QueryPanel() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(QueryPanel),
                new FrameworkPropertyMetadata(typeof(QueryPanel)));

            QueryProperty = DependencyProperty.Register("Query", typeof(Query), typeof(QueryPanel),
               new FrameworkPropertyMetadata(null, new PropertyChangedCallback(QueryChanged)));

            TableProperty = DependencyProperty.Register("TableName", typeof(string), typeof(QueryPanel),
               new FrameworkPropertyMetadata(null, new PropertyChangedCallback(QueryChanged)));


            Korzh.WpfControls.XElement.Register(new Korzh.WpfControls.DateXElement());
            Korzh.WpfControls.XElement.Register(new Korzh.WpfControls.ListXElement());
            Korzh.WpfControls.XElement.Register(new SqlListXElement());
            Korzh.WpfControls.XElement.Register(new SubQueryXElement());

            ResourceManager rm = new ResourceManager("Korzh.EasyQuery.WpfControls.EQWPFMessages", typeof(QueryPanel).Assembly);
            Texts.LoadFromResources(rm);
        }



        /// <summary>
        /// WPF calls this only when the value of Query or TableName actually changes. It returns
        /// when there is no query. Otherwise it subscribes handlers that rebuild the menu, the rows
        /// and the layout whenever the conditions or the model change, records them for later
        /// removal, and reattaches the drag-and-drop handlers.
        /// </summary>
        private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if(!(o is QueryPanel panel) || panel.Query == null) return;
            panel.RefreshMenuItems();
            ConditionsChangedEventHandler onConditionsChanged = (obj, args) => {
                panel.RefreshMenuItems();
                panel.Refresh();
                panel.UpdatePanelLayout();
            };
            panel.Query.ConditionsChanged += onConditionsChanged;
            panel.ConditionChangedEventHandlerList.Add(onConditionsChanged);
            System.EventHandler onModelChanged = (obj, args) => {
                panel.RefreshMenuItems();
                panel.Refresh();
                panel.UpdatePanelLayout();
            };
            panel.Query.ModelChanged += onModelChanged;
            panel.ModelChangedEventHandlerList.Add(onModelChanged);
            panel.HandleDragDrop();
        }

        /// <summary>
        /// Removes the previously recorded handlers first, so repeated calls leave exactly one
        /// DragEnter and one Drop handler on the grid. The method is private and only QueryChanged
        /// calls it. The grid therefore gets these handlers only when Query or TableName changes
        /// after the template has supplied the grid.
        /// </summary>
        private void HandleDragDrop() {
            if(grid == null) return;
            foreach(var v in DragEventHandlerList) {
                grid.DragEnter -= v;
            }
            DragEventHandlerList.Clear();
            foreach(var v in DropEventHandlerList) {
                grid.Drop -= v;
            }
            DropEventHandlerList.Clear();
            DragEventHandler onDragEnter = (o, e) => {
                // Any drag whose data does not hold a CheckedEntity is refused by setting the
                // effect to None.
                if(!(e.Data.GetData("myFormat") is CheckedEntity)) {
                    e.Effects = DragDropEffects.None;
                }
            };
            grid.DragEnter += onDragEnter;
            DragEventHandlerList.Add(onDragEnter);
            // A drop does nothing unless EditMode is All and the data is a CheckedEntity whose Tag
            // text equals DataSourceName once both are upper-cased. For example, Tag "orders"
            // matches DataSourceName "Orders".
            DragEventHandler onDrop = (o, e) => {
                if(EditMode != EditModeKind.All) return;

                CheckedEntity ent = e.Data.GetData("myFormat") as CheckedEntity;
                if(ent == null) return;
                if(DataSourceName == null || ent.Tag.ToString().ToUpper() != DataSourceName.ToString().ToUpper()) return;
                // Dropping a whole entity adds one condition for each child attribute marked
                // UseInConditions. The additions are bracketed by BeginUpdate and EndUpdate on the
                // root, and the finally block makes sure EndUpdate runs even if an Add throws.
                if(ent.Data is DataModel.Entity) {
                    Query.Root.BeginUpdate();
                    try {
                        foreach(CheckedEntity child in ent.Children) {
                            if(child.Data is DataModel.EntityAttr attr && attr.UseInConditions) {
                                Query.Root.Conditions.Add(new Query.SimpleCondition(Query.Model) {
                                    BaseExpr = new EntityAttrExpr(Query.Model, attr, null)
                                });
                            }
                        }
                    } finally {
                        Query.Root.EndUpdate();
                    }
                } else if(ent.Data is DataModel.EntityAttr attr) {
                    Query.Root.Conditions.Add(new Query.SimpleCondition(Query.Model) {
                        BaseExpr = new EntityAttrExpr(Query.Model, attr, null)
                    });
                }
            };
            grid.Drop += onDrop;
            DropEventHandlerList.Add(onDrop);
        }

        public static TextStorage Texts {
            get {
                return texts;
            }
        }

        /// <summary>
        /// The handler lists are created before anything else, because the Query setter,
        /// QueryChanged and Dispose all iterate them.
        /// </summary>
        public QueryPanel() {
            ConditionChangedEventHandlerList = new List<ConditionsChangedEventHandler>();
            ColumnsChangedEventHandlerList = new List<ColumnsChangedEventHandler>();
            ModelChangedEventHandlerList = new List<System.EventHandler>();
            DragEventHandlerList = new List<DragEventHandler>();
            DropEventHandlerList = new List<DragEventHandler>();

            // Setting EditMode calls Refresh, which returns at once here because no query has been
            // assigned yet.
            EditMode = EditModeKind.All;
            
            Loaded += (obj, args) => {
                // If no query is set by the time the panel loads at run time, the add-condition
                // row is hidden and a single red message row is shown in its place.
                if(!DesignerProperties.GetIsInDesignMode(this) && Query == null) {
                    IsAddRowVisible = false;
                    Korzh.WpfControls.XRow row = new Korzh.WpfControls.XRow();
                    Korzh.WpfControls.XElement element = new Korzh.WpfControls.XElement();
                    element.Text = "Query is not set! Set Query property to an instance of Query class";
                    element.Foreground = new SolidColorBrush(Colors.Red);
                    element.FontSize = 16;
                    row.Elements.Add(element);
                    base.Rows.Add(row);
                }
            };
        }

        /// <summary>
        /// Reads false until the template has supplied the text block.
        /// </summary>
        public bool IsAddRowVisible {
            get {
                return (newRowTextBlock != null) && newRowTextBlock.Visibility == Visibility.Visible;
            }
            set {
                // Forces a layout pass, which applies the template, so the parts can be found when
                // this is set before the panel has been measured. If they are still missing, the
                // setter is ignored.
                if(grid == null || newRowTextBlock == null) UpdateLayout();
                if(grid == null || newRowTextBlock == null) return;
                if(value) {
                    // Grid row 0 takes Auto height while the add row is shown and Star height when
                    // it is hidden. The template must therefore define at least one row.
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                    newRowTextBlock.Visibility = Visibility.Visible;
                } else {
                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    newRowTextBlock.Visibility = Visibility.Collapsed;
                }
                UpdateLayout();
            }
        }


        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        /// <summary>
        /// The grid and list box are looked up only inside the branch that found
        /// PART_NewRowTextBlock. A template without that part leaves grid and listBox null, which
        /// turns off layout adjustment and drag-and-drop.
        /// </summary>
        private void AttachToVisualTree() {
            if(Query != null) {
                Query.TableName = TableName; //some problem with binding
            }
            newRowTextBlock = GetTemplateChild("PART_NewRowTextBlock") as TextBlock;
            if(newRowTextBlock != null) {
                newRowTextBlock.ContextMenu = new ContextMenu();
                newRowTextBlock.ContextMenu.MinWidth = 120;

                Style style = new Style(typeof(MenuItem));
                // Overrides the system highlight brush inside each menu item, so highlighted items
                // are drawn dark blue.
                style.Resources.Add(SystemColors.HighlightBrushKey, new SolidColorBrush(Colors.DarkBlue));
                newRowTextBlock.ContextMenu.ItemContainerStyle = style;

                newRowHyperlink = new Hyperlink();
                newRowHyperlink.Foreground = new SolidColorBrush(Colors.DarkGreen);
                newRowHyperlink.Click += OnNewRowHyperlinkClick;
                TextBlock block = new TextBlock();
                // The link text is the localized CmdClickToAddCondition string wrapped in square
                // brackets.
                block.Text = "[" + Texts.Get("CmdClickToAddCondition") + "]";
                newRowHyperlink.Inlines.Add(block);
                newRowTextBlock.Inlines.Add(newRowHyperlink);
                // Fills the menu now that the text block exists. If the query or its model is not
                // yet set, the menu stays empty until QueryChanged or UpdateModelInfo rebuilds it.
                RefreshMenuItems();

                grid = GetTemplateChild("PART_Grid") as Grid;
                if(grid != null) {
                    listBox = GetTemplateChild("PART_ListBox") as ListBox;
                    // A handler that only adjusts the layout. It is attached only when both the
                    // list box and a query are present at the time the template is applied.
                    if(listBox != null && Query != null) {
                        ConditionsChangedEventHandler onConditionsChanged = (o, e) => {
                            UpdatePanelLayout();
                        };
                        Query.ConditionsChanged += onConditionsChanged;
                        ConditionChangedEventHandlerList.Add(onConditionsChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the context menu and rebuilds it from the model's entity tree, starting at
        /// EntityRoot.
        /// </summary>
        private void RefreshMenuItems() {
            if(newRowTextBlock == null || Query == null || Query.Model == null) return;
            newRowTextBlock.ContextMenu.Items.Clear();
            AddExpressionContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
        }

        /// <summary>
        /// Recursive. Each sub-entity becomes a submenu, placed before the attribute items of its
        /// level, and its header is prefixed by UserData when that is non-empty: UserData "dbo"
        /// with Name "Orders" gives "dbo.Orders". Only attributes marked UseInConditions become
        /// clickable leaves, each tagged with its attribute ID for the click handler to look up.
        /// </summary>
        private void AddExpressionContextMenuItems(ItemCollection items, DataModel.Entity parent) {
            foreach(DataModel.Entity subEntity in parent.SubEntities) {
                MenuItem subMenu = new MenuItem();
                subMenu.Header = subEntity.UserData != null && subEntity.UserData.ToString() != string.Empty ? subEntity.UserData + "." + subEntity.Name : subEntity.Name;
                subMenu.Tag = subEntity.Name;
                items.Add(subMenu);
                AddExpressionContextMenuItems(subMenu.Items, subEntity);
            }

            foreach(DataModel.EntityAttr attr in parent.Attributes.Where(a => a.UseInConditions)) {
                MenuItem newItem = new MenuItem() { Header = attr.Caption, Tag = attr.ID };
                newItem.Click += OnNewRowMenuItemClick;
                items.Add(newItem);
            }
            // Sets the placeholder text shared by all XElements. It runs once for every entity
            // visited.
            Korzh.WpfControls.XElement.EmptyText = Texts.Get("StrClickHere");
        }

        /// <summary>
        /// Marks the click as handled before checking the edit mode, so the click stops here even
        /// when adding is not allowed. The attribute is found by the ID stored in Tag, and the new
        /// condition starts with a null operator.
        /// </summary>
        private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
            if(EditMode != EditModeKind.All) return;

            MenuItem item = sender as MenuItem;
            if(item == null) return;
            string uid = (string)item.Tag;
            Query.SimpleCondition newCondition = new Query.SimpleCondition(Query.Model);
            DataModel.EntityAttr eAttr = Query.Model.EntityRoot.FindAttribute(EntAttrProp.ID, uid);
            newCondition.BaseExpr = new EntityAttrExpr(Query.Model, eAttr, null);
            Query.Root.Conditions.Add(newCondition);
            if(listBox == null) return;
            // Casts ItemsSource to XRowList, so the list box must be bound to one. The last row is
            // then scrolled into view and selected.
            Korzh.WpfControls.XRowList conditionRows = (Korzh.WpfControls.XRowList)listBox.ItemsSource;
            if(conditionRows.Count == 0) return;
            listBox.ScrollIntoView(conditionRows[conditionRows.Count - 1]);
            listBox.SelectedIndex = conditionRows.Count - 1;
        }

        /// <summary>
        /// Here tag is an attribute ID. Unlike the menu path, there is no EditMode check. The
        /// operator is the one whose caption is exactly "is greater than", or null if the attribute
        /// has none. The condition is flagged with Is_Duplicate_Rule before it is added.
        /// </summary>
        public void OnDuplicateClick(string tag) {
            Query.SimpleCondition newCondition = new Query.SimpleCondition(Query.Model);
            DataModel.EntityAttr eAttr = Query.Model.EntityRoot.FindAttribute(EntAttrProp.ID, tag);
            DataModel.Operator op = eAttr.Operations.Where(p => p.Caption == "is greater than").FirstOrDefault();
            newCondition.BaseExpr = new EntityAttrExpr(Query.Model, eAttr, op);
            newCondition.Is_Duplicate_Rule = true;
            Query.Root.Conditions.Add(newCondition);
            if(listBox == null) return;
            Korzh.WpfControls.XRowList conditionRows = (Korzh.WpfControls.XRowList)listBox.ItemsSource;
            if(conditionRows.Count == 0) return;
            listBox.ScrollIntoView(conditionRows[conditionRows.Count - 1]);
            listBox.SelectedIndex = conditionRows.Count - 1;
        }

        /// <summary>
        /// If the list's desired height plus the add row's height reaches the grid height, row 0
        /// takes Star height and row 2 takes Auto. For example, 280 + 20 &gt;= 300 gives that
        /// result. Otherwise row 0 takes Auto and row 2 takes Star, which absorbs the spare space.
        /// The grid must define at least three rows.
        /// </summary>
        private void UpdatePanelLayout() {
            if(listBox == null || newRowTextBlock == null || grid == null) return;
            if((listBox.DesiredSize.Height + newRowTextBlock.ActualHeight) >= grid.ActualHeight) {
                grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
            } else {
                grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }
            UpdateLayout();
        }

        public Query ParentQuery { get; set; }

        /// <summary>
        /// XAML and bindings call SetValue directly, so they skip this setter. In that case only
        /// the handlers added by QueryChanged are attached.
        /// </summary>
        public Query Query {
            get { return (Query)GetValue(QueryProperty); }
            set {
                // Query still returns the previous value here. Handlers recorded by QueryChanged
                // and by this setter are detached from it before it is replaced.
                if(Query != null) {
                    foreach(var v in ConditionChangedEventHandlerList) {
                        Query.ConditionsChanged -= v;
                    }
                    ConditionChangedEventHandlerList.Clear();
                    foreach(var v in ColumnsChangedEventHandlerList) {
                        Query.ColumnsChanged -= v;
                    }
                    ColumnsChangedEventHandlerList.Clear();
                    foreach(var v in ModelChangedEventHandlerList) {
                        Query.ModelChanged -= v;
                    }
                    ModelChangedEventHandlerList.Clear();
                }
                // SetValue runs QueryChanged when the value differs, so those subscriptions are
                // made before the Refresh handlers below.
                SetValue(QueryProperty, value);
                if(value != null) {
                    ConditionsChangedEventHandler onConditionsChanged = (o, e) => {
                        Refresh();
                    };
                    Query.ConditionsChanged += onConditionsChanged;
                    ConditionChangedEventHandlerList.Add(onConditionsChanged);
                    ColumnsChangedEventHandler onColumnsChanged = (o, e) => {
                        Refresh();
                    };
                    Query.ColumnsChanged += onColumnsChanged;
                    ColumnsChangedEventHandlerList.Add(onColumnsChanged);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Passed into each simple-condition row that Refresh builds.
        /// </summary>
        public DataModel.TableList UsedTables { get; set; }

        /// <summary>
        /// Returns when the base rows, the query or its root are missing. Otherwise it rebuilds all
        /// rows: one PredicateRow at level 0 for the root, then every condition depth-first. For
        /// example, a root holding [A, P[B, C]] gives Predicate(0), A(0), P(0), B(1), C(1).
        /// </summary>
        private void Refresh() {
            if(base.Rows == null || Query == null || Query.Root == null) return;
            // Disposes each existing row of the four known row types before the collection is
            // cleared.
            for(int i = 0; i < base.Rows.Count; i++) {
                if(base.Rows.ElementAt(i) is PredicateRow) {
                    var tmp1 = base.Rows.ElementAt(i) as PredicateRow;
                    tmp1.Dispose();
                } else if(base.Rows.ElementAt(i) is SimpleConditionRow) {
                    var tmp2 = base.Rows.ElementAt(i) as SimpleConditionRow;
                    tmp2.Dispose();
                } else if(base.Rows.ElementAt(i) is SimpleSortingRow) {
                    var tmp3 = base.Rows.ElementAt(i) as SimpleSortingRow;
                    tmp3.Dispose();
                } else if(base.Rows.ElementAt(i) is SimpleColumnRow) {
                    var tmp4 = base.Rows.ElementAt(i) as SimpleColumnRow;
                    tmp4.Dispose();
                }
            }
            base.Rows.Clear();

            PredicateRow row = new PredicateRow(0, Query.Root, editMode);
            base.Rows.Add(row);
            foreach(Query.Condition condition in Query.Root.Conditions) {
                CreateConditionRowsFromCondition(condition, 0);
            }
            UpdateLayout();
        }

        /// <summary>
        /// A predicate adds its own row and then the rows of its children one level deeper. A
        /// condition that is neither a simple condition nor a predicate adds no row.
        /// </summary>
        private void CreateConditionRowsFromCondition(Query.Condition condition, int level) {
            if(condition is Query.SimpleCondition) {
                Query.SimpleCondition scondition = (Query.SimpleCondition)condition;
                SimpleConditionRow row = new SimpleConditionRow(level, scondition, UsedTables, Query.TableName, editMode);
                base.Rows.Add(row);
            }
            if(condition is Query.Predicate) {
                Query.Predicate pcondition = (Query.Predicate)condition;
                PredicateRow row = new PredicateRow(level, pcondition, editMode);
                base.Rows.Add(row);
                foreach(Query.Condition c in pcondition.Conditions) {
                    CreateConditionRowsFromCondition(c, level + 1);
                }
            }
        }

        /// <summary>
        /// Opens the add-condition menu directly below the text block.
        /// </summary>
        void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e) {
            newRowTextBlock.ContextMenu.PlacementTarget = newRowTextBlock;
            newRowTextBlock.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            newRowTextBlock.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds the menu the same way RefreshMenuItems does and then rebuilds the rows. It does
        /// nothing until a query with a model and the template's text block are present.
        /// </summary>
        public void UpdateModelInfo() {
            if(Query == null || Query.Model == null || newRowTextBlock == null) return;
            newRowTextBlock.ContextMenu.Items.Clear();
            AddExpressionContextMenuItems(newRowTextBlock.ContextMenu.Items, Query.Model.EntityRoot);
            Refresh();
        }

        public void RefreshList(string listName) {
        }


        /// <summary>
        /// Passed to every row that Refresh creates. It is also checked by the drop and menu-click
        /// handlers.
        /// </summary>
        EditModeKind editMode;
        public EditModeKind EditMode {
            get => editMode;
            set {
                // Changing the mode rebuilds all rows, so the existing rows pick up the new mode.
                editMode = value;
                Refresh();
            }
        }

        /// <summary>
        /// Removes every handler recorded in the five lists, from the current Query and from the
        /// grid, and then releases the handle.
        /// </summary>
        public void Dispose() {
            foreach(var v in ConditionChangedEventHandlerList) {
                this.Query.ConditionsChanged -= v;
            }
            ConditionChangedEventHandlerList.Clear();
            foreach(var v in ColumnsChangedEventHandlerList) {
                this.Query.ColumnsChanged -= v;
            }
            ColumnsChangedEventHandlerList.Clear();
            foreach(var v in ModelChangedEventHandlerList) {
                this.Query.ModelChanged -= v;
            }
            ModelChangedEventHandlerList.Clear();
            foreach(var v in DragEventHandlerList) {
                grid.DragEnter -= v;
            }
            DragEventHandlerList.Clear();
            foreach(var v in DropEventHandlerList) {
                grid.Drop -= v;
            }
            DropEventHandlerList.Clear();
            handle.Dispose();
        }
    }
}
