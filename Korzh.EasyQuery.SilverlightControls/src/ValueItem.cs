/*
 * ValueItem pairs a stored value with display text and a list of child items, so one type serves
 * as both leaf and group node in the trees built elsewhere; ToString returns the display text.
 */
using System.Windows;

namespace Korzh.EasyQuery.SilverlightControls
{
    public class ValueItem : DependencyObject
    {
        private string text;

        private string _value;
        
        /// <summary>
        /// Starts as an empty list, so a new item has no children rather than null.
        /// </summary>
        private ValueItemList children = new ValueItemList();

        public ValueItem(string value, string text)
        {
            _value = value;
            this.text = text;
        }

        /// <summary>
        /// The value doubles as the display text.
        /// </summary>
        public ValueItem(string value) : this(value, value)
        { }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public ValueItemList Children
        {
            get
            {
                return children;
            }
            set
            {
                children = value;
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
