/*
 * Keeps each stored link's parent and its tables' Links lists in step. Inserting a link registers
 * it with both of its tables, and removing or clearing first unregisters it.
 */
namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A collection of table link references.
    /// </summary>
    public class LinkStore : TableLinkList
    {
        protected override void RemoveItem(int index)
        {
            this[index].ClearParent();
            base.RemoveItem(index);
        }

        protected override void InsertItem(int index, TableLink item)
        {
            base.InsertItem(index, item);
            item.SetParent(this);
        }

        protected override void ClearItems()
        {
            foreach(TableLink link in this)
            {
                link.ClearParent();
            }
            base.ClearItems();
        }

        public void RemoveByTable(Table table)
        {
            // Walks backwards so that RemoveAt does not shift indexes still to be visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                TableLink link = this[i];
                if (link.Table1 == table || link.Table2 == table)
                    RemoveAt(i);
            }
        }

    }
}
