/*
 * Holds a value/text pair in WPF dependency properties, with an optional list of child items that
 * forms a tree. The static constructor registers the properties once per type before any instance
 * exists, and the CLR properties only forward to GetValue and SetValue.
 */
namespace Korzh.EasyQuery.WpfControls
{
    using System.Windows;

    public class ValueItem : DependencyObject
    {
        public static readonly DependencyProperty TextProperty;
        public static readonly DependencyProperty ValueProperty;
        public static readonly DependencyProperty ChildrenProperty;

        static ValueItem()
        {
            TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ValueItem));
            ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ValueItem));
            ChildrenProperty = DependencyProperty.Register("Children", typeof(ValueItemList), typeof(ValueItem));
        }

        public ValueItem(string value, string text)
        {
            Value = value;
            Text = text;
        }

        /// <summary>
        /// Text defaults to the value, so ValueItem("red") both stores and shows red.
        /// </summary>
        public ValueItem(string value) : this(value, value) { }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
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
                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        /// Registered without a default value, so Children stays null until it is assigned.
        /// </summary>
        public ValueItemList Children {
            get
            {
                return (ValueItemList)GetValue(ChildrenProperty);
            }
            set
            {
                SetValue(ChildrenProperty, value);
            }
        }

        /// <summary>
        /// Lets controls that have no item template show the label rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
