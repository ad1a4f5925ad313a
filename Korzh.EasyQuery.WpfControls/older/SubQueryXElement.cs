/*
 * Edits a subquery inside a popup that opens from a link, and keeps its saved form as a string in
 * Value. When the template is applied, AttachToVisualTree creates the subquery from ParentQuery
 * and loads it from Value. It then points both popup panels at that query and wires the buttons.
 * OK serializes the query back into Value, Cancel reloads the last committed Value, and Clear
 * empties the query in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;

namespace Korzh.EasyQuery.WpfControls
{
    //=============================================
    // SubQueryXElement part
    //=============================================

    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(Hyperlink))]
    [TemplatePart(Name = "PART_Popup",     Type = typeof(Popup))]
    public class SubQueryXElement : XElement, ICreator
    {
        private Hyperlink hyperlink;
        private Popup popup;
        /// <summary>
        /// The subquery being edited. It is rebuilt on every template application, so Value is the
        /// only state that outlives a re-template.
        /// </summary>
        private Query query;
        
        private QueryColumnsPanel queryColumnsPanel; 
        private QueryPanel queryPanel;

        private Button buttonOK, buttonClear, buttonCancel;

        static SubQueryXElement()
        {
           DefaultStyleKeyProperty.OverrideMetadata(typeof(SubQueryXElement), new FrameworkPropertyMetadata(typeof(SubQueryXElement)));
        }

        public SubQueryXElement() : base() { }
        
        /// <summary>
        /// This must be assigned before the template is applied, because AttachToVisualTree calls
        /// CreateSubQuery on it without a null check.
        /// </summary>
        public Query ParentQuery { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            // A fresh subquery is created here, so edits that were never committed with OK are
            // lost when the template is applied again.
            query = ParentQuery.CreateSubQuery();
            if (!string.IsNullOrEmpty(Value)) { 
                query.LoadFromString(Value);
            }

            //hyperlink
            hyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
            string header = query.QueryName;
            // An unnamed subquery shows the edit caption as its link text and is given the default
            // name, which then appears in the name box.
            if (string.IsNullOrEmpty(header))
            {
                header = QueryPanel.Texts.Get("SubQueryEditCaption");
                query.QueryName = QueryPanel.Texts.Get("SubQueryDefaultName");
            }
            if (hyperlink != null)
            {
                hyperlink.Inlines.Clear();
                hyperlink.Inlines.Add(header);
            }
            popup = GetTemplateChild("PART_Popup") as Popup;
            // The link opens the popup only when the template supplies both parts. Otherwise the
            // link just shows its text.
            if (hyperlink != null && popup != null) {
                hyperlink.Click += delegate(object o, RoutedEventArgs e) {
                    this.popup.OpenWithCaution();
                };
            }
            //end of hyperlink

            TextBox textBoxQueryName = GetTemplateChild("PART_TextBoxQueryName") as TextBox;
            // The template must supply PART_TextBoxQueryName, or this line throws.
            textBoxQueryName.Text = query.QueryName;

            //Title of the popup
            GroupBox groupBoxColumnsTitle = GetTemplateChild("PART_ColumnsTitle") as GroupBox;
            if (groupBoxColumnsTitle != null)
            {
                groupBoxColumnsTitle.Header = QueryPanel.Texts.Get("SubQueryColumnsCaption");
            }

            GroupBox groupBoxConditionsTitle = GetTemplateChild("PART_ConditionsTitle") as GroupBox;
            if (groupBoxConditionsTitle != null)
            {
                groupBoxConditionsTitle.Header = QueryPanel.Texts.Get("SubQueryConditionsCaption");
            }


            //Content of the popup
            queryColumnsPanel = GetTemplateChild("PART_QueryColumnsPanel") as QueryColumnsPanel;
            queryPanel = GetTemplateChild("PART_QueryPanel") as QueryPanel;
            if (queryColumnsPanel != null && queryPanel != null) {
                // Both panels share this one query instance. Column and condition edits therefore
                // land on the same object that OK serializes.
                queryColumnsPanel.Query = this.query;
                queryPanel.Query = this.query;

                //Optimization is here: to show only "small" version of the QueryPanel
                queryPanel.isInSubQuery = true;                
            }

            //OK button
            buttonOK = GetTemplateChild("PART_ButtonOK") as Button;
            if (buttonOK != null) {
                buttonOK.Content = QueryPanel.Texts.Get("ButtonTextOk");
                buttonOK.Click += delegate(object sender, RoutedEventArgs e)
                {
                    // The name is copied into the query first so that it is included in the string
                    // stored in Value.
                    query.QueryName = textBoxQueryName.Text;
                    this.Value = query.SaveToString();
                    this.popup.IsOpen = false;                    
                };
            }

            //Cancel button
            buttonCancel = GetTemplateChild("PART_ButtonCancel") as Button;
            if (buttonCancel != null)
            {
                buttonCancel.Content = QueryPanel.Texts.Get("ButtonTextCancel");
                buttonCancel.Click += delegate(object sender, RoutedEventArgs e)
                {
                    // Cancel reverts to the last committed Value. With nothing committed, the
                    // query is emptied and given the default name again. Either way the name box
                    // is resynced.
                    if (!string.IsNullOrEmpty(Value)) {
                        query.LoadFromString(Value);
                    }
                    else {
                        query.Clear();
                        query.QueryName = QueryPanel.Texts.Get("SubQueryDefaultName");
                    }
                    textBoxQueryName.Text = query.QueryName;
                    this.popup.IsOpen = false;
                };
            }

            //Clear button
            buttonClear = GetTemplateChild("PART_ButtonClear") as Button;
            if (buttonClear != null)
            {
                buttonClear.Content = QueryPanel.Texts.Get("ButtonTextClear");
                buttonClear.Click += delegate(object sender, RoutedEventArgs e)
                {
                    // Only the query is emptied. Value and the name box are untouched, so a Cancel
                    // afterwards restores the committed state.
                    query.Clear();                   
                };
            }
        }
        #region ICreator interface implementation

        /// <summary>
        /// The new element is unconfigured, and its ParentQuery must be set before its template is
        /// applied.
        /// </summary>
        public XElement Create() {  
            return  new SubQueryXElement();
        }

        public string TagName {
            get { return "SubQuery"; }
        }

        #endregion
    }
}
