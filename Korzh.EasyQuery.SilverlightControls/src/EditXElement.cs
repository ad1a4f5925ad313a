/*
 * Shows a text value as a link that opens an inline editor when clicked. When the template
 * supplies the hyperlink part, a popup holding a new text box is built and placed over the link.
 * Enter or losing focus copies the box's text into both Text and Value, redraws the link and
 * raises the value change. Escape only closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Browser;

namespace Korzh.EasyQuery.SilverlightControls
{
	[DesignTimeVisible(false)]
	[TemplatePart(Name = "PART_HyprelinkButton", Type = typeof(HyperlinkButton))]
	public class EditXElement : XElement
	{
		private Popup popup;
		private TextBox textBox;
		private HyperlinkButton hyperlinkButton;

		public EditXElement()
		{
			DefaultStyleKey = typeof(EditXElement);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			AttachToVisualTree();
		}

		private void AttachToVisualTree()
		{
			hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;

			if (hyperlinkButton != null)
			{
				textBox = new TextBox();
				textBox.KeyDown += OnTextBoxKeyDown;

				popup = new Popup {Child = textBox};

				// Leaving the box commits the edit, so clicking elsewhere keeps the typed text;
				// only Escape closes without applying.
				textBox.LostFocus += (o, e) => Apply();
				hyperlinkButton.Click += OnHyperlinkButtonClick;

				SetLinkText();
				// Ties the link's IsEnabled to this element's, so disabling the element also
				// disables the link.
				var binding = new Binding("IsEnabled") {Source = this};
				hyperlinkButton.SetBinding(IsEnabledProperty, binding);
			}
		}

		private void SetLinkText()
		{
			var bl = new TextBlock {Text = Text};
			hyperlinkButton.Content = bl;
		}

		private void MouseDown(object sender, MouseButtonEventArgs e)
		{
			popup.Close();
		}


		private void Apply()
		{
			// Free text has no separate value, so Text and Value receive the same string.
			Text = textBox.Text;
			Value = textBox.Text;
			SetLinkText();
			OnValueChanged(Value, Text);
            Extensions.Close(popup);
		}

		private void OnTextBoxKeyDown(object o, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					Apply();
					break;
				case Key.Escape:
				    Extensions.Close(popup);
				    break;
			}
		}


		void OnHyperlinkButtonClick(object sender, RoutedEventArgs e)
		{
			var offset = hyperlinkButton.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 0));
			popup.HorizontalOffset = offset.X;
			popup.VerticalOffset = offset.Y;

            Extensions.Open(popup);

			textBox.Text = Text;
			// UpdateLayout makes ActualWidth reflect the current text, so MinWidth keeps the box
			// from narrowing below it.
			textBox.UpdateLayout();
			textBox.MinWidth = textBox.ActualWidth;

			HtmlPage.Plugin.Focus();
			textBox.Focus();
			textBox.SelectAll();
		}
	}
}
