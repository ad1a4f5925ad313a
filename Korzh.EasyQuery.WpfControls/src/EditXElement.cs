using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Free text value (or column caption) edited in a text box that pops up over the link
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    public class EditXElement : XElement
    {
        TextBlock textBlock;
        TextBox textBox;
        Popup popup;
        System.Windows.Documents.Hyperlink hyperlink;
        bool cancelled;

        static EditXElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
               typeof(EditXElement),
                new FrameworkPropertyMetadata(typeof(EditXElement)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        void AttachToVisualTree()
        {
            textBlock = this.GetTemplateChild("PART_TextBlock") as TextBlock;
            if (textBlock != null)
            {
                // The text box, popup and link are built in code and placed as inlines of
                // PART_TextBlock, as DateEditXElement does.
                textBox = new TextBox { MinWidth = 60 };
                textBox.KeyDown += new KeyEventHandler(OnTextBoxKeyDown);

                popup = new Popup
                {
                    Child = textBox,
                    Placement = PlacementMode.Relative,
                    PlacementTarget = textBlock,
                    StaysOpen = false
                };
                // Closing the popup commits the edit (Enter or a click outside), unless Escape
                // cancelled it.
                popup.Closed += (o, e) => { if (!cancelled) Apply(); };

                hyperlink = new System.Windows.Documents.Hyperlink();
                hyperlink.Click += new RoutedEventHandler(OnHyperlinkClick);

                var linkText = new TextBlock();
                var bindtb = new Binding("Text");
                bindtb.Source = this;
                linkText.SetBinding(TextBlock.TextProperty, bindtb);

                var bindhl = new Binding("IsEnabled");
                bindhl.Source = this;
                hyperlink.SetBinding(IsEnabledProperty, bindhl);

                hyperlink.Inlines.Add(linkText);
                this.textBlock.Inlines.Add(popup);
                this.textBlock.Inlines.Add(hyperlink);
            }
        }

        void Apply()
        {
            // Text is set before Value so ValueChanged handlers read the new text; both hold
            // the same text after an edit. Unchanged text raises nothing.
            if (textBox.Text == Text)
                return;
            this.Text = textBox.Text;
            this.Value = textBox.Text;
        }

        void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                // Escape closes the popup without changing Text or raising ValueChanged.
                cancelled = e.Key == Key.Escape;
                popup.IsOpen = false;
            }
        }

        void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            textBox.Text = Text;
            popup.OpenWithCaution();
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
