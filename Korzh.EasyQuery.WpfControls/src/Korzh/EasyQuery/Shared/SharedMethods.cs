/*
 * Builds nested ValueItem lists from a DataModel's entity tree, with one builder per attribute
 * flag (UseInResult, UseInConditions, UseInSorting). It also filters such lists by text and fills
 * a CheckedEntity tree. Each Create method starts a recursive walk at model.EntityRoot. At each
 * level the walk adds the attributes that pass the flag, then adds a group item for each non-empty
 * sub-entity that passes the same flag.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Korzh.EasyQuery;

using Korzh.EasyQuery.WpfControls;

namespace Korzh.EasyQuery.Shared
{
    static class SharedMethods
    {
        public static ValueItemList CreateQCValueItemsFromDataModel(DataModel model)
        {
            ValueItemList items = new ValueItemList();
            FillQCValueItemList(model.EntityRoot, items);
            return items;
        }
        /// <summary>
        /// A group is kept only if its recursive fill produced children, so a sub-entity with no
        /// UseInResult attributes anywhere below it yields no node. At each level attribute items
        /// come before group items.
        /// </summary>
        static void FillQCValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr a in entity.Attributes.Where(a => a.UseInResult))
            {
                ValueItem item = new ValueItem(a.ID, a.Caption);
                items.Add(item);
            }
            foreach (Entity e in entity.SubEntities.Where(e => e.UseInResult && !e.IsEmpty)) {
                ValueItem item = new ValueItem(e.Name);
                item.Children = new ValueItemList();
                FillQCValueItemList(e, item.Children);
                if (item.Children.Count > 0)
                    items.Add(item);
            }
        }

        public static ValueItemList CreateQPValueItemsFromDataModel(DataModel model)
        {
            ValueItemList items = new ValueItemList();
            FillQPValueItemList(model.EntityRoot, items);
            return items;
        }
        /// <summary>
        /// Same walk as FillQCValueItemList, but selects attributes and sub-entities by
        /// UseInConditions.
        /// </summary>
        static void FillQPValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr a in entity.Attributes.Where(a => a.UseInConditions))
            {
                ValueItem item = new ValueItem(a.ID, a.Caption);
                items.Add(item);
            }
            foreach (Entity e in entity.SubEntities.Where(e => e.UseInConditions && !e.IsEmpty))
            {
                ValueItem item = new ValueItem(e.Name);
                item.Children = new ValueItemList();
                FillQPValueItemList(e, item.Children);
                if (item.Children.Count > 0)
                    items.Add(item);
            }
        }

        public static ValueItemList CreateQSValueItemsFromDataModel(DataModel model)
        {
            ValueItemList items = new ValueItemList();
            FillQSValueItemList(model.EntityRoot, items);
            return items;
        }
        /// <summary>
        /// Same walk again, selected by UseInSorting.
        /// </summary>
        static void FillQSValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr a in entity.Attributes.Where(a => a.UseInSorting))
            {
                ValueItem item = new ValueItem(a.ID, a.Caption);
                items.Add(item);
            }
            foreach (Entity e in entity.SubEntities.Where(e => e.UseInSorting && !e.IsEmpty))
            {
                ValueItem item = new ValueItem(e.Name);
                item.Children = new ValueItemList();
                FillQSValueItemList(e, item.Children);
                if (item.Children.Count > 0)
                    items.Add(item);
            }
        }


        /// <summary>
        /// Returns a new list and leaves inList unchanged. An item whose Text contains s (ordinal,
        /// ignoring case) is added as is, with its whole subtree. An empty s matches every item.
        /// </summary>
        public static ValueItemList Filter(string s, ValueItemList inList)
        {
            ValueItemList result = new ValueItemList();
            foreach (ValueItem item in inList)
            {
                if (item.Text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Add(item);
                }
                else
                {
                    // A non-matching item is copied and keeps only its matching descendants. For
                    // example, filtering "name" on group "Customer" with children "Name" and
                    // "City" gives a new "Customer" holding only "Name".
                    ValueItem newitem = new ValueItem(item.Value, item.Text);
                    newitem.Children = Filter(s, item.Children);
                    if (newitem.Children.Count > 0)
                        result.Add(newitem);
                }
            }
            return result;
        }

        public static void FillCheckedEntities(IList<CheckedEntity> checkedEntities, DataModel model)
        {
            // A null parent marks the top-level entries.
            AddEntities(model.EntityRoot, null, checkedEntities);
        }

        /// <summary>
        /// Unlike the value-item builders, this adds sub-entities before attributes and ignores the
        /// usage flags. Each new entry records ce as its parent, and its own children are filled
        /// into newce.Children.
        /// </summary>
        private static void AddEntities(Entity parent, CheckedEntity ce, IList<CheckedEntity> list)
        {
            foreach (Entity e in parent.SubEntities.Where(e => e.IsEmpty == false))
            {
                var newce = new CheckedEntity(ce, e);
                list.Add(newce);
                AddEntities(e, newce, newce.Children);
            }

            foreach (EntityAttr a in parent.Attributes)
            {
                list.Add(new CheckedEntity(ce, a));
            }
        }

    }
}
