/*
 * Gives a ListBox an attached AutoScrollToLastItem flag. When the flag is set to true and the
 * ListBox's ItemsSource is an XRowList, the list scrolls to its last row each time rows are added.
 * The change callback builds a new handler and unsubscribes whatever handler an earlier change
 * stored in a private attached property. It then either stores and subscribes the new handler or
 * clears the stored slot. Storing the delegate is what lets a later change remove exactly the
 * handler that was added.
 */
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls
{
    public class ListBoxExtenders : DependencyObject {
        /// <summary>
        /// ItemsSource is read only when this value changes, so the flag must be set after
        /// ItemsSource holds an XRowList. If ItemsSource is null at that moment, nothing is
        /// subscribed.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToLastItemProperty = DependencyProperty.RegisterAttached("AutoScrollToLastItem", typeof(bool), typeof(ListBoxExtenders), new UIPropertyMetadata(false, OnAutoScrollToLastItemChanged));
        /// <summary>
        /// Holds the delegate subscribed for this ListBox; it reads as null until a handler is
        /// stored.
        /// </summary>
        private static readonly DependencyProperty AutoScrollHandlerProperty = DependencyProperty.RegisterAttached("AutoScrollHandler", typeof(System.Collections.Specialized.NotifyCollectionChangedEventHandler), typeof(ListBoxExtenders), new UIPropertyMetadata(null));
        public static bool GetAutoScrollToLasttItem(DependencyObject obj) {
            return (bool)obj.GetValue(AutoScrollToLastItemProperty);
        }

        public static void SetAutoScrollToLastItem(DependencyObject obj, bool value) {
            obj.SetValue(AutoScrollToLastItemProperty, value);
        }

        public static void OnAutoScrollToLastItemChanged(DependencyObject s, DependencyPropertyChangedEventArgs e) {
            ListBox listBox = s as ListBox;
            if (listBox != null) {
                XRowList xRows = (XRowList)listBox.ItemsSource;
                if (xRows != null) {
                    bool autoScrollToLastItem = (bool)(e.NewValue);
                    System.Collections.Specialized.NotifyCollectionChangedEventHandler handler = delegate (object s1, System.Collections.Specialized.NotifyCollectionChangedEventArgs e2) {
                        // Only Add notifications scroll; removals, moves, replaces and resets
                        // leave the scroll position alone.
                        if (e2.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) {
                            OnAutoScrollToLastItem(listBox, xRows);
                        }
                    };
                    // Runs before the new handler is attached, so toggling true twice still leaves
                    // a single subscription.
                    xRows.CollectionChanged -= (System.Collections.Specialized.NotifyCollectionChangedEventHandler)listBox.GetValue(AutoScrollHandlerProperty);
                    if (autoScrollToLastItem) {
                        listBox.SetValue(AutoScrollHandlerProperty, handler);
                        xRows.CollectionChanged += handler;
                    } else {
                        listBox.ClearValue(AutoScrollHandlerProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls to rows[Count - 1]; with five rows that is rows[4]. An empty list or a null
        /// ListBox does nothing.
        /// </summary>
        public static void OnAutoScrollToLastItem(ListBox listBox, XRowList rows) {
            int items = rows.Count;
            if (listBox != null && items >= 1) {
                listBox.ScrollIntoView(rows[items - 1]);
            }
        }
    }
}
