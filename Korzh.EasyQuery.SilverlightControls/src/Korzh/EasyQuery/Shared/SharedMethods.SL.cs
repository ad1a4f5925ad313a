/*
 * Builds trees of ValueItem nodes from a DataModel's entity hierarchy, filters such trees by text,
 * and fills a CheckedEntity tree from the same hierarchy. Each Create method starts at
 * model.EntityRoot and calls a recursive Fill method that differs only in which usage flag it
 * checks (UseInResult, UseInConditions or UseInSorting). At each level the attributes are added
 * first, then one group node per qualifying sub-entity. Filter and AddEntities walk the tree the
 * same depth-first way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Korzh.EasyQuery.Silverlight;
using Korzh.EasyQuery.SilverlightControls;

namespace Korzh.EasyQuery.Shared
{
    internal static class SharedMethods
    {
        public static ValueItemList CreateQCValueItemsFromDataModel(DataModel model)
        {
            ValueItemList result = new ValueItemList();
            // The root entity gets no node of its own; only its attributes and sub-entities become
            // top-level items.
            FillQCValueItemList(model.EntityRoot, result);
            return result;
        }

        private static void FillQCValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr attr in from a in entity.Attributes where (a.UseInResult == true) select a)
            {
                // The attribute ID becomes the item's value and its caption becomes the display
                // text.
                var item = new ValueItem(attr.ID, attr.Caption);
                items.Add(item);
            }

            foreach (var child in from e in entity.SubEntities where (e.UseInResult == true) && (!e.IsEmpty) select e)
            {
                // The one-argument constructor uses the entity name as both value and text.
                var item = new ValueItem(child.Name);
                item.Children = new ValueItemList();
                FillQCValueItemList(child, item.Children);
                // A sub-entity whose subtree yields no items is dropped, so the result never holds
                // an empty group node.
                if (item.Children.Count > 0) items.Add(item);
            }
        }

        public static ValueItemList CreateQPValueItemsFromDataModel(DataModel model)
        {
            ValueItemList result = new ValueItemList();
            FillQPValueItemList(model.EntityRoot, result);
            return result;
        }

        private static void FillQPValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr attr in from a in entity.Attributes where (a.UseInConditions == true) select a)
            {
                var item = new ValueItem(attr.ID, attr.Caption);
                items.Add(item);
            }

            // Same walk as the result tree, but it keeps only members flagged for use in
            // conditions.
            foreach (var child in from e in entity.SubEntities where (e.UseInConditions == true) && (!e.IsEmpty) select e)
            {
                var item = new ValueItem(child.Name);
                item.Children = new ValueItemList();
                FillQPValueItemList(child, item.Children);
                if (item.Children.Count > 0) items.Add(item);
            }
        }

        public static ValueItemList CreateQSValueItemsFromDataModel(DataModel model)
        {
            ValueItemList result = new ValueItemList();
            FillQSValueItemList(model.EntityRoot, result);
            return result;
        }

        private static void FillQSValueItemList(Entity entity, ValueItemList items)
        {
            foreach (EntityAttr attr in from a in entity.Attributes where (a.UseInSorting == true) select a)
            {
                var item = new ValueItem(attr.ID, attr.Caption);
                items.Add(item);
            }

            // Same walk again, but it keeps only members flagged for use in sorting.
            foreach (var child in from e in entity.SubEntities where (e.UseInSorting == true) && (!e.IsEmpty) select e)
            {
                var item = new ValueItem(child.Name);
                item.Children = new ValueItemList();
                FillQSValueItemList(child, item.Children);
                if (item.Children.Count > 0) items.Add(item);
            }
        }

        public static ValueItemList Filter(string s, ValueItemList inList)
        {
            var outList = new ValueItemList();
            foreach (var item in inList)
            {
                // The match is a case-insensitive substring test on Text; a matching item is added
                // as it is, with its whole subtree.
                if (item.Text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    outList.Add(item); continue;
                }
                
                // An item that does not match is kept only as a new node holding its matching
                // descendants. For example, filtering "name" over Customer with children Name and
                // City gives a new Customer node with only Name.
                var childItem = new ValueItem(item.Value, item.Text);
                childItem.Children = Filter(s, item.Children); 
                if (childItem.Children.Count > 0) outList.Add(childItem);
                
            }
            return outList;
        }

        public static void FillCheckedEntities(IList<CheckedEntity> checkedEntities, DataModel model)
        {
            // A null parent marks top-level entries, and entries are added to the list without
            // clearing it first.
            AddEntities(model.EntityRoot, null, checkedEntities);
        }

        private static void AddEntities(Entity parent, CheckedEntity ce, IList<CheckedEntity> list)
        {
            // Here sub-entities come before attributes, empty ones are skipped, and no usage flag
            // is checked.
            foreach (var subEntity in parent.SubEntities.Where(e => (!e.IsEmpty)))
            {
                var newCe = new CheckedEntity(ce, subEntity);
                list.Add(newCe);
                // Descendants go into the new entry's own Children, so the list nests instead of
                // staying flat.
                AddEntities(subEntity, newCe, newCe.Children);
            }

            foreach (var attr in parent.Attributes)
            {
                list.Add(new CheckedEntity(ce, attr));
            }
        }
    }
}
