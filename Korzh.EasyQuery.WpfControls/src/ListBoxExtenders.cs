/*
 * Adds an attached flag that keeps a ListBox scrolled to its newest row. Turning the flag on hooks
 * a handler to the XRowList bound as ItemsSource, and each Add notification scrolls the last row
 * into view. The handler delegate is stored on the ListBox itself, so turning the flag off can
 * unhook exactly that delegate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;

namespace Korzh.EasyQuery.WpfControls
{
    public class ListBoxExtenders : DependencyObject
    {
        //
        // AutoScrollToLastItem
        //
        public static readonly DependencyProperty AutoScrollToLastItemProperty =
           DependencyProperty.RegisterAttached("AutoScrollToLastItem",
                typeof(bool),
                typeof(ListBoxExtenders),
                new UIPropertyMetadata(false, OnAutoScrollToLastItemChanged));

        /// <summary>
        /// Private, so only this class stores or clears the hooked delegate; a fresh lambda would
        /// not match it when unhooking.
        /// </summary>
        private static readonly DependencyProperty AutoScrollHandlerProperty =
           DependencyProperty.RegisterAttached("AutoScrollHandler",
                typeof(NotifyCollectionChangedEventHandler),
                typeof(ListBoxExtenders),
                new PropertyMetadata(null));

        public static bool GetAutoScrollToLasttItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollToLastItemProperty);
        }

        public static void SetAutoScrollToLastItem(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollToLastItemProperty, value);
        }

        /// <summary>
        /// Runs only when the flag's value actually changes. ItemsSource must already be an
        /// XRowList when the flag is set. A target that is not a ListBox, or a null ItemsSource,
        /// leaves nothing hooked, and a later change of ItemsSource is not followed.
        /// </summary>
        public static void OnAutoScrollToLastItemChanged(
                  DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            // get the listbox
            var listBox = s as ListBox;
            if (listBox == null)
            {
                return;
            }

            // get the collection
            var xRows = (XRowList)listBox.ItemsSource;
            if (xRows == null)
            {
                return;
            }

            // get the flag
            var on = (bool)e.NewValue;

            // Create the event handler delegate
            NotifyCollectionChangedEventHandler handler = (s1, e2) =>
                {

                    // scroll to the last item if the event is add
                    if (e2.Action ==
                       NotifyCollectionChangedAction.Add)
                    {
                        // Only Add triggers scrolling; removes, moves and resets leave the scroll
                        // position alone.
                        OnAutoScrollToLastItem(
                         listBox, xRows);
                    }

                };


            // check the flag so we can figure out if we register
            // or unregister the event handler
            if (on)
            {
                xRows.CollectionChanged += handler;
                listBox.SetValue(AutoScrollHandlerProperty, handler);
            }
            else
            {
                // If no handler was stored (for example, the flag was turned on while ItemsSource
                // was null), turning the flag off does nothing.
                var hooked = (NotifyCollectionChangedEventHandler)listBox.GetValue(AutoScrollHandlerProperty);
                if (hooked != null)
                {
                    xRows.CollectionChanged -= hooked;
                    listBox.ClearValue(AutoScrollHandlerProperty);
                }
            }
        }

        /// <summary>
        /// Scrolls to index Count - 1; for example, 3 rows scroll to index 2. An empty list gives
        /// -1, and nothing happens.
        /// </summary>
        public static void OnAutoScrollToLastItem(
               ListBox listBox, XRowList rows)
        {
            // get the last item index
            int last = rows.Count - 1;

            // check for a valid listbox and item
            if (listBox != null && last >= 0)
            {
                listBox.ScrollIntoView(rows[last]);
            }
        }
    }
}
