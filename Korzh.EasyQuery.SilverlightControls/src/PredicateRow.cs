/*
 * Builds one row of the condition tree for a predicate group. The row holds a numbered condition
 * button, an extra title phrase for the root only, a drop-down choosing how the group's conditions
 * are linked (all, not all, any, none) and a closing phrase. Rows are indented by nesting level,
 * and the root row also hides the template's enable check box. Link-type changes are written back
 * to the Predicate, or only raise its change notice when the row is in the no-edit mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using Korzh.EasyQuery.Silverlight;

namespace Korzh.EasyQuery.SilverlightControls {
    [DesignTimeVisible(false)]
    public class PredicateRow : XRow {

        /// <summary>
        /// Defaults to full editing.
        /// </summary>
        public PredicateRow(int level, Predicate predicate)
            : this(level, predicate, QueryPanel.EditModeKind.All) {
        }
        public QueryPanel.EditModeKind EditMode { get; set; }
        
        public PredicateRow(int level, Predicate predicate, QueryPanel.EditModeKind mode) {
            EditMode = mode;

            base.DefaultStyleKey = typeof(PredicateRow);
            this.Level = level;
            var condititonButton = new ConditionButton(predicate, EditMode);
            // Non-root rows are shifted right by 40 units per level on top of the current left
            // margin; for example, level 2 adds 80.
            if (predicate != predicate.Query.Root) {
                this.Margin = new Thickness(Margin.Left + (this.Level * 40), Margin.Top, Margin.Right, Margin.Bottom);
            }
            this.Predicate = predicate;
            // An empty number is replaced by a single space, so the button still has content.
            condititonButton.Text = predicate.FullNum == "" ? " " : predicate.FullNum;

            Elements.Add(condititonButton);

            if (predicate == predicate.Query.Root) {
                Elements.Add(new XElement() { Text = LocResources.Texts.Get("RootPredicateTitlePart1") });
            } 
            // The displayed label is lowercased so that it reads as part of the sentence. The item
            // values match the cases recognized by GetLinkTypeText.
            ListXElement linkTypeElem = new ListXElement(true) { Text = this.GetLinkTypeText(predicate.LinkingStr).ToLower(), Value = predicate.LinkingStr };
            linkTypeElem.Items.Add(new ValueItem("all", LocResources.Texts.Get("LinkTypeAll")));
            linkTypeElem.Items.Add(new ValueItem("not all", LocResources.Texts.Get("LinkTypeNotAll")));
            linkTypeElem.Items.Add(new ValueItem("any", LocResources.Texts.Get("LinkTypeAny")));
            linkTypeElem.Items.Add(new ValueItem("none", LocResources.Texts.Get("LinkTypeNone")));
            linkTypeElem.ValueChanged += new ValueChangedHandler((string newValue, string newText) => {
                // With EditMode None the linking is left unchanged, and the predicate is only told
                // that it changed.
                if (EditMode == QueryPanel.EditModeKind.None) {
                    Predicate.Changed();
                } else {
                    Predicate.Linking = Condition.StrToLinkType(newValue);
                }                
            });
            linkTypeElem.Tag = predicate;
            Elements.Add(linkTypeElem);

            XElement text3 = new XElement() { Text = LocResources.Texts.Get("PredicateTitlePart2") };
            Elements.Add(text3);

            SetParentForXElements();
        }

        /// <summary>
        /// Maps a linking string, compared case-insensitively, to its localized label. Unknown
        /// strings yield a fixed English text, and a null value would throw on ToLower.
        /// </summary>
        private string GetLinkTypeText(string value) {
            switch (value.ToLower()) {
                case "all":
                    return LocResources.Texts.Get("LinkTypeAll");
                case "not all":
                    return LocResources.Texts.Get("LinkTypeNotAll");
                case "any":
                    return LocResources.Texts.Get("LinkTypeAny");
                case "none":
                    return LocResources.Texts.Get("LinkTypeNone");
                default:
                    return "unrecognized link type";
            }
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            // Predicate must already be set when the template applies, which both constructors
            // ensure.
            if (this.Predicate == this.Predicate.Query.Root) {
                var textEnabled = GetTemplateChild("cbxEnabled") as CheckBox;
                if (textEnabled != null) {
                    textEnabled.Visibility = Visibility.Collapsed;
                }
            }
        }

        public Predicate Predicate {
            get;
            set;
        }

    }
}
