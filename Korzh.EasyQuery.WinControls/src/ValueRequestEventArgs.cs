using System;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the <see cref="ValueList.ValueRequest">ValueRequest</see> event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ValueRequestEventHandler/*'/>
    public delegate void ValueRequestEventHandler(object sender, ValueRequestEventArgs e);

    /// <summary>
    /// Provides data for the <see cref="ValueList.ValueRequest">ValueRequest</see> event.
    /// </summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ValueRequestEventArgs/*'/>
    public class ValueRequestEventArgs : EventArgs
    {

        Condition _condition;
        string fvalue;
        string text;
        string data = "";

        public ValueRequestEventArgs(Condition cond, string value, string text, string data)
        {
            this.fvalue = value;
            this.text = text;
            this.data = data;
            this._condition = cond;
        }

        public Condition Condition { get { return _condition; } }

        /// <summary>Returns the valid value.</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/ValueRequestEventArgs.Value/*'/>
        public string Value { get { return fvalue; } set { fvalue = value; } }

        /// <summary>Gets or sets text of the value.</summary>
        public string Text { get { return text; } set { text = value; } }

        public string Data { get { return data; } }

    }
}
