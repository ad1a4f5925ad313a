using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbLinkInfoList : Collection<DbLinkInfo>
    {
        /// <summary>
        /// Matches a link in either direction, comparing table names ordinally and ignoring case.
        /// The first match is returned, or null if there is none.
        /// </summary>
        public DbLinkInfo FindByTableNames(string table1, string table2)
        {
            foreach (DbLinkInfo item in this)
                if (string.Compare(item.Table1Name, table1, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(item.Table2Name, table2, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(item.Table1Name, table2, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(item.Table2Name, table1, StringComparison.OrdinalIgnoreCase) == 0)
                    return item;
            return null;
        }
    }
}
