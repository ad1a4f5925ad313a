/*
 * Renders a query's conditions as a list of editable rows and offers a searchable popup tree of
 * model attributes for adding new simple conditions. Assigning Query goes through the
 * dependency-property callback, which moves the change handlers from the old query to the new one,
 * rebuilds the attribute tree from the new query's model and then rebuilds the rows. Any later
 * conditions or columns change on the query triggers the same row rebuild. Template parts are
 * fetched in OnApplyTemplate; the popup's text box filters the tree on each key release, and
 * picking a leaf attribute appends a condition to the query root.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Input;
using Korzh.EasyQuery.Silverlight;
using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.SilverlightControls
{
    [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_TextBox", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_TreeView", Type = typeof(TreeView))]

    [System.ComponentModel.DesignTimeVisible(true)]
    
    public class QueryPanel : XPanel
    {

        /// <summary>
        /// Editing level handed unchanged to every PredicateRow and SimpleConditionRow that Refresh
        /// builds; the panel itself never branches on it.
        /// </summary>
        public enum EditModeKind
        {
            All,
            FixedConditions,
            FixedExpressions,
            ValuesOnly,
            None
        }

        /// <summary>
        /// When true, demo does not start its timer; nothing in this class sets it.
        /// </summary>
        internal bool isInSubQuery = false;
        private Grid grid;
        private Popup popup;
        ListBox listBox;
        private HyperlinkButton hyperlinkButton;
        TreeView treeView;
        TextBox textBox;
        /// <summary>
        /// Full attribute tree built by AddItems; the popup tree is reset to this list whenever it
        /// opens or the search text becomes empty.
        /// </summary>
        ValueItemList items;
        TextBlock textBlock;
        /// <summary>
        /// Kept in a field so the same delegate can be unsubscribed when the template is reapplied
        /// and when Query is replaced.
        /// </summary>
        ConditionsChangedEventHandler layoutConditionsChangedHandler;
        /// <summary>
        /// One popup instance shared by every QueryPanel, created once with the type.
        /// </summary>
        internal static Popup xElementPopup = new Popup();

        /// <summary>
        /// Runs once, before the first panel is created or any static member is used, so the four
        /// XElement kinds are registered before any row can need them.
        /// </summary>
        static QueryPanel()
        {
            XElement.Register(new ListXElement());
            XElement.Register(new DateXElement());
            XElement.Register(new CustomListXElement());
            XElement.Register(new SubQueryXElement());

            AllowSwitchExpressionType = true;
            
        }


        /// <summary>
        /// Setting EditMode here calls Refresh, which returns at once because no Query is assigned
        /// yet.
        /// </summary>
        public QueryPanel()
        {
            DefaultStyleKey = typeof(QueryPanel);
            EditMode = EditModeKind.All;

            LocResources.Register(this);
            Loaded += (o, e) => {
                demo();
            };
            // If no Query has been assigned by load time, hides the add link and shows one red
            // 16-point row with a localized error text; assigning a Query later replaces it,
            // because Refresh clears Rows.
            Loaded += delegate(System.Object obj, System.Windows.RoutedEventArgs args)
            {
                if (!DesignerProperties.GetIsInDesignMode(this) && this.Query == null)
                {
                    this.IsAddRowVisible = false;
                    XRow row = new XRow();
                    XElement element = new XElement();
                    element.Text = LocResources.Texts.Get("errQueryNoSet");
                    element.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    element.FontSize = 16;
                    row.Elements.Add(element);
                    this.Rows.Add(row);
                }
            };
        }


        /// <summary>
        /// QueryPanel's request an item <see cref="ValueItemList"/> collection. You should write code to handle this event.
        /// </summary>
        public event SqlListRequestEventHandler ListRequest;

        public delegate void SqlListRequestEventHandler(object sender, CustomListRequestEventArgs e);

        public event ValueRequestEventHandler ValueRequest;

        /// <summary>
        /// The caller's items list travels inside the args for the handler to work with; with no
        /// subscriber nothing further happens.
        /// </summary>
        internal void RequestList(string sql, string listName, ValueItemList items)
        {
            CustomListRequestEventArgs args = new CustomListRequestEventArgs(sql, listName, items);
            if (ListRequest != null)
            {
                ListRequest(this, args);
            }
        }

        /// <summary>
        /// Nothing is returned; any answer from a handler comes back through the vrea object the
        /// caller still holds.
        /// </summary>
        internal void RequestCustomValue(ValueRequestEventArgs vrea)
        {
            if (ValueRequest != null)
            {
                ValueRequest(this, vrea);
            }
        }

        /// <summary>
        /// Handlers are removed from the old query first, so a replaced query no longer refreshes
        /// this panel. The layout handler is removed here but only re-added by AttachToVisualTree.
        /// A null new value returns after detaching and leaves the existing rows in place.
        /// </summary>
        private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            QueryPanel panel = o as QueryPanel;
            if (panel == null)
                return;
            Query oldQuery = e.OldValue as Query;
            if (oldQuery != null)
            {
                oldQuery.ConditionsChanged -= panel.OnQueryConditionsChanged;
                oldQuery.ColumnsChanged -= panel.OnQueryColumnsChanged;
                oldQuery.ConditionsChanged -= panel.layoutConditionsChangedHandler;
            }
            if (panel.Query == null)
                return;
            // The attribute tree is rebuilt before the rows so the popup matches the new model.
            panel.RefreshMenuItems();

            panel.Query.ConditionsChanged += panel.OnQueryConditionsChanged;
            panel.Query.ColumnsChanged += panel.OnQueryColumnsChanged;
            panel.Refresh();
        }

        private void OnQueryConditionsChanged(System.Object obj, ConditionsChangeEventArgs args)
        {
            Refresh();
        }

        private void OnQueryColumnsChanged(System.Object obj, ColumnsChangeEventArgs args)
        {
            Refresh();
        }

        private void RefreshMenuItems()
        {
            AddItems();
        }

        /// <summary>
        /// Each Loaded event starts a new two-second timer, except in the designer or when
        /// isInSubQuery is set.
        /// </summary>
        private void demo() {
            {
                if ((!DesignerProperties.GetIsInDesignMode(this) && !isInSubQuery))
                {
                    System.Windows.Threading.DispatcherTimer myDispatcherTimer = new System.Windows.Threading.DispatcherTimer();

                    myDispatcherTimer.Tick += new EventHandler(TimerEventProcessor);

                    //Set the timer interval to 2 seconds.
                    myDispatcherTimer.Interval = new TimeSpan(0, 0, 2);
                    myDispatcherTimer.Start();
                }                
            }
        }

        /// <summary>
        /// Stops the sending timer first, so each timer produces one message box; choosing OK opens
        /// a page in a new browser window.
        /// </summary>
        private void TimerEventProcessor(Object myObject,
                                                EventArgs myEventArgs)
        {
            DispatcherTimer dt = (DispatcherTimer)myObject;
            dt.Stop();
            if (MessageBox.Show("Unlicensed version of QueryPanel control!\nDo you want to register it now?", "EasyQuery.NET library", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                System.Windows.Browser.HtmlPage.Window.Navigate(new Uri("https://vendor.example/easyquery/purchase/#silverlight"), "_blank");
            }
        }

        #region IQueryControl Members

        /// <summary>
        /// Template parts can only be looked up once the base template has been applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        /// <summary>
        /// Lets the host open the same attribute popup from its own controls: Button and
        /// HyperlinkButton use Click, any other control uses MouseLeftButtonUp, and all go to
        /// OnControlClick.
        /// </summary>
        public void AddNewItemHandler(Control control)
        {
            if (control is Button)
            {
                (control as Button).Click += new RoutedEventHandler(OnControlClick);
            }
            else if (control is HyperlinkButton)
            {
                (control as HyperlinkButton).Click += new RoutedEventHandler(OnControlClick);
            }
            else
            {
                control.MouseLeftButtonUp += new MouseButtonEventHandler(OnControlClick);
            }
        }

        /// <summary>
        /// Resets the search, shows the whole tree and opens the popup at the sender's bottom-left
        /// corner in root-visual coordinates. For example, with the corner at Y=300 in a
        /// 700-pixel-high plugin, the tree's MaxHeight is 700-300-50=350.
        /// </summary>
        private void OnControlClick(object sender, RoutedEventArgs e)
        {

            if (textBox != null)
            {
                textBox.Text = "";
            }
            if (textBlock != null)
            {
                textBlock.Visibility = Visibility.Collapsed;
            }
            treeView.ItemsSource = items;
            treeView.Visibility = Visibility.Visible;

            Content content = Application.Current.Host.Content;
            Control c = (Control)sender;
            Point p = c.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, c.ActualHeight));
            treeView.MaxHeight = content.ActualHeight - p.Y - 50;
            popup.HorizontalOffset = p.X;
            popup.VerticalOffset = p.Y;
            popup.Open();
            // The plugin gets focus in the host page before the text box, so typing goes straight
            // into the search box.
            HtmlPage.Plugin.Focus();
            textBox.Focus();
            textBox.SelectAll();
        }


        /// <summary>
        /// Reads false when the template has no link. The first grid row is sized Auto while the
        /// link shows, so the list follows its content, and Star while hidden, so the list fills
        /// the grid.
        /// </summary>
        public bool IsAddRowVisible
        {
            get
            {
                return hyperlinkButton != null && hyperlinkButton.Visibility == Visibility.Visible;
            }
            set
            {
                // A layout pass can apply the template and fill the part fields; if they are still
                // missing the value is ignored.
                if (grid == null || hyperlinkButton == null)
                {
                    UpdateLayout();
                }

                if (grid == null || hyperlinkButton == null)
                {
                    return;
                }

                if (value)
                {
                    (grid.RowDefinitions[0]).Height = new GridLength(1, GridUnitType.Auto);
                    hyperlinkButton.Visibility = Visibility.Visible;
                }
                else
                {                                        

                    (grid.RowDefinitions[0]).Height = new GridLength(1, GridUnitType.Star);
                    hyperlinkButton.Visibility = Visibility.Collapsed;

                }

                UpdateLayout();
            }
        }
        
        /// <summary>
        /// Lookups are nested: popup, text block, text box, tree and grid are fetched only when the
        /// link exists, and the grid only when the popup also exists. Popup handlers are wired only
        /// when both tree and text box are found.
        /// </summary>
        private void AttachToVisualTree()
        {
            hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;
            if (hyperlinkButton != null)
            {
                hyperlinkButton.Foreground = new SolidColorBrush(Colors.Green);                
                popup = GetTemplateChild("PART_Popup") as Popup;
                
                if (popup != null)
                {
                    popup.Width = 80;

                    textBlock = GetTemplateChild("PART_TextBlock") as TextBlock;
                    if (textBlock != null)
                    {
                        textBlock.Text = LocResources.Texts.Get("StrNoItemsFound");
                    }

                    textBox = GetTemplateChild("PART_TextBox") as TextBox;
                    treeView = GetTemplateChild("PART_TreeView") as TreeView;
                    if (treeView != null && textBox != null)
                    {
                        hyperlinkButton.Click += OnHyperlinkButtonClick;
                        hyperlinkButton.Content = "[" + LocResources.Texts.Get("CmdClickToAddCondition") + "]";
                        // Any click on the tree calls Apply, which ignores items that have
                        // children.
                        treeView.MouseLeftButtonUp += (o, e) =>
                        {
                            Apply();
                        };
                        treeView.KeyUp += (o, e) =>
                        {
                            if (e.Key == Key.Enter || e.Key == Key.Space)
                            {
                                Apply();
                            }
                        };
                        // Escape clears the tree's source and closes the popup; any other key
                        // refilters from the current text.
                        textBox.KeyUp += (o, e) =>
                        {
                            if (e.Key == Key.Escape)
                            {
                                treeView.ItemsSource = null;
                                popup.Close();
                                return;
                            }



                            if (string.IsNullOrEmpty(textBox.Text))
                            {
                                treeView.ItemsSource = items;
                                if (textBlock != null)
                                    textBlock.Visibility = Visibility.Collapsed;
                                treeView.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                // Zero matches hide the tree and show the "no items" text block
                                // instead.
                                var list = SharedMethods.Filter(textBox.Text, items);
                                if (list.Count == 0)
                                {
                                    treeView.Visibility = Visibility.Collapsed;
                                    if (textBlock != null)
                                        textBlock.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    treeView.Visibility = Visibility.Visible;
                                    if (textBlock != null)
                                        textBlock.Visibility = Visibility.Collapsed;
                                }
                                treeView.ItemsSource = list;

                                // Containers only exist after layout, so without this pass
                                // ContainerFromIndex would return null and the first node would
                                // stay collapsed.
                                treeView.UpdateLayout();

                                TreeViewItem item = treeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                                if (item != null)
                                {
                                    item.IsExpanded = true;
                                }
                            }
                        };
                    }
                    
                    grid = GetTemplateChild("PART_Grid") as Grid;
                    if (grid != null)
                    {
                        listBox = GetTemplateChild("PART_ListBox") as ListBox;
                        if (listBox != null && Query != null)
                        {
                            // Removing the previous delegate keeps a reapplied template from
                            // subscribing twice; it only happens when Query is already set at
                            // template time.
                            Query.ConditionsChanged -= layoutConditionsChangedHandler;
                            layoutConditionsChangedHandler = (o, e) =>
                            {
                                if (IsAddRowVisible == false)
                                {
                                    return;
                                }

                                // Switches to Star once list plus link come within 20 pixels of
                                // the grid. For example, grid 400 and link 20: a 370-high list
                                // gives 390>=380, so Star; a 300-high list gives 320<380, so Auto.
                                if (listBox.DesiredSize.Height + hyperlinkButton.ActualHeight >= grid.ActualHeight - 20)
                                {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                                }
                                else
                                {
                                    grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                                }

                                UpdateLayout();
                            };
                            Query.ConditionsChanged += layoutConditionsChangedHandler;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only on a selected leaf item. Its Value is matched against attribute full names in
        /// the model, and the resulting expression is set as the base of a new condition appended
        /// to the root.
        /// </summary>
        private void Apply()
        {
            if (treeView.SelectedItem != null)
            {
                var selected = (treeView.SelectedItem as ValueItem);
                if (selected != null && selected.Children.Count == 0)
                {
                    Korzh.EasyQuery.Silverlight.SimpleCondition newCondition = Query.CreateSimpleCondition();

                    var attr = Query.Model.EntityRoot.FindAttribute(EntityAttrProp.FullName, selected.Value);
                    newCondition.BaseExpr = (Korzh.EasyQuery.Silverlight.EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);

                    Query.Root.Conditions.Add(newCondition);

                    treeView.ItemsSource = null;
                    popup.Close();

                    if (listBox != null)
                    {
                        // Scrolls to and selects the last row of the list box's XRowList.
                        XRowList l = (XRowList)listBox.ItemsSource;
                        listBox.ScrollIntoView(l[l.Count - 1]);
                        listBox.SelectedIndex = l.Count - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as OnControlClick, but anchored 20 pixels below the link's top and also
        /// capping width: content 800 wide with the link at X=100 gives MaxWidth 800-100-10=690.
        /// </summary>
        private void OnHyperlinkButtonClick(object sender, RoutedEventArgs e)
        {
            if (textBox != null)
            {
                textBox.Text = "";
            }

            if (textBlock != null)
            {
                textBlock.Visibility = Visibility.Collapsed;
            }
            treeView.ItemsSource = items;
            treeView.Visibility = Visibility.Visible;

            Content content = Application.Current.Host.Content;
            Point p = hyperlinkButton.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 20));
            treeView.MaxHeight = content.ActualHeight - p.Y - 50;
            treeView.MaxWidth = content.ActualWidth - p.X - 10;
            popup.HorizontalOffset = p.X;
            popup.VerticalOffset = p.Y;
            popup.Open();
            HtmlPage.Plugin.Focus();
            textBox.Focus();
            textBox.SelectAll();
        }

        #endregion

        /// <summary>
        /// Rebuilds the attribute tree and then the rows after the model has changed; does nothing
        /// while the query has no model.
        /// </summary>
        public void UpdateModelInfo()
        {
            if (this.Query.Model == null)
                return;

            AddItems();
            Refresh();
        }

        /// <summary>
        /// Static, so one setting applies to every panel; the static constructor sets it to true.
        /// </summary>
        public static bool AllowSwitchExpressionType { get; set; }

        /// <summary>
        /// Only top-level items are reordered by Text; their children keep model order, as does the
        /// whole tree for any other SortEntities value.
        /// </summary>
        private void AddItems()
        {
            items = SharedMethods.CreateQPValueItemsFromDataModel(this.Query.Model);
            switch (this.SortEntities)
            {
                case XSortOrder.Ascending:
                    items = new ValueItemList(items.OrderBy(item => item.Text));
                    break;
                case XSortOrder.Descending:
                    items = new ValueItemList(items.OrderByDescending(item => item.Text));
                    break;
            }
        }

        /// <summary>
        /// Rows are rebuilt from scratch: a level-0 row for the root predicate, then a depth-first
        /// walk. For a root holding A and P(B, C), the rows are root(0), A(0), P(0), B(1), C(1).
        /// </summary>
        private void Refresh()
        {
            if (Rows == null || Query == null)
                return;            
            Rows.Clear();
            {
                PredicateRow prow = new PredicateRow(0, Query.Root, this.EditMode);
                prow.ParentPanel = this;
                Rows.Add(prow);
            }
            
            foreach (Condition c in this.Query.Root.Conditions)
            {
                CreateConditionRowsFromCondition(c, 0);
            }
            
            UpdateLayout();
        }

        /// <summary>
        /// Simple conditions add one row; predicates add their own row and then their children one
        /// level deeper. A condition of any other type adds no row.
        /// </summary>
        private void CreateConditionRowsFromCondition(Condition condition, int level)
        {
            if (condition is SimpleCondition)
            {
                SimpleCondition sc = (SimpleCondition)condition;
                SimpleConditionRow conditionRow = new SimpleConditionRow(level, sc, this.EditMode);
                conditionRow.ParentPanel = this;
                this.Rows.Add(conditionRow);
            }
            
            if (condition is Predicate)
            {
                Predicate predicate = (Predicate)condition;
                PredicateRow predicateRow = new PredicateRow(level, predicate, this.EditMode);
                predicateRow.ParentPanel = this;
                this.Rows.Add(predicateRow);

                foreach (Condition c in predicate.Conditions)
                {
                    CreateConditionRowsFromCondition(c, level + 1);
                }

            }
        }

        #region Public properties
        public Korzh.EasyQuery.Silverlight.Query Query
        {
            get
            {      
                return (Query) GetValue(QueryProperty);                    
            }
            set
            {
                // QueryChanged attaches the handlers each time the property changes and removes
                // those on a replaced query.
                if (Query == null && value != null)
                {   
                    SetValue(QueryProperty, value);
                    Refresh();
                }
                else
                {
                    SetValue(QueryProperty, value);
                }
            }
        }

        /// <summary>
        /// The callback fires when the stored value changes, which is what runs QueryChanged from
        /// the setter.
        /// </summary>
        public static readonly DependencyProperty QueryProperty = DependencyProperty.Register(
            "Query", typeof(Query),
            typeof(QueryPanel),
            new PropertyMetadata(null, new PropertyChangedCallback(QueryChanged)));


        /// <summary>
        /// Ascending and Descending sort the attribute tree; the value is read each time AddItems
        /// runs.
        /// </summary>
        XSortOrder sortEntities;

        public XSortOrder SortEntities
        {
            get
            {
                return sortEntities;
            }
            // Rebuilds the tree immediately when Query is set, so the new order shows the next
            // time the popup opens.
            set {                
                sortEntities = value;
                if (Query != null)
                    RefreshMenuItems();
            }
        }

        private EditModeKind editMode;
        /// <summary>
        /// The setter rebuilds all rows, even when the value is unchanged, so existing rows pick up
        /// the new mode.
        /// </summary>
        public EditModeKind EditMode
        {
            get
            {
                return editMode;
            }
            set
            {
                editMode = value;
                Refresh();
            }
        }

        #endregion

        #region Other methods      

        public void RefreshList(string listName) { }
        
        #endregion

    }

    /// <summary>
    /// Carries one value lookup to ValueRequest handlers. Value and Text can be set by a handler,
    /// while Data is fixed at construction.
    /// </summary>
    public class ValueRequestEventArgs : EventArgs
    {
        Condition _condition;

        public Condition Condition
        {
            get { return _condition; }
            set { _condition = value; }
        }
        string fvalue;

        public string Value
        {
            get { return fvalue; }
            set { fvalue = value; }
        }

        string text;

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        string data = "";

        public string Data
        {
            get { return data; }
        }

        public ValueRequestEventArgs(Condition condition, string value, string text, string data)
        {
            _condition = condition;
            fvalue = value;
            this.text = text;
            this.data = data;
        }
    }
}
