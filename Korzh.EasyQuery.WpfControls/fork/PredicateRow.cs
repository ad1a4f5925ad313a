/*
 * Builds one WPF row of the query editor for a predicate: a numbered condition button, a title for
 * the root predicate, a drop-down for how its conditions are linked, and a trailing caption. The
 * constructor assembles these elements and indents nested predicates by level. A routed
 * ValueChanged handler either writes the chosen link type back to the predicate or, when editing
 * is off, only signals a change. Dispose detaches that handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

using Korzh.EasyQuery.WpfControls;
using Korzh.EasyQuery.Query;

using Korzh.WpfControls;

namespace Korzh.EasyQuery.WpfControls
{
    public class PredicateRow : XRow, IDisposable
    {
        /// <summary>
        /// Identifies the <see cref="Predicate"/> dependency property.
        /// </summary> 
        public static readonly DependencyProperty PredicateProperty;

        private ListXElement linkType;

        static PredicateRow()
        {
            // Points the default style key at this type, so WPF looks up a style keyed to
            // PredicateRow rather than the base row's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PredicateRow), new FrameworkPropertyMetadata(typeof(PredicateRow)));
            PredicateProperty = DependencyProperty.Register("Predicate", typeof(Predicate), typeof(PredicateRow));
           
        }

        public PredicateRow(int level, Predicate predicate)
          :this(level, predicate, EditModeKind.All)
        { }

        public PredicateRow(int level, Predicate predicate, EditModeKind mode)
        {
            EditMode = mode;

            this.Level = level;

            var cbutton = new ConditionButton(predicate, EditMode);
            // Nested predicates get a small gap after the button and an extra left indent of 40
            // per level, so level 2 adds 80. The root is flush left and gets 2 extra units of
            // bottom margin.
            if ((predicate != null) && (predicate != predicate.Query.Root))
            {
                cbutton.Margin = new Thickness(7, 0, 0, 0);
                this.Margin = new Thickness(this.Margin.Left + this.Level * 40, this.Margin.Top, this.Margin.Right,
                this.Margin.Bottom);
            }
            else
            {
                cbutton.Margin = new Thickness(0);
                this.Margin = new Thickness(0, this.Margin.Top, this.Margin.Right, this.Margin.Bottom + 2);
            }

            Predicate = predicate;

            // An empty number is shown as a single space, so the button still has some text.
            cbutton.Text = predicate.FullNum == "" ? " " : predicate.FullNum;
            this.Elements.Add(cbutton);

            if (predicate == predicate.Query.Root)
            {
                this.Elements.Add(new XElement() { Text = QueryPanel.Texts.Get("RootPredicateTitlePart1") });
            }

            // The visible text is the localized, lowercased name, while Value keeps the raw
            // linking string that OnValueChanged parses back. The item keys below match the cases
            // in GetLinkTypeText.
            linkType = new ListXElement() { Text = GetLinkTypeText(predicate.LinkingStr).ToLower(), Value = predicate.LinkingStr };
            linkType.Items.Add(new ValueItem("all", QueryPanel.Texts.Get("LinkTypeAll")));
            linkType.Items.Add(new ValueItem("not all", QueryPanel.Texts.Get("LinkTypeNotAll")));
            linkType.Items.Add(new ValueItem("any", QueryPanel.Texts.Get("LinkTypeAny")));
            linkType.Items.Add(new ValueItem("none", QueryPanel.Texts.Get("LinkTypeNone")));
            linkType.Tag = predicate;
            this.Elements.Add(linkType);

            var nextPart = new XElement() { Text = QueryPanel.Texts.Get("PredicateTitlePart2") };
            this.Elements.Add(nextPart);

            // ValueChanged is a routed event, so a change raised by any child element bubbles
            // through this row and reaches OnValueChanged.
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnValueChanged));
        }

        public EditModeKind EditMode
        {
            get;
            set;
        }

        private string GetLinkTypeText(string value)
        {
            // Matching ignores case through ToLower. Any other value returns a fixed English text
            // instead of a localized one.
            switch (value.ToLower())
            {
                case "all" :
                    return QueryPanel.Texts.Get("LinkTypeAll");
                case "not all" :
                    return QueryPanel.Texts.Get("LinkTypeNotAll");
                case "any":
                    return QueryPanel.Texts.Get("LinkTypeAny");
                case "none":
                    return QueryPanel.Texts.Get("LinkTypeNone");
            }

            return "unrecognized link type";
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            
            // Only the root predicate has its enabled check box collapsed. If the template has no
            // cbxEnabled part, nothing is changed.
            if (Predicate == Predicate.Query.Root)
            {                
                CheckBox cbxEnabled = GetTemplateChild("cbxEnabled") as CheckBox;
                if (cbxEnabled != null)
                {
                    cbxEnabled.Visibility = Visibility.Collapsed;
                }
            }

        }

        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            // With editing off, the new value is not applied and the predicate is only told it
            // changed. Otherwise the source element's Value string is parsed into the link type.
            if (EditMode == EditModeKind.None)
            {
                Predicate.Changed();
            }
            else
            {
                Predicate.Linking = Query.Condition.StrToLinkType(((XElement)e.OriginalSource).Value);
            }
        }

        public Predicate Predicate
        {
            get { return (Predicate)GetValue(PredicateProperty); }
            set { SetValue(PredicateProperty, value); }
        }

        public void Dispose()
        {
            if (XElement.ValueChangedEvent != null)
            {
                // A new delegate for the same method and instance compares equal, so this removes
                // the handler added in the constructor.
                this.RemoveHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnValueChanged));
            }
            handle.Dispose();
        }

        System.Runtime.InteropServices.SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

    }
}
