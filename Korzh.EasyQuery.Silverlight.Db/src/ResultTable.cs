/*
 * Represents one node of the join tree from which a FROM clause is built: a table, the link
 * joining it to its parent node, and its child nodes. Each node holds its own TableLink object,
 * filled by CopyFrom from the link it was given.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class ResultTable
    {
        private Table _table;
        private TableLink _link;
        private ResultTableList childTables;

        public Table Table
        {
            get { return _table; }
        }

        public TableLink Link
        {
            get { return _link; }
            set
            {
                if (value != _link)
                {
                    _link = value;
                }
            }
        }

        public ResultTableList ChildTables
        {
            get { return childTables; }
        }

        /// <summary>
        /// The root node is created with a null link, and Link then stays null.
        /// </summary>
        public ResultTable(Table table, TableLink link)
        {
            _table = table;
            if (link != null)
            {
                _link = new TableLink();
                _link.CopyFrom(link);
            }
            childTables = new ResultTableList();
        }

        public ResultTable AddChildTable(Table aTable, TableLink aLink)
        {
            ResultTable rTable = new ResultTable(aTable, aLink);
            childTables.Add(rTable);
            return rTable;
        }

        /// <summary>
        /// Depth-first search comparing aliases with ==, so the match is case-sensitive. Returns
        /// the first matching node or null.
        /// </summary>
        public ResultTable FindTableByAlias(string alias)
        {
            if (Table.Alias == alias)
            {
                return this;
            }
            else
            {
                foreach (ResultTable rTable in childTables)
                {
                    ResultTable rt = rTable.FindTableByAlias(alias);
                    if (rt != null)
                    {
                        return rt;
                    }
                }
                return null;
            }
        }

    }
}
