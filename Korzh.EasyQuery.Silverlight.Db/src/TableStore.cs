/*
 * Holds a model's tables and cleans up after removals. Removing a table drops every link touching
 * it and prunes the model's entity tree; clearing drops all links, then prunes the tree for each
 * table.
 */
using System;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class TableStore: TableList
    {
        private DbModel model;

        public TableStore(DbModel model)
        {
            this.model = model;
        }

        protected override void RemoveItem(int index)
        {
            Table table = this[index];
            ProcessAttributesForTableRemove(model.EntityRoot, table);
            //Remove linked fields and links;
            model.Links.RemoveByTable(table);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            model.Links.Clear();
            foreach (Table tbl in this)
            {
                ProcessAttributesForTableRemove(model.EntityRoot, tbl);
            }
            base.ClearItems();
        }

        /// <summary>
        /// Field attributes bound to the table are deleted, while other kinds just lose the table
        /// reference. Sub-entities left with no attributes and no children are removed. Loops run
        /// backward so that removals keep the indexes of entries not yet visited valid.
        /// </summary>
        private void ProcessAttributesForTableRemove(Entity entity, Table table)
        {
            for (int i = entity.Attributes.Count - 1; i >= 0; i--)
            {
                var attr = (DbEntityAttr)entity.Attributes[i];
                if (attr.Tables.Contains(table))
                {
                    if (attr.Kind == EntAttrKind.Field)
                        entity.Attributes.Remove(attr);
                    else
                        attr.Tables.Remove(table);
                }
            }
            for (int i = entity.SubEntities.Count - 1; i >= 0; i--)
            {
                Entity subEntity = entity.SubEntities[i];
                ProcessAttributesForTableRemove(subEntity, table);
                if (subEntity.Attributes.Count == 0
                    && subEntity.SubEntities.Count == 0)
                    entity.SubEntities.RemoveAt(i);
            }
        }
    }
}
