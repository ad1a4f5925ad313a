/*
 * Declares the handler delegate for value requests and the EditModeKind enumeration.
 */
namespace Korzh.EasyQuery.WpfControls {
    using System.Windows;

    public delegate void ValueRequestEventHandler(object sender, ValueRequestEventArgs e);

    public enum EditModeKind { All, FixedConditions, FixedExpressions, ValuesOnly, None };
}
