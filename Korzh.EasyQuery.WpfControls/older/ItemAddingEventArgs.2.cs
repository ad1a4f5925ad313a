/*
 * Defines the event data and handler types for two events: an item being added under a parent id,
 * and a value being requested for an item whose Cancel flag any handler may set.
 */
using System;
using System.Windows;

namespace Korzh.EasyQuery.WpfControls
{
    public delegate void ItemAddingEventHandler(object sender, ItemAddingEventArgs e);

    public class ItemAddingEventArgs: EventArgs
    {
        public XElement Item { get; set; }
        public string ParentId { get; set; }

        public ItemAddingEventArgs(XElement item, string parentId) 
        {
            this.Item = item;
            this.ParentId = parentId;
        }
    }

    public delegate void ValueRequestEventHandler(object sender, ValueRequestEventArgs e);

    public class ValueRequestEventArgs : EventArgs
    {
        public XElement Item { get; private set; }

        /// <summary>
        /// Cancel starts false and stays false unless a handler sets it.
        /// </summary>
        public bool Cancel { get; set; }

        public ValueRequestEventArgs(XElement item)
        {
            this.Item = item;
        }
    }
    
}
