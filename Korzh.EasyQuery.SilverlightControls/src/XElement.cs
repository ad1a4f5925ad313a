/*
 * Declares a three-state sort order, a callback that carries a new value with its display text,
 * and a handler for value requests that carry ValueRequestEventArgs.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Korzh.EasyQuery.Linq;
using Korzh.EasyQuery.Silverlight;


namespace Korzh.EasyQuery.SilverlightControls
{
    public enum XSortOrder { None, Ascending, Descending }

    public delegate void ValueChangedHandler(String newValue, String newText);

    public delegate void ValueRequestEventHandler(Object sender, ValueRequestEventArgs e);
}
