namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Specifies the signals raised by a value list.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/Signals/*'/>
    public enum Signals
    {
        /// <summary>
        /// No signal was occured
        /// </summary>
        None,
        /// <summary>
        /// Key Down was occured
        /// </summary>
        KeyDown,
        /// <summary>
        /// Key + Ctrl Down was occured
        /// </summary>
        KeyCtrlDown,
        /// <summary>
        /// Key Up Key was occured
        /// </summary>
        KeyUp,
        /// <summary>
        /// Key + Ctrl Up was occured
        /// </summary>
        KeyCtrlUp,
        /// <summary>
        /// Key Left was occured
        /// </summary>
        KeyLeft,
        /// <summary>
        /// Key + Ctrl Left was occured
        /// </summary>
        KeyCtrlLeft,
        /// <summary>
        /// Key Right was occured
        /// </summary>
        KeyRight,
        /// <summary>
        /// Key + Ctrl Right was occured
        /// </summary>
        KeyCtrlRight,
        /// <summary>
        /// Key Tab was occured
        /// </summary>
        KeyTab,
        /// <summary>
        /// Key Shift + Tab was occured
        /// </summary>
        KeyShiftTab,
        /// <summary>
        /// ListRequest signal was fired
        /// </summary>
        ListRequest,
        /// <summary>
        /// Item was activated by mouse double-click
        /// </summary>
        Activate
    }

}
