/*
 * Keeps a model's links attached to their tables. Every insert sets the link's parent so both
 * tables register it, and every removal or clear detaches the link from its tables first.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class LinkStore: TableLinkList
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
            foreach (TableLink link in this) 
                link.ClearParent();
            base.ClearItems();
        }

        public void RemoveByTable(Table table)
        {
            // Walks backward so that RemoveAt, which also detaches the link, does not shift
            // entries not yet visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                TableLink link = this[i];
                if (link.Table1 == table || link.Table2 == table)
                {
                    RemoveAt(i);                  
                }
            }
        }
    }
}
