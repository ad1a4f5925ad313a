/*
 * Implements a clickable list value in a query sentence. ParseXmlNode fills Items from an SQL
 * text, a named list or inline child nodes; SQL and non-built-in named lists are filled later by
 * routed requests raised once the element is loaded. When the template is applied, a hyperlink
 * bound to Text is put into PART_TextBlock. In single-select mode a click opens a context menu of
 * possibly nested items, and choosing one sets Text and Value. In multiselect mode a popup of
 * checkboxes opens, and Apply joins the checked values and texts with commas.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Xml;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Without this TextBlock in the template, AttachToVisualTree builds no hyperlink and the list
    /// cannot be opened.
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(System.Windows.Controls.TextBlock))]
    public class ListXElement : XElement, ICreator
    {
        //
        // Delegate and event declaration
        //
        public delegate void ListRequestEventHandler(object sender, ListRequestEventArgs e);

        //
        // .NET delegates
        //
        public event ListRequestEventHandler ListRequest
        {
            // The CLR event is backed by the bubbling ListRequestEvent, so handlers on this
            // element or on any ancestor receive the request.
            remove
            {
                RemoveHandler(ListRequestEvent, value);
            }

            add
            {
                AddHandler(ListRequestEvent, value);
            }
        }

        #region Fields
        /// <summary>
        /// Separator between selected values and between texts in multiselect mode; Apply quotes
        /// any value that contains it.
        /// </summary>
        private const string delimiter = ",";

        private TextBlock textBlock;       //it referenced from template
        private Hyperlink hyperlink;

        /// <summary>
        /// Set only by ParseXmlNode, and read by AttachToVisualTree, so it must be parsed before
        /// the template is applied for the popup to be built.
        /// </summary>
        private bool multiSelect = false; //by default this a "single select" list.
        
        /// <summary>
        /// listBox and popup are created only in multiselect mode.
        /// </summary>
        private ListBox listBox = null;
        private Popup popup = null;


        //we rise RequestListItems in loaded event not while parsing
        // because one doesn't know that ListRequest event handler to bubbling up the tree.
        protected string sql = "";

        //
        // Dependency Property declarations
        //
        public static readonly DependencyProperty ItemsProperty
           = DependencyProperty.Register("Items",
              typeof(ValueItemList),
              typeof(ListXElement));

        /// <summary>
        /// Each instance gets its own item list, which list requests fill in place.
        /// </summary>
        public ListXElement()
        {
            Items = new ValueItemList();
        }
        #endregion Fields

        #region overridden Methods

        /// <summary>
        ///  override xaml template handling 
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        /// <summary>
        /// call when html node already parsed 
        /// </summary>
        /// <param name="node"></param>
        public override void ParseXmlNode(XmlNode node)
        {
            // controlType LISTBOX or MULTILIST picks single or multi select. A multiselect
            // attribute, read next, overrides it; Boolean.Parse accepts "true" or "false" in any
            // case and throws on anything else.
            XmlAttribute attr = node.Attributes["controlType"];
            if (attr != null) 
            {
                if (attr.Value == "LISTBOX") 
                {
                    multiSelect = false;
                }
                else if (attr.Value == "MULTILIST")
                {
                    multiSelect = true;
                }
            }

            attr = node.Attributes["multiselect"];
            if (attr != null)
            {
                multiSelect = Boolean.Parse(attr.Value);
            }

            // If several SQL children exist, the last one's text is used.
            foreach (XmlNode child in node.ChildNodes) 
            {
                if (child.LocalName == "SQL") 
                {
                   sql = child.InnerText;
                }
            }

            // An SQL list is filled once the element is loaded. A ListRequest named "SQL" goes up
            // the tree first, and if no handler added items, an SqlListRequest follows. Returning
            // here means the value and text attributes are not read for SQL lists.
            if (!String.IsNullOrEmpty(sql))
            {
                RoutedEventHandler request = null;
                request = delegate(object o, RoutedEventArgs e)
                {
                    // Unhooks itself first, so the request is raised once even if the element is
                    // loaded again.
                    Loaded -= request;
                    ListRequestEventArgs args = new ListRequestEventArgs("SQL", sql, Items, ListXElement.ListRequestEvent);
                    RaiseEvent(args);

                    if (Items.Count == 0)
                    {
                        SqlExecuteEventArgs argsSql = new SqlExecuteEventArgs(sql, Items, SqlListXElement.SqlListRequestEvent);
                        RaiseEvent(argsSql);
                    }
                };
                Loaded += request;
                return;
            }

            // A named list also returns early, so its value and text attributes are skipped.
            attr = node.Attributes["listName"];
            if (attr != null)
            {

                string listName = attr.Value;
                RequestListItems(listName);

                return;
            }

            if (node.ChildNodes.Count > 0)
            {
                // Every child node is read as an item, so each must carry both value and text
                // attributes.
                foreach (XmlNode childNode in node.ChildNodes)
                {

                    string value = childNode.Attributes["value"].Value;
                    string text = childNode.Attributes["text"].Value;

                    Items.Add(new ValueItem(value, text));
                }
            }

            // The initial Value and Text come from attributes only for inline lists or lists
            // without items.
            attr = node.Attributes["value"];
            if (attr != null)
            {
                Value = attr.Value;
            }

            attr = node.Attributes["text"];
            if (attr != null)
            {
                Text = attr.Value;
            }
        }

        /// <summary>
        /// build ui for xml object 
        /// </summary>
        private void AttachToVisualTree() 
        {
            
            textBlock = GetTemplateChild("PART_TextBlock") as TextBlock;
            if (textBlock != null)
            {
                #region Multiselect list

                // Multiselect builds a popup: a Grid with an Apply button in row 0 and a
                // multi-select list in row 1, wrapped in a thin border.
                if (multiSelect)
                {
                    popup = new Popup();
                    Grid mainGrid = new Grid() { MinWidth = 240 };
                    listBox = new ListBox() { MinWidth = 120, SelectionMode = System.Windows.Controls.SelectionMode.Multiple };

                    mainGrid.Background = new SolidColorBrush(Colors.LightGray);
                    Border border = new Border();
                    border.BorderThickness = new Thickness(1);
                    border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 240, 248, 255));
                    border.Child = mainGrid;

                    mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    mainGrid.RowDefinitions.Add(new RowDefinition());
                    mainGrid.RowDefinitions.Add(new RowDefinition());
                                        
                    Button btn = new Button() {Margin = new Thickness(50, 2, 50, 2)};
                    btn.SetValue(Grid.RowProperty, 0);
                    btn.Click += delegate(object o, RoutedEventArgs ev) { Apply(); };
                    btn.Content = QueryPanel.Texts.Get("ButtonTextApply");
                    btn.Background = new SolidColorBrush(Colors.LightGray);
                    mainGrid.Children.Add(btn);
                    listBox.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Visible);
                    listBox.SetValue(Grid.RowProperty, 1);
                    // Pressing Enter in the list applies the selection, the same as clicking the
                    // button.
                    listBox.KeyDown += delegate(object o, KeyEventArgs ev) { if (ev.Key == Key.Return) { Apply(); } };
                    mainGrid.Children.Add(listBox);
                    
                    popup.Child = border;
                    popup.Placement = PlacementMode.Relative;
                    popup.PlacementTarget = textBlock;
                    // The popup closes when the user clicks elsewhere, without applying.
                    popup.StaysOpen = false;
                    hyperlink = new Hyperlink();
                    
                    hyperlink.Click += delegate(object o, RoutedEventArgs ev) 
                    {
                        List<string> selectedItems = new List<string>();

                        // Splitting on quotes separates quoted values. For example, a,"b,c",d
                        // splits into a, (comma), b,c and (comma), d; trimming commas from the
                        // outer parts gives the selected values a, b,c and d.
                        var parts = Value.Split(new char[] { '\"' }).ToList();
                        parts.RemoveAll(x => x == ",");
                        if (parts.Count > 1)
                        {
                            foreach (var part in parts)
                            {
                                if (part.StartsWith(",") || part.EndsWith(","))
                                {
                                    var part1 = part.Trim(new char[] { ',' });
                                    selectedItems.AddRange(part1.Split(new char[] { ',' }));
                                }
                                else if (!string.IsNullOrEmpty(part))
                                {
                                    selectedItems.Add(part);
                                }
                            }
                        }
                        else
                        {
                            // Without quotes, for example a,b, the value is simply split on commas
                            // into a and b.
                            selectedItems = parts[0].Split(new char[] { ',' }).ToList();
                        }

                        // Each open builds fresh checkboxes from Items, checked where their value
                        // is among the selected ones. Tag carries the value and the inner
                        // TextBlock the text, which Apply reads back.
                        listBox.ItemsSource = Items.Select(item => new CheckBox() { Content = new TextBlock() { Text = item.Text }, Tag = item.Value, IsChecked = selectedItems.Contains(item.Value) });

                        popup.OpenWithCaution();
                    };

                    TextBlock lbl1 = new TextBlock();
                    // The label follows this element's Text, and the hyperlink follows its
                    // IsEnabled, so later changes show without rebuilding.
                    var _bindOptions1 = new Binding("Text") { Source = this };
                    lbl1.SetBinding(TextBlock.TextProperty, _bindOptions1);

                    var _bindOptions2 = new Binding("IsEnabled") { Source = this};
                    hyperlink.SetBinding(Hyperlink.IsEnabledProperty, _bindOptions2);
                    hyperlink.Inlines.Add(lbl1);
                    textBlock.Inlines.Add(hyperlink);
                    
                    return;
                }
                #endregion Multiselect list
                // In single-select mode, the context menu opens below the text block and is filled
                // on each click.
                textBlock.ContextMenu = new ContextMenu();
                textBlock.ContextMenu.PlacementTarget = textBlock;
                textBlock.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                textBlock.ContextMenu.MinWidth = 120;

                hyperlink = new Hyperlink();
                hyperlink.Click += new RoutedEventHandler(OnHyperlinkClick);
                TextBlock lbl = new TextBlock();
                var _bindOptions = new Binding("Text") { Source = this };
                lbl.SetBinding(TextBlock.TextProperty, _bindOptions);

                var _bindOptions3 = new Binding("IsEnabled") { Source = this };
                hyperlink.SetBinding(Hyperlink.IsEnabledProperty, _bindOptions3);
                hyperlink.Inlines.Add(lbl);
                textBlock.Inlines.Add(hyperlink);
            }
        }

        /// <summary>
        /// Joins checked values into Value and their texts into Text. For example, checked values 1
        /// and a,b with texts One and AB give Value 1,"a,b" and Text One,AB. A value x"y,z becomes
        /// "x""y,z".
        /// </summary>
        private void Apply()
        {
            StringBuilder sb = new StringBuilder(200);
            StringBuilder sb1 = new StringBuilder(200);
            foreach (CheckBox checkBox in listBox.Items.Cast<CheckBox>().Where(c => c.IsChecked == true))
            {
                string k = checkBox.Tag.ToString();
                if (k.IndexOf(delimiter) >= 0)
                {
                    k = "\"" + k.Replace("\"", "\"\"") + "\"";
                }

                // sb1 gets a separator whenever sb does, so values and texts stay in step.
                if (sb.Length > 0)
                {
                    sb.Append(delimiter);
                    sb1.Append(delimiter);
                }

                sb.Append(k);
                sb1.Append(((TextBlock)checkBox.Content).Text);
            }

            Text = sb1.ToString();
            Value = sb.ToString();

            // Closing the popup here means both the button and the Enter key finish the edit.
            popup.IsOpen = false;
        }


        /// <summary>
        /// Hanlde requesting list of items by list name 
        /// </summary>
        /// <param name="listName">key value name</param>
        private void RequestListItems(String listName)
        {
            // Three built-in names are filled at once with special value tokens and localized
            // labels. Any other name is requested from the tree when loaded, with the name in
            // ListName and empty Data.
            if (listName == "BooleanValues")
            {
                Items.Add(new ValueItem("${true}", QueryPanel.Texts.Get("True")));
                Items.Add(new ValueItem("${false}", QueryPanel.Texts.Get("False")));
                return;
            }

            if (listName == "SpecDateValues")
            {
                Items.Add(new ValueItem("${Today}", QueryPanel.Texts.Get("Today")));
                Items.Add(new ValueItem("${Yesterday}", QueryPanel.Texts.Get("Yesterday")));
                Items.Add(new ValueItem("${Tomorrow}", QueryPanel.Texts.Get("Tomorrow")));
                Items.Add(new ValueItem("${FirstDayOfMonth}", QueryPanel.Texts.Get("FirstDayOfMonth")));
                Items.Add(new ValueItem("${FirstDayOfYear}", QueryPanel.Texts.Get("FirstDayOfYear")));
                return;
            }

            if (listName == "SpecTimeValues")
            {
                Items.Add(new ValueItem("${Now}", QueryPanel.Texts.Get("Now")));
                Items.Add(new ValueItem("${HourStart}", QueryPanel.Texts.Get("HourStart")));
                Items.Add(new ValueItem("${Midnight}", QueryPanel.Texts.Get("Midnight")));
                Items.Add(new ValueItem("${Noon}", QueryPanel.Texts.Get("Noon")));
                return;
            }
            RoutedEventHandler request = null;
            request = delegate(object o, RoutedEventArgs ev)
            {
                // Unhooks itself before raising, so the request fires once per element.
                Loaded -= request;
                ListRequestEventArgs args = new ListRequestEventArgs(listName, "", Items, ListRequestEvent); 
                RaiseEvent(args);
            };
            Loaded += request;

        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so items added to Items since the last open
            // appear, such as those filled by a late list request.
            RefreshContextMenuItems();
            textBlock.ContextMenu.OpenWithCaution();
        }

        private void RefreshContextMenuItems()
        {
            if (multiSelect)
            {
                //for multiselect we need non hierarchical list af items
                return;
            }

            textBlock.ContextMenu.Items.Clear();
            AddMenuItems(textBlock.ContextMenu.Items, Items);
        }

        /// <summary>
        /// Recursive: an item with non-null Children becomes a submenu with no click handler, and a
        /// leaf item gets OnMenuItemClick. A non-null but empty Children list gives an empty
        /// submenu.
        /// </summary>
        private void AddMenuItems(ItemCollection contextMenuItems, ValueItemList valueItems)
        {
            foreach (ValueItem item in valueItems)
            {
                var menuItem = new MenuItem();
                menuItem.Tag = item.Value;
                menuItem.Header = item.Text;
                if (item.Children == null)
                {
                    menuItem.Click += new RoutedEventHandler(OnMenuItemClick);
                }
                else
                {
                    AddMenuItems(menuItem.Items, item.Children);
                }
                contextMenuItems.Add(menuItem);
            }
        }

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Marking Click as handled stops it from bubbling up through parent menu items.
            e.Handled = true;
            var item = sender as MenuItem;
            if (item != null)
            {
                // Header and Tag hold the item's Text and Value as set in AddMenuItems, so the
                // casts to String hold.
                Text = (String)item.Header;
                Value = (String)item.Tag;
            }
        }
        #endregion //overridden methods

        #region Properties
        public ValueItemList Items
        {
            get { return (ValueItemList)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        #endregion

        #region Static Constructor and static routed events declaration

        static ListXElement()
        {
            // Makes the element look up a default style keyed by its own type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ListXElement), new FrameworkPropertyMetadata(typeof(ListXElement)));
        }

        // Register a custom routed event using the Bubble routing strategy
        public static readonly RoutedEvent ListRequestEvent = EventManager.RegisterRoutedEvent(
            name: "ListRequest",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(ListXElement.ListRequestEventHandler),
            ownerType: typeof(ListXElement));

        #endregion

        /// <summary>
        /// Makeshift implementation of ICreator
        /// </summary>
        /// <returns></returns>
        public virtual XElement Create() 
        {
            // Returns a new, unparsed element; the caller is expected to call ParseXmlNode before
            // the template is applied.
            return new ListXElement();
       }

        public string TagName
        {
            get
            {
                return "List";
            }
        }

    }

    // ListRequstEventArgs class
    public class ListRequestEventArgs : RoutedEventArgs
    {
        private String listName;
        private String data;
        private ValueItemList listItems;

        /// <summary>
        /// The fields are assigned before the null check, but a null list still fails construction
        /// with an exception.
        /// </summary>
        public ListRequestEventArgs(string listName, string data, ValueItemList listItems, RoutedEvent routedEvent): base(routedEvent) 
        {
            this.listName = listName;
            this.data = data;
            this.listItems = listItems;
            if (listItems == null)
            {
                throw new Exception("listItems parameter can not be null");
            }
        }

        public string ListName
        {
            get { return listName; }
        }

        /// <summary>
        /// SQL returns the data as given, and Data returns the same text trimmed; for named-list
        /// requests it is empty.
        /// </summary>
        public string SQL
        {
            get { return data; }
        }

        public string Data
        {
            get { return data.Trim(); }
        }

        /// <summary>
        /// Handlers must fill the given list in place, because the requesting ListXElement reads
        /// its own Items afterwards and never sees a list assigned here.
        /// </summary>
        public ValueItemList ListItems
        {
            get { return listItems; }
            set { listItems = value; }
        }
    }
}
