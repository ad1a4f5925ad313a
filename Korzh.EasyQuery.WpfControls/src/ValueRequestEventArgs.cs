using System.Windows;
using Korzh.EasyQuery;


namespace Korzh.EasyQuery.WpfControls

{
    ///<summary>
    /// Represents a bundle of data related to the |LinkQP.ValueRequest| event.
    ///</summary>
    public class ValueRequestEventArgs : RoutedEventArgs
    {
        Condition _condition = null;
        string value = null;
        string text = null;
        string data = "";

        /// <summary>
        /// Creates a new instance of ValueReuestEventArgs.
        /// </summary>
        /// <param name="condition">Condition</param>
        /// <param name="value">Value</param>
        /// <param name="text">Text</param>
        /// <param name="data">Data</param>
        /// <param name="routedEvent">Routed event</param>
        public ValueRequestEventArgs(Condition condition, string value, string text, string data, RoutedEvent routedEvent) : base(routedEvent)
        {
            this._condition = condition;
            this.value = value;
            this.text = text;
            this.data = data;
        }

        /// <summary>
        /// Gets or sets Condition.
        /// </summary>
        public Condition Condition
        {
            get { return _condition; }
            set { this._condition = value; }
        }

        /// <summary>
        /// Gets or sets Value. 
        /// </summary>
        /// <remarks>
        /// Gets or sets the unique identifier of the selected LinkValueItem.
        /// </remarks>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Gets or sets Text. 
        /// </summary>
        /// <remarks>
        /// Gets or sets the string displayed for the selected LinkValueItem.
        /// </remarks>
        public string Text
        {
            get { return text; }
            set { this.text = value; }
        }

        /// <summary>
        /// Gets Data. 
        /// </summary>
        /// <remarks>
        /// Gets a string containing additional information associated with the event.
        /// </remarks>
        public string Data
        {
            get { return data; }
        }

    }
}
