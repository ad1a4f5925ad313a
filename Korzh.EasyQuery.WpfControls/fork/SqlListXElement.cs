/*
 * A query-condition element that shows its current text as a hyperlink and, when the link is
 * clicked, opens a popup list of value items to pick from. ParseXmlNode reads the SQL text and the
 * list's selection mode from the element's XML. On Loaded, the SQL and the Items list are sent up
 * the tree in a bubbling SqlListRequest event so that a handler can fill the list. The template's
 * text block receives the hyperlink and the popup, and Apply writes the chosen Text and Value back
 * and closes the popup.
 */
namespace Korzh.EasyQuery.WpfControls {
    using Korzh.WpfControls;
    using System;
    using System.Data;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Xml;

    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    public class SqlListXElement : XElement, ICreator {
        private const string delimiter = ",";
        /// <summary>
        /// Created at construction so ParseXmlNode can set its SelectionMode before the template is
        /// applied. The WPF default mode is Single, which stays in force when ControlType is absent
        /// or unrecognised.
        /// </summary>
        private ListBox listBox = new ListBox() { MinWidth = 120 };
        private TextBlock textBlock;
        private Hyperlink hyperlink;
        private Popup popup;
        /// <summary>
        /// SQL text taken from the SQL child node; it stays empty until ParseXmlNode finds one.
        /// </summary>
        private string sql = "";

        public static readonly DependencyProperty ItemsProperty;
        public static readonly RoutedEvent SqlListRequestEvent;


        static SqlListXElement() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SqlListXElement), new FrameworkPropertyMetadata(typeof(SqlListXElement)));
            ItemsProperty = DependencyProperty.Register("Items", typeof(ValueItemList), typeof(SqlListXElement));
            SqlListRequestEvent = EventManager.RegisterRoutedEvent("SqlListRequest", RoutingStrategy.Bubble, typeof(SqlListRequestEventHandler), typeof(SqlListXElement));
        }

        public SqlListXElement() : base() {
            Items = new ValueItemList();
            // Raised on every Loaded and carries this same Items instance, so a handler that
            // assigns ResultXml fills this element's list directly.
            Loaded += (o, e) => {
                SqlExecuteEventArgs ev = new SqlExecuteEventArgs(this.sql, this.Items, SqlListRequestEvent);
                RaiseEvent(ev);
            };
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            // Without PART_TextBlock in the template nothing below is built, and the element has
            // no hyperlink or popup.
            textBlock = GetTemplateChild("PART_TextBlock") as TextBlock;
            if (textBlock != null) {
                popup = new Popup();

                var border = new Border() { BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 240, 248, 255)) };
                var grid = new Grid() { MinWidth = 240 };
                border.Child = grid;
                
                grid.Background = new SolidColorBrush(Colors.LightGray);
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());


                // The selection mode is read here, so ParseXmlNode must run before the template is
                // applied for the Apply button and the mouse-up handler to match the mode.
                if(listBox.SelectionMode != SelectionMode.Single) {
                    // Only multi-select lists get an Apply button, placed in row 0; a
                    // single-select list leaves that row empty.
                    var button = new Button() { Margin = new Thickness(50, 2, 50, 2) };

                    button.SetValue(Grid.RowProperty, 0);
                    button.Click += (o, ev) => {
                        Apply();
                    };
                    button.Content = QueryPanel.Texts.Get("ButtonTextApply");
                    button.Background = new SolidColorBrush(Colors.LightGray);
                    grid.Children.Add(button);

                }

                Style style = new Style(typeof(ListBoxItem));
                // Overrides the highlight brush for items inside this list only.
                style.Resources.Add(SystemColors.HighlightBrushKey, new SolidColorBrush(Colors.DarkBlue));

                listBox.ItemContainerStyle = style;
                listBox.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);
                listBox.SetValue(Grid.RowProperty, 1);
                listBox.KeyDown += (o, ev) => {
                    if (ev.Key == System.Windows.Input.Key.Return) Apply();
                };
                if (listBox.SelectionMode == SelectionMode.Single) {
                    // In single mode one click on an item commits it, while Enter commits in
                    // either mode.
                    listBox.MouseLeftButtonUp += (o, ev) => {
                        Apply();
                    };
                }


                grid.Children.Add(listBox);

                popup.Child = border;
                popup.Placement = PlacementMode.Relative;
                popup.PlacementTarget = textBlock;
                // With StaysOpen false, a click outside the popup closes it without applying.
                popup.StaysOpen = false;



                hyperlink = new Hyperlink();
                hyperlink.Click += (o, ev) => {
                    if (listBox.SelectionMode == SelectionMode.Multiple) {
                        // Value holds comma-joined item values; for example, Value "2,5" checks
                        // the items whose Value is "2" or "5". New check boxes are built on each
                        // click, so ticks that were never applied are discarded.
                        var selectedItems = Value.Split(',');

                        listBox.ItemsSource = Items.Select(item =>
                            new CheckBox() {
                                Content = new TextBlock() { Text = item.Text },
                                Tag = item.Value,
                                IsChecked = selectedItems.Contains(item.Value)
                            });
                    }
                    else if (listBox.SelectionMode == SelectionMode.Single) {
                        listBox.ItemsSource = Items;
                        // Preselects the first item whose Value equals the current Value, or
                        // nothing if none matches.
                        listBox.SelectedItem = Items.Where(item => item.Value == this.Value).FirstOrDefault();
                    }

                    popup.IsOpen = true;

                };

                TextBlock tb = new TextBlock();
                // The link's text and enabled state follow this element's Text and IsEnabled.
                tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text") { Source = this });
                hyperlink.SetBinding(Hyperlink.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = this });
                hyperlink.Inlines.Add(tb);
                textBlock.Inlines.Add(hyperlink);                 
            }
        }

        private void Apply() {
            if (listBox.SelectionMode == SelectionMode.Single) {
                // With nothing selected, the popup closes and Text and Value are left unchanged.
                if (listBox.SelectedItem == null) {
                    popup.IsOpen = false;
                    return;
                }
                Text = ((ValueItem)listBox.SelectedItem).Text;
                Value = ((ValueItem)listBox.SelectedItem).Value;
            }
            else if (listBox.SelectionMode == SelectionMode.Multiple) {
                var text = "";
                var value = "";
                // Joins the checked items in list order, each followed by a comma, then trims the
                // trailing commas. Checked A (1) and C (3) give Text "A,C" and Value "1,3"; if
                // none are checked, both become empty strings.
                foreach (CheckBox checkBox in listBox.Items.Cast<CheckBox>().Where(c => c.IsChecked != null && c.IsChecked.Value)) {
                    text += ((TextBlock)checkBox.Content).Text + ",";
                    value += checkBox.Tag + ",";
                }
                
                text = text.TrimEnd(",".ToCharArray());
                value = value.TrimEnd(",".ToCharArray());

                Text = text;
                Value = value;
            }
            popup.IsOpen = false;

        }

        public ValueItemList Items {
            get { return (ValueItemList)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public delegate void SqlListRequestEventHandler(object sender, SqlExecuteEventArgs e);
        public event SqlListRequestEventHandler SqlListRequest {
            add { AddHandler(SqlListRequestEvent, value); }
            remove { RemoveHandler(SqlListRequestEvent, value); }
        }

        /// <summary>
        /// Returns a new instance in the default single mode with empty SQL.
        /// </summary>
        public XElement Create() {
            return new SqlListXElement();
        }

        #region ICreator Members

        public string TagName {
            get { return "SQLLIST"; }
        }

        /// <summary>
        /// LISTBOX selects single choice and MULTILIST multiple choice. If several SQL child nodes
        /// exist, the last one wins.
        /// </summary>
        public override void ParseXmlNode(XmlNode node) {
            var controlTypeNode = node.Attributes["ControlType"];
            if (controlTypeNode != null) {
                if (controlTypeNode.Value == "LISTBOX") {
                    listBox.SelectionMode = SelectionMode.Single;
                }
                else if(controlTypeNode.Value == "MULTILIST") {
                    listBox.SelectionMode = SelectionMode.Multiple;
                }
            }
            
            foreach (XmlNode child in node.ChildNodes) {
                if (child.LocalName == "SQL") {
                    this.sql = child.InnerText;
                }
            }
        }


        #endregion
    }

    /// <summary>
    /// Carries the SQL text and the list to fill for SqlListRequest; handlers answer by setting
    /// ResultXml or ListItems.
    /// </summary>
    public class SqlExecuteEventArgs : RoutedEventArgs {
        private string sql;

        private ValueItemList listItems;

        public SqlExecuteEventArgs(string sql, ValueItemList listItems, RoutedEvent routedEvent) : base(routedEvent) {
            this.sql = sql;
            this.listItems = listItems;
            if (listItems == null) {
                // A null list throws here, since the ResultXml setter loads into it.
                throw new Exception("listItems parameter can not be null");
            }
        }

        public string SQL { get { return sql; } }

        public ValueItemList ListItems {
            get {
                return listItems;
            }
            set {
                listItems = value;
            }
        }

        /// <summary>
        /// The getter always returns an empty string, and setting the property loads the given XML
        /// into ListItems.
        /// </summary>
        public string ResultXml {
            get {
                return string.Empty;
            }
            set {
                ListItems.LoadFromXml(value);
            }
        }
    }
}
