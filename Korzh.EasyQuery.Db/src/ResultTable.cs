/*
 * Builds a tree of tables, each node holding the link that joins it to its parent. AddChildTable
 * grows the tree, and FindTableByAlias searches it depth-first, node before children.
 */
namespace Korzh.EasyQuery.Db{
    public class ResultTable {
        private Table _table;
        private TableLink _link;
        private ResultTableList childTables;

        public Table Table {
            get { return _table; }
        }

        public TableLink Link {
            get { return _link; }
            set { _link = value; }
        }

        public ResultTableList ChildTables {
            get { return childTables; }
        }

        /// <summary>
        /// The link is copied, so later changes to the caller's TableLink don't affect this node; a
        /// null link leaves Link null.
        /// </summary>
        public ResultTable(Table table, TableLink link) {
            _table = table;
            if (link != null) {
                _link = new TableLink();
                _link.CopyFrom(link);
            }
            childTables = new ResultTableList();
        }

        public ResultTable AddChildTable(Table table, TableLink link ) {
            var result = new ResultTable(table, link);
            childTables.Add(result);
            return result;
        }

        /// <summary>
        /// The node is checked before its children, and the first match in that order wins. Alias
        /// comparison is ordinal and case-sensitive; the result is null if no node matches.
        /// </summary>
        public ResultTable FindTableByAlias(string alias) {
            if (Table.Alias == alias)
                return this;
            foreach (var table in childTables) {
                var res = table.FindTableByAlias(alias);
                if (res != null)
                    return res;
            }
            return null;
        }
    }

    public class ResultTableList : System.Collections.ObjectModel.Collection<ResultTable>{
    }
}
