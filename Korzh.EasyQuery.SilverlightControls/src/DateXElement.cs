/*
 * A query-editor element for picking a date. Once its template is applied, it shows the element's
 * Text as a hyperlink button, and clicking that button opens a popup DatePicker placed at the
 * button's position. Choosing a date writes a culture-formatted long date to Text and a yyyy-MM-dd
 * string to Value, raises the value-changed notification and closes the popup. Create returns a
 * fresh instance, so the element can be produced on demand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.ComponentModel;

namespace Korzh.EasyQuery.SilverlightControls {
    [TemplatePart(Name = "PART_HyprelinkButton", Type = typeof(HyperlinkButton))]
    [DesignTimeVisible(false)]
    public class DateXElement : XElement, ICreator  {

        private Popup popup;
        private HyperlinkButton hyperlinkButton;

        /// <summary>
        /// Created together with the element and reused as the popup's only child each time the
        /// template is attached.
        /// </summary>
        private DatePicker datePicker = new System.Windows.Controls.DatePicker();

        public DateXElement() {
            base.DefaultStyleKey = typeof(DateXElement);
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;
            if (hyperlinkButton != null) {
                popup = new System.Windows.Controls.Primitives.Popup();
                popup.Child = datePicker;
                // A cleared selection (null) is ignored, so Text and Value keep the last chosen
                // date.
                datePicker.SelectedDateChanged += new EventHandler<SelectionChangedEventArgs>((o, eventargs) => {
                    if (datePicker.SelectedDate != null) { 
                        this.Text = datePicker.SelectedDate.Value.ToLongDateString();
                        // Value uses a fixed year-month-day form that is independent of the UI
                        // culture, while Text follows the culture for display.
                        this.Value = datePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
                        OnValueChanged(this.Value, this.Text);
                        this.popup.Close();
                    }
                });

                hyperlinkButton.Click += new RoutedEventHandler(OnHyperlinkButtonClick);

                // The button's content and enabled state follow this element's Text and IsEnabled
                // through bindings, so later changes to either show up without further code.
                Binding b = new Binding("Text");
                b.Source = this;
                hyperlinkButton.SetBinding(HyperlinkButton.ContentProperty, b);


                Binding b2 = new Binding("IsEnabled");
                b2.Source = this; 
                hyperlinkButton.SetBinding(HyperlinkButton.IsEnabledProperty, b2);
            }

        }

        private void MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            popup.Close();
        }

        private void OnHyperlinkButtonClick(object sender, RoutedEventArgs e) {
            // The button's top-left corner is mapped into root-visual coordinates, so the popup
            // opens over the button rather than at the page origin.
            var point = hyperlinkButton.TransformToVisual(Application.Current.RootVisual as UIElement).Transform(new Point(0, 0));
            popup.HorizontalOffset = point.X;
            popup.VerticalOffset = point.Y;
            popup.Open();
        }

        public  XElement Create() {
            return new DateXElement();
        }

        public string TagName { get { return "DateTime"; } }

    }
}
