/*
 * Lets a user pick one or several values from a list whose items come from an SQL text, showing
 * them in a popup under a hyperlink button. LoadFromXmlReader takes the selection mode and SQL
 * from XML, and OnApplyTemplate builds the popup once the template supplies PART_HyperlinkButton.
 * A click on the button asks for items through the static SqlListRequest event and the parent
 * QueryPanel, then fills the list. Apply writes the chosen Text and Value back, comma-joined in
 * multiple mode. CustomListRequestEventArgs carries the SQL and the target list to request
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.ComponentModel;

namespace Korzh.EasyQuery.SilverlightControls
{
    [TemplatePart(Name = "PART_HyperlinkButton", Type = typeof(HyperlinkButton))]
    [DesignTimeVisible(false)]
    public class CustomListXElement : XElement, ICreator
    {
        const string delimiter = ",";

        /// <summary>
        /// Created only by AttachToVisualTree; the popup, grid, buttons and progress bar below stay
        /// null until the template is applied.
        /// </summary>
        HyperlinkButton hyperlinkButton;
        Popup popup;
        Grid grid;
        ListBox listBox = new ListBox { MinWidth = 120 };
        ProgressBar progressBar;
        Button buttonApply;
        Button buttonCancel;
        /// <summary>
        /// Set from the SQL child element in LoadFromXmlReader; stays empty if the XML has none.
        /// </summary>
        string sql = "";
        /// <summary>
        /// The item last clicked in single mode, so a second click on the same item applies it.
        /// </summary>
        object selectedItem;

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(
                "Items",
                typeof(ValueItemList),
                typeof(CustomListXElement),
                new PropertyMetadata(new ValueItemList()));

        public CustomListXElement()
        {
            DefaultStyleKey = typeof(CustomListXElement);
            // A fresh list per instance, so instances do not share the one list given as the
            // property's metadata default.
            Items = new ValueItemList();
        }

        private void RequestItems()
        {
            // The same Items object goes to every handler, so whichever handler fills it fills
            // this element's list.
            var args = new CustomListRequestEventArgs(sql, "SQL", Items);

            if (SqlListRequest != null)
            {
                SqlListRequest(this, args);
            }

            // Runs after the static event, not instead of it, so both the event subscribers and
            // the panel may answer one request.
            if (ParentRow != null)
            {
                var panel = ParentRow.ParentPanel as QueryPanel;
                if (panel != null)
                    panel.RequestList(sql, "SQL", Items);
            }
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            // Resets to single first, so the mode ends as multiple only if an attribute asks for
            // it; a later attribute overrides an earlier one.
            listBox.SelectionMode = SelectionMode.Single;
            while (reader.MoveToNextAttribute())
            {
                string attrName = reader.Name;
                string attrValue = reader.Value;

                if (string.Compare(attrName, "controlType", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    // The attribute name is matched ignoring case, but this value must match
                    // exactly.
                    if (attrValue == "MULTILIST")
                        listBox.SelectionMode = SelectionMode.Multiple;
                }
                else if (string.Compare(attrName, "multiselect", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    // Boolean.Parse throws on text other than true or false.
                    bool multiselect = Boolean.Parse(attrValue);
                    if (multiselect)
                        listBox.SelectionMode = SelectionMode.Multiple;
                    else
                        listBox.SelectionMode = SelectionMode.Single;
                }
            }
            // Returns from the attributes to the element, so ReadToDescendant searches its
            // children.
            reader.MoveToElement();

            if (reader.ReadToDescendant("SQL"))
            {
                sql = reader.ReadElementContentAsString();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            
            AttachToVisualTree();
        }

        private void AddProgressBar()
        {
            progressBar = new ProgressBar();
            progressBar.IsIndeterminate = true;
            progressBar.Visibility = Visibility.Collapsed;
            progressBar.Height = 30.0;
            progressBar.VerticalAlignment = VerticalAlignment.Center;
            progressBar.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Spans both rows and columns so it covers the buttons and the list while loading.
            progressBar.SetValue(Grid.ColumnSpanProperty, 2);
            progressBar.SetValue(Grid.RowSpanProperty, 2);
            progressBar.SetValue(Grid.ColumnProperty, 0);
            progressBar.SetValue(Grid.RowProperty, 0);
            grid.Children.Add(progressBar);
        }

        private void ShowProgressBar()
        {
            progressBar.Visibility = Visibility.Visible;
            // The buttons exist only in multiple mode, so in single mode only the bar changes.
            if (buttonApply != null && buttonCancel != null)
            {
                buttonApply.Visibility = Visibility.Collapsed;
                buttonCancel.Visibility = Visibility.Collapsed;
            }
        }

        private void HideProgressBar()
        {
            progressBar.Visibility = Visibility.Collapsed;
            if (buttonApply != null && buttonCancel != null)
            {
                buttonApply.Visibility = Visibility.Visible;
                buttonCancel.Visibility = Visibility.Visible;
            }
        }

        private void AttachToVisualTree()
        {
            hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;

            // Without the template part nothing is built, and the progress helpers must not be
            // called because progressBar stays null.
            if (hyperlinkButton == null)
                return;

            popup = new Popup();
            grid = new Grid { MinWidth = 240 };
            var border = new Border();
            border.BorderThickness = new Thickness(1.0);
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 240, 248, 255));
            border.Child = grid;

            grid.Background = new SolidColorBrush(Colors.LightGray);

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            // Row 0 holds Apply and Cancel in multiple mode; the list always sits in row 1 across
            // both columns.
            if (listBox.SelectionMode != SelectionMode.Single)
            {
                buttonApply = new Button { Margin = new Thickness(2, 2, 2, 2) };
                buttonApply.SetValue(Grid.RowProperty, 0);
                buttonApply.SetValue(Grid.ColumnProperty, 0);
                buttonApply.Click += (o, ev) => { Apply(); };
                buttonApply.Content = LocResources.Texts.Get("ButtonTextApply");
                buttonApply.Background = new SolidColorBrush(Colors.LightGray);
                grid.Children.Add(buttonApply);

                buttonCancel = new Button { Margin = new Thickness(2, 2, 2, 2) };
                buttonCancel.SetValue(Grid.RowProperty, 0);
                buttonCancel.SetValue(Grid.ColumnProperty, 1);
                buttonCancel.Click += (o, ev) => { popup.Close(); };
                buttonCancel.Content = LocResources.Texts.Get("ButtonTextCancel");
                buttonCancel.Background = new SolidColorBrush(Colors.LightGray);
                grid.Children.Add(buttonCancel);
            }

            listBox.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);
            listBox.SetValue(Grid.RowProperty, 1);
            listBox.SetValue(Grid.ColumnSpanProperty, 2);
            listBox.KeyDown += (o, ev) => { if (ev.Key == Key.Enter) Apply(); };
            
            if (listBox.SelectionMode == SelectionMode.Single)
            {
                // The first click on an item only records it; a second click on the same item
                // applies it. Clicking A records A, clicking B records B, clicking B again calls
                // Apply.
                listBox.MouseLeftButtonUp += (o, args) => 
                    {
                        if (listBox.SelectedItem == selectedItem)
                            Apply();
                        else
                            selectedItem = listBox.SelectedItem;
                    };
            }

            grid.Children.Add(listBox);
            popup.Child = border;
            hyperlinkButton.Click += (o, ev) =>
            {
                // Items are requested on each open, and FillItems runs at once for whatever the
                // list holds now; later changes refill it through Items_CollectionChanged.
                RequestItems();
                FillItems();

                var content = Application.Current.Host.Content;
                // The popup opens 20 pixels below the button's top-left corner in root
                // coordinates.
                var point = hyperlinkButton.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 20));
                // Keeps the list inside the host: with a host 600 high and the point at Y 100, the
                // list may be at most 450 high.
                listBox.MaxHeight = content.ActualHeight - point.Y - 50;
                listBox.MaxWidth = content.ActualWidth - point.X - 10;

                popup.HorizontalOffset = point.X;
                popup.VerticalOffset = point.Y;
                popup.Open();

                listBox.UpdateLayout();
                // After layout the measured width is frozen as both minimum and maximum, so later
                // refills do not resize the popup.
                listBox.MinWidth = listBox.MaxWidth = listBox.ActualWidth;

                if (listBox.SelectionMode == SelectionMode.Multiple)
                    listBox.Items.Cast<CheckBox>().ToList().ForEach(item => 
                        ((TextBlock) item.Content).MinWidth = listBox.MinWidth);
            };

            // Replaces an empty text, or the scalar placeholder, with the list placeholder.
            if (string.IsNullOrEmpty(Text) || Text == LocResources.Texts.Get("MsgEmptyScalarValue"))
            {
                Text = LocResources.Texts.Get("MsgEmptyListValue");
            }

            var textBinding = new Binding("Text") { Source = this};
            hyperlinkButton.SetBinding(ContentControl.ContentProperty, textBinding);
            var enabledBinding = new Binding("IsEnabled") { Source = this };
            hyperlinkButton.SetBinding(IsEnabledProperty, enabledBinding);

            AddProgressBar();
            // The handler is detached while clearing so the clear does not hide the progress bar
            // just shown; it is attached again so the first real change hides it and refills the
            // list.
            Items.CollectionChanged -= Items_CollectionChanged;
            Items.Clear();
            ShowProgressBar();

            Items.CollectionChanged += Items_CollectionChanged;
        }

        void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            HideProgressBar();

            FillItems();
        }

        private void FillItems()
        {
            if (listBox.SelectionMode == SelectionMode.Multiple)
            {
                // Value is split on commas; with Value "2,5" the items whose Value is "2" or "5"
                // start checked.
                var selItems = Value.Split(delimiter.ToCharArray());

                IList<CheckBox> checkBoxList = new ObservableCollection<CheckBox>();
                foreach (var item in Items)
                {
                    var itemBox = new CheckBox();
                    itemBox.Content = new TextBlock { Text = item.Text };
                    itemBox.Tag = item.Value;
                    // Each checkbox keeps its item's Value in Tag so Apply can rebuild the Value
                    // string.
                    itemBox.IsChecked = selItems.Contains(item.Value);

                    var checkbox = itemBox;
                    checkbox.Checked += checkBox_Checked;
                    checkbox.Unchecked += checkBox_Checked;

                    checkBoxList.Add(checkbox);
                }

                listBox.ItemsSource = checkBoxList;
            }
            else if (listBox.SelectionMode == SelectionMode.Single)
            {
                listBox.ItemsSource = Items;

                // Selects the first item whose Value equals the current Value, or nothing if none
                // matches.
                listBox.SelectedItem = Items.Where(item => item.Value == Value).FirstOrDefault();
            }
        }

        void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            // Moves focus to the element whenever a checkbox is checked or unchecked.
            Focus();
        }

        void MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            popup.Close();
        }

        private void Apply()
        {
            // In single mode with nothing selected, neither Text nor Value changes, but the popup
            // still closes.
            if (listBox.SelectionMode == SelectionMode.Single && listBox.SelectedItem != null)
            {
                Text = ((ValueItem)listBox.SelectedItem).Text;

                Value = ((ValueItem)listBox.SelectedItem).Value;
            }
            else if (listBox.SelectionMode == SelectionMode.Multiple)
            {
                var appliedText = "";
                var appliedValue = "";
                // Only checked boxes count, in list order.
                foreach (var checkbox in listBox.Items.Cast<CheckBox>().Where(c => c.IsChecked.GetValueOrDefault() && c.IsChecked.HasValue))
                {
                    appliedText += ((TextBlock)checkbox.Content).Text + ",";
                    appliedValue += checkbox.Tag + ",";
                }
                // Checked items A (1) and C (3) give Text "A,C" and Value "1,3"; with none checked
                // both become empty. TrimEnd removes every trailing comma, including one that ends
                // the last item's own text.
                appliedText = appliedText.TrimEnd(",".ToCharArray());
                appliedValue = appliedValue.TrimEnd(",".ToCharArray());
                Text = appliedText;
                Value = appliedValue;
            }
            popup.Close();
        }

        #region Events

        /// <summary>
        /// The list the popup shows; handlers fill it in response to RequestItems.
        /// </summary>
        public ValueItemList Items
        {
            get { return (ValueItemList)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        [Obsolete("Use QueryPanel.ListRequest event instead")]
        public delegate void SqlListRequestEventHandler(object sender, CustomListRequestEventArgs e);
        /// <summary>
        /// Static, so each instance raises it to the same subscribers, and the sender tells them
        /// which element asked.
        /// </summary>
        [Obsolete("Use QueryPanel.ListRequest event instead")]
        public static event SqlListRequestEventHandler SqlListRequest;

        #endregion

        #region ICreator Members

        /// <summary>
        /// The new instance has no SQL and single selection until LoadFromXmlReader sets them.
        /// </summary>
        public XElement Create()
        {
            return new CustomListXElement();
        }

        public string TagName
        {
            get
            {
                return "SqlList";
            }
        }
        #endregion
    }

    public class CustomListRequestEventArgs : RoutedEventArgs
    {
        string data;
        ValueItemList listItems;
        string listName;

        /// <summary>
        /// The fields are stored before the null check, but a null list still makes the constructor
        /// throw, so no instance exists without a list.
        /// </summary>
        public CustomListRequestEventArgs(string data,string listName, ValueItemList listItems)
        {
            this.data = data;
            this.listName = listName;
            this.listItems = listItems;

            if (listItems == null)
            {
                throw new NullReferenceException(LocResources.Texts.Get("errListItemsParemeter"));
            }
        }

        public string SQL { get { return data; } }

        /// <summary>
        /// The same text as SQL with surrounding whitespace removed.
        /// </summary>
        public string Data
        {
            get { return data.Trim(); }
        }

        public ValueItemList ListItems
        {
            get { return listItems; }
            set { listItems = value; }
        }

        public string ListName { get { return listName; } }

        /// <summary>
        /// Reading always returns an empty string; setting parses the XML into ListItems, which is
        /// the requesting element's Items when raised from RequestItems.
        /// </summary>
        public string ResultXml
        {
            get
            {
                return String.Empty;
            }
            set
            {
                ListItems.LoadFromXml(value);
            }
        }
    }
}
