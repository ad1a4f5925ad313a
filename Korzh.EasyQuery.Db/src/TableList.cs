using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A list of table objects.
    /// </summary>
    public class TableList : Collection<Table>
    {
        /// <summary>
        /// Case-insensitive ordinal match on alias; returns the first hit or null. The Alias
        /// getter's fallback means calculated aliases also match.
        /// </summary>
        public Table FindByAlias(string alias)
        {
            for (int i = 0; i < Count; i++)
                if (string.Compare(this[i].Alias, alias, StringComparison.OrdinalIgnoreCase) == 0)
                    return this[i];
            return null;
        }

        /// <summary>
        /// Only DbTable entries are checked; virtual tables can never be found by name.
        /// </summary>
        public Table FindByName(string name) {
            for (int i = 0; i < Count; i++)
                if (this[i] is DbTable && string.Compare(((DbTable)this[i]).Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    return this[i];
            return null;
        }

        /// <summary>
        /// Adds a counter until the alias is free: "Orders" taken gives "Orders1", then "Orders2".
        /// The check ignores case.
        /// </summary>
        public string GetUniqueAlias(string baseName) {
            string result = baseName;
            int i = 0;

            while (FindByAlias(result) != null) {
                i++;
                result = baseName + i;
            }
            return result;
        }


        #region Comma-separated Text

        /// <summary>
        /// Returns a string containing a comma-separated list of table aliases
        /// </summary>
        public string GetCommaText() {
            // Null entries are skipped without leaving an extra comma.
            StringBuilder sb = new StringBuilder(200);
            foreach (Table table in this) {
                if (table != null) {
                    if (sb.Length > 0)
                        sb.Append(',');
                    sb.Append(table.Alias);
                }
            } // for
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Adds the whole range of tables from another list
        /// </summary>
        public void AddRange(TableList tables) {
            foreach (Table tbl in tables) {
                Add(tbl);
            }
        }

        /// <summary>
        /// Sorts the tables abhabetically
        /// </summary>
        public void SortAlphabetically() {
            // Sorts only when the underlying store is a List, which is the case for a default
            // Collection; uses Table's IComparable, i.e. FullName.
            if (Items is List<Table>) {
                (Items as List<Table>).Sort();
            }
        }


        /// <summary>
        /// Copies all table references from another TableList
        /// </summary>
        /// <param name="tables">A TableList object that is a source</param>
        public void CopyFrom(TableList tables)
        {
            // Copies references only; the tables themselves are shared with the source list.
            Clear();
            for (int i = 0; i < tables.Count; i++)
                Add(tables[i]);
        }
    }
}
