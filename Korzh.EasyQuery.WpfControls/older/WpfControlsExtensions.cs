/*
 * Forces WPF's process-wide menu drop alignment to left-aligned while a context menu or popup is
 * open. It writes the private static field behind SystemParameters.MenuDropAlignment through
 * reflection, and it restores the previous value when the control's Closed event fires.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Reflection;

namespace Korzh.EasyQuery.WpfControls
{
    public static class WpfControlsExtensions
    {
        /// <summary>
        /// Resolved once in the static constructor and reused by every call to
        /// SetMenuDropAlignment.
        /// </summary>
        static FieldInfo menuDropAlignmentField;

        static WpfControlsExtensions()
        {
            menuDropAlignmentField = typeof(SystemParameters).GetField
                                                                ("_menuDropAlignment",
                                                                   BindingFlags.NonPublic | BindingFlags.Static);
        }

        public static void SetMenuDropAlignment(bool isRight)
        {
            // The target is null because the field is static; the change affects every menu in the
            // process, not just one control.
            menuDropAlignmentField.SetValue(null, isRight);
        }

        public static void OpenWithCaution(this System.Windows.Controls.ContextMenu menu)
        {
            bool prevMenuDropAlignment = SystemParameters.MenuDropAlignment;

            // Assigned null first so the lambda can refer to itself and unsubscribe, which makes
            // the restore run once per opening.
            RoutedEventHandler menuClosedHandler = null;
            menuClosedHandler = (o, ec) =>
                {
                    // Restore the menu-drop-alignment value
                    // and unhook the menu's Closed event handler.
                    
                    SetMenuDropAlignment(prevMenuDropAlignment);
                    menu.Closed -= menuClosedHandler;
                };

            menu.Closed += menuClosedHandler;
            
            // Alignment is changed before IsOpen is set so the menu is placed with left alignment;
            // the saved value returns in the Closed handler.
            SetMenuDropAlignment(false);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Same sequence as the ContextMenu overload, but Popup.Closed is a plain EventHandler
        /// rather than a routed event.
        /// </summary>
        public static void OpenWithCaution(this System.Windows.Controls.Primitives.Popup popup)
        {
            bool prevMenuDropAlignment = SystemParameters.MenuDropAlignment;

            EventHandler popupClosedHandler = null;
            popupClosedHandler = (o, ec) =>
            {
                // Restore the menu-drop-alignment value
                // and unhook the menu's Closed event handler.

                SetMenuDropAlignment(prevMenuDropAlignment);
                popup.Closed -= popupClosedHandler;
            };

            popup.Closed += popupClosedHandler;

            SetMenuDropAlignment(false);
            popup.IsOpen = true;
        }
    }
}
