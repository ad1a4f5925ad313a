/*
 * Opens context menus and popups with WPF's menu drop alignment forced to left-aligned. It does
 * this by writing a private static field of SystemParameters through reflection, then restores the
 * previous alignment when the menu or popup closes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Korzh.EasyQuery.WpfControls
{
    public static class WpfControlsExtensions
    {
        static FieldInfo menuDropAlignmentField;

        static WpfControlsExtensions() {
            // The field is looked up once and reused by every call.
            var prop = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);
            menuDropAlignmentField = prop;
        }

        public static void SetMenuDropAlignment(bool isRight) {
            menuDropAlignmentField.SetValue(null, isRight);
        }

        /// <summary>
        /// Opens the specified ContextMenu with positioning "to inside" 
        /// </summary>        
        public static void OpenWithCaution(this ContextMenu menu) {
            bool prevMenuDropAlighnment = SystemParameters.MenuDropAlignment;

            // The handler is declared before it is assigned so the delegate can unsubscribe
            // itself, which makes the restore run only once per opening.
            RoutedEventHandler menuClosedHandler = null;
            menuClosedHandler = delegate(object o, RoutedEventArgs ec)
            {
                SetMenuDropAlignment(prevMenuDropAlighnment);
                menu.Closed -= menuClosedHandler;
            };
            menu.Closed += menuClosedHandler;

            // The old value is captured first, and the alignment is set before IsOpen so that
            // placement uses it.
            SetMenuDropAlignment(false);
            menu.IsOpen = true;            
        }


        /// <summary>
        /// Uses the same save, force and restore sequence, hooked to Popup.Closed.
        /// </summary>
        public static void OpenWithCaution(this Popup popup)
        {
            bool prevMenuDropAlighnment = SystemParameters.MenuDropAlignment;

            EventHandler popupClosedHandler = null;
            popupClosedHandler = delegate(object o, EventArgs ec)
            {
                SetMenuDropAlignment(prevMenuDropAlighnment);
                popup.Closed -= popupClosedHandler;
            };
            popup.Closed += popupClosedHandler;

            SetMenuDropAlignment(false);
            popup.IsOpen = true;
        }

    }
}
