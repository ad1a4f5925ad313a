/*
 * Model-owned table list that cascades removals. Removing a table removes its links from the model
 * and prunes entity attributes that use it; clearing removes every model link first. Pruning walks
 * the entity tree from EntityRoot. It drops column attributes bound to the table, detaches the
 * table from other attributes, and removes sub-entities left with no attributes and no
 * sub-entities.
 */
using System;

namespace Korzh.EasyQuery.Db
{
    public class TableStore : TableList
    {
        private readonly DbModel model;
        
        public TableStore(DbModel model) {
            this.model = model;
        }
        protected override void RemoveItem(int index)
        {
            Table table = this[index];
            ProcessAttributesForTableRemove(model.EntityRoot, table);
            model.Links.RemoveByTable(table);
            base.RemoveItem(index);
        }


        protected override void ClearItems()
        {
            // Every model link goes, not only those touching tables in this list, before the
            // tables themselves are processed.
            model.Links.Clear();
            foreach (Table table in this)
            {
                ProcessAttributesForTableRemove(model.EntityRoot, table);
            }
            base.ClearItems();
        }

        private void ProcessAttributesForTableRemove(Entity entity, Table table)
        {
            // Iterates backwards because attributes are removed during the loop. Each attribute is
            // cast to DbEntityAttr, so any other type throws InvalidCastException.
            for (int i = entity.Attributes.Count - 1; i >= 0; i--)
            {
                DbEntityAttr eAttr = (DbEntityAttr)entity.Attributes[i];
                if (eAttr.Tables.Contains(table))
                {
                    if (eAttr.Kind == EntAttrKind.Column)
                        entity.Attributes.Remove(eAttr);
                    else eAttr.Tables.Remove(table);
                }
            }
            for (int i = entity.SubEntities.Count - 1; i >= 0; i--)
            {
                Entity ent = entity.SubEntities[i];
                ProcessAttributesForTableRemove(ent, table);
                // Children are pruned first, so an entity emptied by its children's removal is
                // also dropped; the root entity itself is never removed.
                if (ent.Attributes.Count == 0 && ent.SubEntities.Count == 0)
                {
                    entity.SubEntities.RemoveAt(i);
                }
            }
        }


    }
}
