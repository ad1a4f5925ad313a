/*
 * Builds one row of a query's predicate tree: a numbered condition button, a list for choosing the
 * link type (all, not all, any, none) and localized title text, indented by nesting level. The
 * root predicate gets extra leading title text, no indent and no enable checkbox. Value changes
 * from any element in the row bubble up to one handler. That handler writes the chosen link type
 * back into the predicate, or, in EditMode None, signals the condition as changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Korzh.EasyQuery.WpfControls
{
	public class PredicateRow :  XRow
	{
        /// <summary>
        /// Link-type selector; its Tag holds the predicate, and its Value carries the raw linking
        /// string that OnValueChanged converts back.
        /// </summary>
        private ListXElement linkType;

        #region Static consts and methods
        /// <summary>
        /// Backing store for the Predicate property, which OnApplyTemplate and OnValueChanged read.
        /// </summary>
        public static readonly DependencyProperty PredicateProperty = DependencyProperty.Register("Predicate", typeof(Predicate), typeof(PredicateRow));
        static PredicateRow()
        {
            // Makes the row look up a default style keyed by its own type instead of using the one
            // for XRow.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PredicateRow), new FrameworkPropertyMetadata(typeof(PredicateRow)));
        }
        #endregion

        #region Public properties
        public EditModeKind EditMode { get; set; }
        #endregion

        public PredicateRow(int level, Predicate predicate, EditModeKind mode)
        {
            EditMode = mode;
            this.Level = level;
            var linking = new ConditionButton(predicate, EditMode);
            // Nested predicates are indented 40 units per level; for example, level 2 adds 80 to
            // the left margin. The root keeps a zero left margin and gets 2 extra units below it.
            if (predicate != predicate.Query.Root)
            {
                linking.Margin = new Thickness(7, 0, 0, 0);
                this.Margin = new Thickness(Margin.Left + Level * 40, Margin.Top, Margin.Right, Margin.Bottom); //this is an indent
            }
            else
            {
                linking.Margin = new Thickness(0, 0, 0, 0);
                this.Margin = new Thickness(0, Margin.Top, Margin.Right, Margin.Bottom + 2); //this is an indent
            }
            this.Predicate = predicate;
            // An empty FullNum is shown as a single space, so the button always gets non-empty
            // text.
            linking.Text = predicate.FullNum == "" ?  " " : predicate.FullNum;
            Elements.Add(linking);
            if (predicate == predicate.Query.Root)
            {
                XElement toolbar = new XElement() { Text = QueryPanel.Texts.Get("RootPredicateTitlePart1") };
                Elements.Add(toolbar);
            }

            // Text shows the localized, lower-cased label of the current linking, while Value
            // keeps the raw string.
            linkType = new ListXElement() { Text = GetLinkTypeText(predicate.LinkingStr).ToLower(), Value = predicate.LinkingStr};
            linkType.Items.Add(new ValueItem("all", QueryPanel.Texts.Get("LinkTypeAll")));
            linkType.Items.Add(new ValueItem("not all", QueryPanel.Texts.Get("LinkTypeNotAll")));
            linkType.Items.Add(new ValueItem("any", QueryPanel.Texts.Get("LinkTypeAny")));
            linkType.Items.Add(new ValueItem("none", QueryPanel.Texts.Get("LinkTypeNone")));
            linkType.Tag = predicate;
            Elements.Add(linkType);

            XElement predicateTitle2 = new XElement() {Text = QueryPanel.Texts.Get("PredicateTitlePart2")};
            Elements.Add(predicateTitle2);

            // PredicateRow EVENTS: value changes of the row's elements bubble up to this handler
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnValueChanged));
        }
        /// <summary>
        /// Maps a linking string, case-insensitively, to its localized label; both "not all" and
        /// "notall" give the same label, and any other input yields a fixed placeholder string.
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
            }
            return "unrecognized link type";
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Only the root row hides the template's enable checkbox, and only if the template has
            // one; Collapsed also removes it from layout.
            if (this.Predicate == this.Predicate.Query.Root)
            {
                var cbxEnabled = GetTemplateChild("cbxEnabled") as CheckBox;
                if (cbxEnabled != null)
                {
                    cbxEnabled.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Handles ValueChanged bubbling from any child element. With EditMode None the predicate
        /// is cast to Condition and told it changed. Otherwise the originating element's Value is
        /// parsed as a link type, so any element in the row that raises ValueChanged must carry a
        /// link-type string.
        /// </summary>
        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (EditMode == EditModeKind.None)
            {
                ((Condition)Predicate).Changed();
            }
            else
            {
                Predicate.Linking = Condition.StrToLinkType(((XElement)e.OriginalSource).Value);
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
}
