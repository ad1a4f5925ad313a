/*
 * Collection of links whose lookup matches both tables by reference in either order, returning the
 * first match or null.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A collection of table links (relations).
    /// </summary>
    public class TableLinkList : Collection<TableLink>
    {
        public TableLink FindByTables(Table table1, Table table2)
        {
            foreach (TableLink link in this)
            {
                if ((link.Table1 == table1 && link.Table2 == table2) || (link.Table1 == table2 && link.Table2 == table1))
                    return link;
            }
            return null;
        }
    }
}
