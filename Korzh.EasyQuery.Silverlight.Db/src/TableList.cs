/*
 * Lookup and bulk helpers for a table collection. Add, Clear and CopyFrom go through the
 * collection hooks, so subclasses such as TableStore and UsedTableList still apply their rules.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class TableList : Collection<Table>
    {
        /// <summary>
        /// Case-insensitive ordinal match; the first matching table wins, and null is returned if
        /// none matches.
        /// </summary>
        public Table FindByAlias(string alias)
        {
            for (int i = 0; i < Count; i++)
            {
                if (string.Compare(this[i].Alias, alias, StringComparison.OrdinalIgnoreCase) == 0)
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// Only DbTable entries are checked, by Name rather than by alias.
        /// </summary>
        public Table FindByName(string name)
        {
            for (int i = 0; i < Count; i++)
            {
                if ((this[i] is DbTable) && (string.Compare(((DbTable)this[i]).Name, name, StringComparison.OrdinalIgnoreCase) == 0))
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// Appends a growing counter: if "Orders" and "Orders1" are taken, returns "Orders2".
        /// </summary>
        public string GetUniqueAlias(string baseName)
        {
            string res = baseName;
            int k = 0;
            while (FindByAlias(res) != null)
            {
                k++;
                res = baseName + k;
            }
            return res;
        }

        public string GetCommaText()
        {
            var sb = new StringBuilder(200);
            foreach (Table tbl in this)
            {
                if (tbl != null)
                {
                    if (sb.Length > 0)
                        sb.Append(',');
                    sb.Append(tbl.Alias);
                }
            }
            return sb.ToString();
        }

        public void AddRange(TableList tables)
        {
            foreach (Table tbl in tables)
                Add(tbl);
        }

        /// <summary>
        /// Sorts the inner list directly with Table's default comparer, bypassing the insert hooks.
        /// </summary>
        public void SortAlphabetically()
        {
            if (Items is List<Table>)
                (Items as List<Table>).Sort();
        }

        /// <summary>
        /// Adds tables one by one, so derived lists may skip or reorder entries.
        /// </summary>
        public void CopyFrom(TableList tables)
        {
            Clear();
            for (int i = 0; i < tables.Count; i++)
                this.Add(tables[i]);
        }
    }  
}
