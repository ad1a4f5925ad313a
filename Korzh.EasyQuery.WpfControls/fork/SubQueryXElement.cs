/*
 * A query-condition element that edits a nested query in a popup opened from its hyperlink. When
 * the template is applied, the inner Query is bound to the template's columns and conditions
 * panels and then loaded from the element's Value string, if one is stored. OK serializes the
 * query into Value, Cancel restores it from Value, and Clear empties it without closing the popup.
 * Model changes refresh both panels once they exist.
 */
namespace Korzh.EasyQuery.WpfControls {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Korzh.WpfControls;
    using System.Windows.Controls.Primitives;
    using Korzh.EasyQuery.Db;
    using Korzh.EasyQuery;

    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(Hyperlink))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    public class SubQueryXElement : XElement, ICreator {
        private Hyperlink hyperlink;
        private Popup popup;

        /// <summary>
        /// Owned by this element and handed by reference to both panels, so edits made in the popup
        /// change it directly.
        /// </summary>
        private Query query = new Query();
        private QueryColumnsPanel queryColumnsPanel;
        private QueryPanel queryPanel;
        private Button buttonOK;
        private Button buttonClear;
        private Button buttonCancel;

        static SubQueryXElement() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SubQueryXElement), new FrameworkPropertyMetadata(typeof(SubQueryXElement)));
        }

        public SubQueryXElement() : base() {
            // Model changes made through the query itself also refresh the panels.
            query.ModelChanged += (o, e) => RefreshPanels();
        }

        public DataModel Model {
            get { return query.Model; }
            set {
                query.Model = value;
                RefreshPanels();
            }
        }

        public Query Query {
            get { return query; }
        }

        private void RefreshPanels()
        {
            // Does nothing until both panels have been found in the template.
            if (queryColumnsPanel != null && queryPanel != null)
            {
                queryColumnsPanel.UpdateModelInfo();
                queryPanel.UpdateModelInfo();
            }
        }

        /// <summary>
        /// Copied to the query panel only when the template is applied, so it must be set before
        /// then to take effect.
        /// </summary>
        public DataModel.TableList UsedTables { get; set; }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            hyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
            // Skipped when the template has no PART_Hyperlink.
            if (hyperlink != null) {
                hyperlink.Inlines.Clear();
                hyperlink.Inlines.Add(QueryPanel.Texts.Get("SubQueryEditCaption"));
            }
            popup = GetTemplateChild("PART_Popup") as Popup;
            if (hyperlink != null && popup != null) {
                hyperlink.Click += (o, e) => {
                    popup.IsOpen = true;
                };
            }


            var queryColumnsTitle = GetTemplateChild("PART_ColumnsTitle") as System.Windows.Controls.GroupBox;
            if (queryColumnsTitle != null) {
                queryColumnsTitle.Header = QueryPanel.Texts.Get("SubQueryColumnsCaption");
            }

            var queryConditionsTite = GetTemplateChild("PART_ConditionsTitle") as System.Windows.Controls.GroupBox;
            if (queryConditionsTite != null) {
                queryConditionsTite.Header = QueryPanel.Texts.Get("SubQueryConditionsCaption");
            }

            queryColumnsPanel = GetTemplateChild("PART_QueryColumnsPanel") as QueryColumnsPanel;
            queryPanel = GetTemplateChild("PART_QueryPanel") as QueryPanel;

            // Both panels are required; if either one is missing, neither is bound to the query.
            if (queryColumnsPanel != null && queryPanel != null) {
                queryColumnsPanel.Query = query;
                queryPanel.isInSubQuery = true;
                queryPanel.UsedTables = UsedTables;
                queryPanel.Query = query;
                queryPanel.TableName = query.TableName;
            }

            buttonOK = GetTemplateChild("PART_ButtonOK") as Button;
            if (buttonOK != null) {
                buttonOK.Content = QueryPanel.Texts.Get("ButtonTextOk");
                buttonOK.Click += (o, e) => {
                    // Only OK stores the query; Cancel puts the inner query back to the stored one.
                    this.Value = query.SaveToString();
                    popup.IsOpen = false;
                };
            }

            buttonCancel = GetTemplateChild("PART_ButtonCancel") as Button;
            if (buttonCancel != null) {
                buttonCancel.Content = QueryPanel.Texts.Get("ButtonTextCancel");
                buttonCancel.Click += (o, e) => {
                    if (!string.IsNullOrEmpty(Value)) {
                        // Reloading the stored string discards edits made since the last OK; when
                        // nothing is stored, the query is emptied instead.
                        query.LoadFromString(Value);
                    }
                    else {
                        query.Clear();
                    }
                    popup.IsOpen = false;
                };
            }

            buttonClear = GetTemplateChild("PART_ButtonClear") as Button;
            if (buttonClear != null) {
                buttonClear.Content = QueryPanel.Texts.Get("ButtonTextClear");
                buttonClear.Click += (o, e) => {
                    // Clear leaves the popup open and does not change Value until OK is pressed.
                    query.Clear();
                };
            }

            // Loads the stored subquery after the panels are bound, so they show the loaded query.
            if (!string.IsNullOrEmpty(this.Value)) {
                query.LoadFromString(this.Value);
            }

        }

        #region ICreator Members

        /// <summary>
        /// Returns a new instance with its own empty query.
        /// </summary>
        public XElement Create() {
            return new SubQueryXElement();
        }

        public string TagName {
            get { return "SUBQUERY"; }
        }

        #endregion
    }
}
