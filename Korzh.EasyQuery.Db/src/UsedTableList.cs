namespace Korzh.EasyQuery.Db {
    /// <summary>
    /// A list that contains not teally all the tables but ones that should be used for 
    /// creating a SQL. It is different fron a plain TableList becase contains only unique references
    /// to tables and keeps them ordered according to their Priority.
    /// </summary>
    public class UsedTableList : TableList {

        /// <summary>
        /// Skips duplicate references and inserts after every table with priority less than or
        /// equal to the new one, so tables with equal priority keep the order they were added in.
        /// The index passed in is ignored.
        /// </summary>
        protected override void InsertItem(int index, Table item) {
            if (Contains(item)) //we want unique items only
                return;
            int i = 0;
            foreach (Table tbl in this) {
                if (tbl.Priority > item.Priority)
                    break;
                i++;
            } // for
            base.InsertItem(i, item);
        }
    }

}
