/*
 * A text/value pair held in dependency properties so it can take part in WPF binding. An optional
 * ValueItemList of children lets the items form a tree. The one-argument constructor uses the
 * value as the display text too. ToString returns Text, so controls that show items without a
 * template display the text.
 */
using System.Windows;

namespace Korzh.EasyQuery.WpfControls {
    public class ValueItem : DependencyObject {

        public static readonly DependencyProperty TextProperty;
        public static readonly DependencyProperty ValueProperty;
        public static readonly DependencyProperty ChildrenProperty;

        static ValueItem() {
            TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ValueItem));
            ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ValueItem));
            // No default value is given, so Children is null until it is set.
            ChildrenProperty = DependencyProperty.Register("Children", typeof(ValueItemList), typeof(ValueItem));
        }

        public ValueItem(string value, string text) {
            Value = value;
            Text = text;
        }

        /// <summary>
        /// For example, new ValueItem("NY") has both Value and Text equal to "NY".
        /// </summary>
        public ValueItem(string value) : this(value, value) {
        }

        public string Text {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Value {
            get { return (string) GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public ValueItemList Children {
            get { return (ValueItemList) GetValue(ChildrenProperty); }
            set { SetValue(ChildrenProperty, value); }
        }

        public override string ToString() {
            return Text;
        }

    }
}
