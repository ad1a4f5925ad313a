/*
 * Builds the controls that render a query as clickable text. An XRow is a horizontal run of
 * XElements, indented by its Level, and each XElement subclass edits one value. Elements report
 * edits by raising the bubbling ValueChanged routed event from their Value setter. The owning row
 * catches that event and uses its OriginalSource to decide what to update in the underlying
 * Predicate. Elements are produced from tag names through XElement.Create, which consults a static
 * registry of ICreator instances. The sub-query and date elements wire up their popups and buttons
 * in OnApplyTemplate, so they only respond once their template has been applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Observable, so any UI bound to XPanel.Rows is notified when rows are added or removed.
    /// </summary>
    public class XRowList : ObservableCollection<XRow>
    {
        public XRowList()
            : base()
        {
        }
    }

    public class XRow : Control
    {
        public static readonly DependencyProperty ElementsProperty;

        public static readonly DependencyProperty LevelProperty;

        static XRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                     typeof(XRow),
                     new FrameworkPropertyMetadata(typeof(XRow)));

            ElementsProperty = DependencyProperty.Register("Elements", typeof(XElementList), typeof(XRow));

            LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(XRow));

        }

        public XRow()
            : this(0)
        {
        }


        /// <summary>
        /// Adds Level * XPanel.VisualOffsetPerLevel to the current left margin: Level 2 adds 80
        /// device-independent units, Level 0 adds nothing. Each row gets its own empty Elements
        /// list.
        /// </summary>
        public XRow(int level)
        {
            this.Level = level;
            this.Elements = new XElementList();
            this.Margin = new
                Thickness(Margin.Left + Level * XPanel.VisualOffsetPerLevel, Margin.Top, Margin.Right, Margin.Bottom);
        }

        public XElementList Elements
        {
            get
            {
                return (XElementList)GetValue(ElementsProperty);
            }
            set
            {
                SetValue(ElementsProperty, value);
            }
        }

        public int Level
        {
            get
            {
                return (int)GetValue(LevelProperty);
            }
            set
            {
                SetValue(LevelProperty, value);
            }
        }
    }

    /// <summary>
    /// Base for every piece of a row; a plain XElement only displays Text, which is how
    /// PredicateRow uses it for static captions.
    /// </summary>
    public class XElement : Control
    {
        /// <summary>
        /// Maps a tag name to the factory that builds its element. It is shared process-wide and
        /// filled through Register.
        /// </summary>
        private static Dictionary<string, ICreator> _creators = new Dictionary<string, ICreator>();

        public static readonly DependencyProperty TextProperty;

        public static readonly DependencyProperty ValueProperty;

        public static readonly RoutedEvent ValueChangedEvent;

        public static readonly DependencyProperty SubTypeProperty;



        public static string EmptyText
        {
            get;
            set;
        }

        static XElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
               typeof(XElement),
                new FrameworkPropertyMetadata(typeof(XElement)));

            TextProperty =
                DependencyProperty.Register("Text", typeof(string), typeof(XElement));

            ValueProperty =
                 DependencyProperty.Register("Value", typeof(string), typeof(XElement));

            ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(XElement));

            SubTypeProperty = DependencyProperty.Register("SubType", typeof(string), typeof(XElement), new PropertyMetadata(""));
        }

        /// <summary>
        /// Does nothing here; subclasses override it to read their Value and Text from a saved XML
        /// node.
        /// </summary>
        public virtual void ParseXmlNode(XmlNode node)
        {
        }

        /// <summary>
        /// A second creator with the same TagName replaces the first. DateXElement and
        /// DateEditXElement both use DateTime, so the later of the two Register calls decides which
        /// one Create returns.
        /// </summary>
        public static void Register(ICreator creator)
        {
            _creators[creator.TagName] = creator;
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                // Null or empty text is replaced by the placeholder, so an element never renders
                // blank. Writes that go straight through SetValue or a binding skip this
                // substitution.
                SetValue(TextProperty, string.IsNullOrEmpty(value) ? "[click here]" : value);
            }
        }

        public string Value
        {
            get
            {
                return (string)GetValue(ValueProperty);
            }
            set
            {
                // The event is raised on every assignment made through this property, even when
                // the value is unchanged, and bubbles up to the containing row. Setting
                // ValueProperty directly does not raise it, because the property is registered
                // without a change callback.
                SetValue(ValueProperty, value);
                this.RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));

            }
        }
        /// <summary>
        /// This is optional (depending on what children of XElement are using for inner storage). 
        /// </summary>
        public string Data { set; get; }

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            XElement ctl = (XElement)d;

            ctl.RaiseEvent(new RoutedEventArgs(ValueChangedEvent, ctl));

        }

        /// <summary>
        /// Checks run in a fixed order. Any tag containing sql, in any letter case, yields a
        /// ListXElement before the registry is consulted, so a registered tag like SqlList never
        /// reaches its creator. A registered tag comes next, matched case-sensitively, and every
        /// other tag becomes an EditXElement.
        /// </summary>
        public static XElement Create(string tagName)
        {
            if (tagName.ToLower().Contains("sql"))
            {
                return new ListXElement();
            }
            if (_creators.ContainsKey(tagName))
            {
                ICreator creator = _creators[tagName];
                return creator.Create();
            }

            return new EditXElement();
        }

        public string SubType
        {
            get
            {
                return (string)GetValue(SubTypeProperty);
            }
            set
            {
                SetValue(SubTypeProperty, value);
            }
        }
    }

    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(System.Windows.Documents.Hyperlink))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(System.Windows.Controls.Primitives.Popup))]
    public class SubQueryXElement : XElement, ICreator
    {
        static SubQueryXElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
               typeof(SubQueryXElement),
                new FrameworkPropertyMetadata(typeof(SubQueryXElement)));
        }

        System.Windows.Documents.Hyperlink hyperlink;
        System.Windows.Controls.Primitives.Popup popup;
        
        Query query;

        QueryColumnsPanel queryColumnsPanel;
        QueryPanel queryPanel;
        Button buttonOK;
        Button buttonClear;
        Button buttonCancel;


        public SubQueryXElement()
            : base()
        {

        }

        /// <summary>
        /// Must be set before the template is applied, because AttachToVisualTree calls
        /// CreateSubQuery on it.
        /// </summary>
        public Query ParentQuery { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        /// <summary>
        /// Each template application creates a fresh sub-query from ParentQuery and loads any saved
        /// Value into it, so the editor starts from the last committed state.
        /// </summary>
        void AttachToVisualTree()
        {
            query = ParentQuery.CreateSubQuery();
            if (!string.IsNullOrEmpty(Value))
            {
                query.LoadFromString(Value);
            }

            hyperlink = this.GetTemplateChild("PART_Hyperlink") as System.Windows.Documents.Hyperlink;

            var queryName = query.QueryName;
            // With no saved name, the link shows the generic edit caption while the query itself
            // gets the default name, which the name box and a later save then use.
            if (string.IsNullOrEmpty(queryName))
            {
                queryName = QueryPanel.Texts.Get("SubQueryEditCaption");
                query.QueryName = QueryPanel.Texts.Get("SubQueryDefaultName");
            }
            if (hyperlink != null)
            {
                hyperlink.Inlines.Clear();
                hyperlink.Inlines.Add(queryName);
            }

            popup = this.GetTemplateChild("PART_Popup") as System.Windows.Controls.Primitives.Popup;

            if (hyperlink != null && popup != null)
            {
                hyperlink.Click += (o, e) => { popup.OpenWithCaution(); };
            }

            // The template has to provide this text box: its Text is assigned here without a
            // check, and the OK and Cancel handlers read it again.
            var textBoxQueryName = this.GetTemplateChild("PART_TextBoxQueryName") as TextBox;
            textBoxQueryName.Text = query.QueryName;
            
            var columnsTitle = this.GetTemplateChild("PART_ColumnsTitle") as GroupBox;
            if (columnsTitle != null)
            {
                columnsTitle.Header = QueryPanel.Texts.Get("SubQueryColumnsCaption");
            }

            var conditionsTitle = this.GetTemplateChild("PART_ConditionsTitle") as GroupBox;
            if (conditionsTitle != null)
            {
                conditionsTitle.Header = QueryPanel.Texts.Get("SubQueryConditionsCaption");
            }

            queryColumnsPanel = this.GetTemplateChild("PART_QueryColumnsPanel") as QueryColumnsPanel;
            queryPanel = this.GetTemplateChild("PART_QueryPanel") as QueryPanel;

            // Both panels share the same query object, so edits in either are seen by the other
            // and by the OK handler.
            if (queryColumnsPanel != null && queryPanel != null)
            {
                queryColumnsPanel.Query = query;
                queryPanel.Query = query;
                queryPanel.isInSubQuery = true;
            }

            buttonOK = this.GetTemplateChild("PART_ButtonOK") as Button;
            if (buttonOK != null)
            {
                buttonOK.Content = QueryPanel.Texts.Get("ButtonTextOk");
                // Commits the edit: the typed name goes into the query, and the query is
                // serialized into Value, which raises ValueChanged for the row. Then the popup
                // closes.
                buttonOK.Click += (o, e) =>
                {
                    query.QueryName = textBoxQueryName.Text;
                    this.Value = query.SaveToString();
                    popup.IsOpen = false;
                };
            }

           buttonCancel = this.GetTemplateChild("PART_ButtonCancel") as Button;
            if (buttonCancel != null)
            {
                buttonCancel.Content = QueryPanel.Texts.Get("ButtonTextCancel");
                // Discards edits by reloading the query from the last committed Value. With
                // nothing committed, it falls back to an empty query with the default name.
                buttonCancel.Click += (o, e) =>
                {
                    if (!string.IsNullOrEmpty(Value))
                    {
                        query.LoadFromString(Value);
                    }
                    else
                    {
                        query.Clear();
                        query.QueryName = QueryPanel.Texts.Get("SubQueryDefaultName");
                    }
                    textBoxQueryName.Text = query.QueryName;
                    popup.IsOpen = false;
                };
            }

            buttonClear = this.GetTemplateChild("PART_ButtonClear") as Button;
            if (buttonClear != null)
            {
                buttonClear.Content = QueryPanel.Texts.Get("ButtonTextClear");
                // Only empties the query in memory. Value keeps the old content until OK, so
                // Cancel can still restore it.
                buttonClear.Click += (o, e) =>
                {
                    query.Clear();
                };
            }
        }

        public XElement Create()
        {
            return new SubQueryXElement();
        }

        public string TagName
        {
            get { return "SubQuery"; }
        }
    }

    /// <summary>
    /// One header row of a condition group: a numbered condition button, a title for the root, a
    /// list for choosing how the child conditions are linked, and a closing caption.
    /// </summary>
    public class PredicateRow : XRow
    {
        private ListXElement linkType;

        public static readonly DependencyProperty PredicateProperty;

        static PredicateRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(PredicateRow),
                new FrameworkPropertyMetadata(typeof(PredicateRow)));

            PredicateProperty = DependencyProperty.Register("Predicate", typeof(Predicate), typeof(PredicateRow));

        }

        public EditModeKind EditMode { get; set; }

        /// <summary>
        /// Calls base() with level 0, so the indentation is applied further down, after Level is
        /// set.
        /// </summary>
        public PredicateRow(int level, Predicate predicate, EditModeKind mode)
            : base()
        {
            EditMode = mode;
            this.Level = level;

            //Add ConditionButton
            ConditionButton conditionButton = new ConditionButton(predicate, EditMode);
            // Nested predicates get the level indent plus a 7-unit gap before the button. The root
            // row is pinned to the left edge and gets 2 extra units of bottom margin.
            if (predicate != predicate.Query.Root)
            {
                conditionButton.Margin = new Thickness(7, 0, 0, 0);
                this.Margin = new
                    Thickness(Margin.Left + Level * XPanel.VisualOffsetPerLevel, Margin.Top, Margin.Right, Margin.Bottom);
            }
            else
            {
                conditionButton.Margin = new Thickness(0);
                this.Margin = new Thickness(0, Margin.Top, Margin.Right, Margin.Bottom + 2);

            }

            Predicate = predicate;

            // An empty FullNum becomes a single space, because the Text setter would otherwise
            // turn the empty string into the placeholder.
            conditionButton.Text = (predicate.FullNum == "") ? " " : predicate.FullNum;
            this.Elements.Add(conditionButton);

            //Add Title
            if (predicate == predicate.Query.Root)
            {
                this.Elements.Add(new XElement() { Text = QueryPanel.Texts.Get("RootPredicateTitlePart1") });
            }

            //Add linktype

            linkType = new ListXElement() { Text = GetLinkTypeText(predicate.LinkingStr).ToLower(), Value = predicate.LinkingStr };
            // The item values all, not all, any and none are the strings OnValueChanged hands to
            // Condition.StrToLinkType. The displayed text starts as the lower-cased caption for
            // the predicate's current LinkingStr.
            linkType.Items.Add(new ValueItem("all", QueryPanel.Texts.Get("LinkTypeAll")));
            linkType.Items.Add(new ValueItem("not all", QueryPanel.Texts.Get("LinkTypeNotAll")));
            linkType.Items.Add(new ValueItem("any", QueryPanel.Texts.Get("LinkTypeAny")));
            linkType.Items.Add(new ValueItem("none", QueryPanel.Texts.Get("LinkTypeNone")));

            linkType.Tag = predicate;
            this.Elements.Add(linkType);

            //Add Title
            XElement xel = new XElement() { Text = QueryPanel.Texts.Get("PredicateTitlePart2") };
            this.Elements.Add(xel);

            //Add EventHandler - OnValueChanged
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnValueChanged));

        }

        /// <summary>
        /// Matching ignores case and accepts both not all and notall; a LinkingStr of Any returns
        /// the LinkTypeAny caption. Any other value returns fixed English text instead of throwing.
        /// </summary>
        private string GetLinkTypeText(string value)
        {
            switch (value.ToLower())
            {
                case "all":
                    return QueryPanel.Texts.Get("LinkTypeAll");
                case "not all":
                case "notall":
                    return QueryPanel.Texts.Get("LinkTypeNotAll");
                case "any":
                    return QueryPanel.Texts.Get("LinkTypeAny");
                case "none":
                    return QueryPanel.Texts.Get("LinkTypeNone");
                default:
                    {
                        return "unrecognized link type";
                    }
            }
        }

        /// <summary>
        /// The root predicate cannot be switched off, so its enable check box is collapsed when the
        /// template supplies one.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            CheckBox checkbox = GetTemplateChild("cbxEnabled") as CheckBox;
            if (this.Predicate == this.Predicate.Query.Root)
            {
                if (checkbox != null)
                {
                    checkbox.Visibility = System.Windows.Visibility.Collapsed;
                }

            }
        }

        /// <summary>
        /// Every ValueChanged bubbling out of the row's elements arrives here. In EditModeKind.None
        /// the predicate is only notified of a change. Otherwise the originating element's Value is
        /// converted to a link type and stored on the predicate.
        /// </summary>
        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (this.EditMode == EditModeKind.None)
            {
                this.Predicate.Changed();
            }
            else
            {
                this.Predicate.Linking = Condition.StrToLinkType(((XElement)e.OriginalSource).Value);
            }
        }

        public Predicate Predicate
        {
            get
            {
                return (Predicate)GetValue(PredicateProperty);
            }
            set
            {
                SetValue(PredicateProperty, value);
            }
        }

    }

    /// <summary>
    /// Simple DateTimeControl based on linked textblock
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    public class DateXElement : XElement, ICreator
    {
        /// <summary>
        /// These template parts are looked up in AttachToVisualTree; unless all four are found, the
        /// element stays inert.
        /// </summary>
        Calendar calendar;
        TextBlock linkText;
        Popup popup;
        System.Windows.Documents.Hyperlink hyperlink;

        static DateXElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
               typeof(DateXElement),
                new FrameworkPropertyMetadata(typeof(DateXElement)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        void AttachToVisualTree()
        {

            hyperlink = this.GetTemplateChild("PART_Hyperlink") as System.Windows.Documents.Hyperlink;
            linkText = this.GetTemplateChild("PART_LinkText") as TextBlock;
            popup = this.GetTemplateChild("PART_CalendarPopup") as Popup;
            calendar = this.GetTemplateChild("PART_Calendar") as Calendar;

            if (hyperlink == null || linkText == null || popup == null || calendar == null)
            {
                return;
            }

            // The link shows this element's Text and follows its IsEnabled, so a disabled element
            // cannot open the calendar.
            var bindtb = new Binding("Text");
            bindtb.Source = this;
            linkText.SetBinding(TextBlock.TextProperty, bindtb);

            var bindhl = new Binding("IsEnabled");
            bindhl.Source = this;
            hyperlink.SetBinding(IsEnabledProperty, bindhl);

            hyperlink.Click += new RoutedEventHandler(hyperlink_Click);
            calendar.SelectedDatesChanged += new EventHandler<SelectionChangedEventArgs>(calendar_SelectedDatesChanged);

        }

        /// <summary>
        /// A cleared selection is ignored. Otherwise the popup closes, Text gets the current
        /// culture's short date for display, and Value gets a zero-padded year-month-day string.
        /// Text is written first, so handlers reacting to ValueChanged already see the new caption.
        /// </summary>
        void calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (calendar.SelectedDate == null)
            {
                return;
            }
            popup.IsOpen = false;
            this.Text = calendar.SelectedDate.Value.ToShortDateString();
            this.Value = calendar.SelectedDate.Value.ToString("yyyy-MM-dd");
        }

        void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            popup.OpenWithCaution();
        }

        public XElement Create()
        {
            return new DateXElement();
        }

        public string TagName
        {
            get { return "DateTime"; }
        }

        /// <summary>
        /// A Value attribute, when present, is assigned through the property and so raises
        /// ValueChanged. Non-empty inner text replaces the caption.
        /// </summary>
        public override void ParseXmlNode(XmlNode node)
        {
            XmlAttribute attr = node.Attributes["Value"];
            if (attr != null)
            {
                this.Value = node.Attributes["Value"].Value;
            }

            if (node.InnerText != "")
            {
                this.Text = node.InnerText;
            }
        }

    }

    /// <summary>
    /// Edits a date by typing or picking it in a DatePicker inside a popup. The popup, picker and
    /// hyperlink are built in code and placed inside the template's PART_TextBlock.
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    public class DateEditXElement : XElement, ICreator
    {

        TextBlock textBlock;
        DatePicker datePicker;
        Popup popup;
        System.Windows.Documents.Hyperlink hyperlink;

        static DateEditXElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
               typeof(DateEditXElement),
                new FrameworkPropertyMetadata(typeof(DateEditXElement)));
        }

        public string DateFormat { get; set; }
        /// <summary>
        /// Culture used to parse text typed into the picker; it is captured from the current thread
        /// when the template is applied.
        /// </summary>
        IFormatProvider _formatProvider;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
            this.DateFormat = "d";
            _formatProvider = System.Threading.Thread.CurrentThread.CurrentCulture;

        }

        /// <summary>
        /// Does nothing when the template lacks PART_TextBlock, leaving the picker, popup and
        /// hyperlink null.
        /// </summary>
        void AttachToVisualTree()
        {
            textBlock = this.GetTemplateChild("PART_TextBlock") as TextBlock;
            if (textBlock != null)
            {
                datePicker = new System.Windows.Controls.DatePicker();
                datePicker.PreviewKeyDown += new KeyEventHandler(OnTextBoxKeyDown);

                // StaysOpen false closes the popup on a click outside it. The Closed handler then
                // also closes the picker's calendar drop-down.
                popup = new Popup
                {
                    Child = datePicker,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                    PlacementTarget = textBlock,
                    StaysOpen = false
                };

                popup.Closed += (o, e) =>
                {
                    if (datePicker.IsDropDownOpen) datePicker.IsDropDownOpen = false;
                };

                // Closing the calendar commits the picked date and hides the popup.
                datePicker.CalendarClosed += (o, e) =>
                {
                    SetDatePickerValue();
                    popup.IsOpen = false;
                };

                hyperlink = new System.Windows.Documents.Hyperlink();
                hyperlink.Click += new RoutedEventHandler(OnHyperlinkClick);

                var linkText = new TextBlock();
                var bindtb = new Binding("Text");
                bindtb.Source = this;
                bindtb.StringFormat = DateFormat;
                linkText.SetBinding(TextBlock.TextProperty, bindtb);

                var bindhl = new Binding("IsEnabled");
                bindhl.Source = this;
                hyperlink.SetBinding(IsEnabledProperty, bindhl);

                hyperlink.Inlines.Add(linkText);
                // The popup is placed inline ahead of the link and is positioned relative to the
                // text block.
                this.textBlock.Inlines.Add(popup);
                this.textBlock.Inlines.Add(hyperlink);
            }
        }

        /// <summary>
        /// Enter commits the typed text only when it parses as a date in the captured culture. Text
        /// that does not parse leaves the popup open and Text and Value untouched.
        /// </summary>
        void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            DateTime newDate;

            if (e.Key ==  Key.Return && DateTime.TryParse(datePicker.Text, _formatProvider, System.Globalization.DateTimeStyles.AssumeLocal, out newDate))
            {
                datePicker.SelectedDate = newDate; 
                SetDatePickerValue();
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// With no selected date nothing is written. Text is set before Value, so ValueChanged
        /// listeners see the matching caption.
        /// </summary>
        void SetDatePickerValue()
        {
            if (datePicker.SelectedDate != null)
            {
                this.Text = datePicker.SelectedDate.Value.ToShortDateString();
                this.Value = datePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// Seeds the picker with the current caption, opens its drop-down at once and focuses it,
        /// so Enter reaches OnTextBoxKeyDown.
        /// </summary>
        void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            popup.OpenWithCaution();
            datePicker.Text = Text;
            datePicker.IsDropDownOpen = true;
            datePicker.Focus();
        }

        public XElement Create()
        {
            return new DateEditXElement();
        }

        public string TagName
        {
            get { return "DateTime"; }
        }

        public override void ParseXmlNode(XmlNode node)
        {
            XmlAttribute attr = node.Attributes["Value"];
            if (attr != null)
            {
                this.Value = node.Attributes["Value"].Value;
            }

            if (node.InnerText != "")
            {
                this.Text = node.InnerText;
            }
        }

    }
}
