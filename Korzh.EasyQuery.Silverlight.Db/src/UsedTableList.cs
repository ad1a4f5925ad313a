/*
 * Keeps tables unique and ordered by Priority, ignoring the requested index. A new table goes
 * after every table of equal or lower priority, so adding a 2 to priorities [1, 2, 2, 5] places it
 * at index 3.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class UsedTableList : TableList
    {

        protected override void InsertItem(int index, Table item)
        {
            //Ensures that all is kept ordered by priority
            if (!Contains(item))
            {
                int i = 0;
                foreach (Table tbl in this)
                {
                    if (tbl.Priority > item.Priority)
                        break;
                    i++;
                }
                base.InsertItem(i, item);
            }
        }
    }
}
