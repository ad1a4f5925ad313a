namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A foreign-key link between two tables as a gate reads it from the database.
    /// </summary>
    public class DbLinkInfo
    {
        public DbLinkInfo(string table1Name, string table2Name, string field1Name, string field2Name)
        {
            Table1Name = table1Name;
            Table2Name = table2Name;
            Field1Name = field1Name;
            Field2Name = field2Name;
        }

        public string Table1Name { get; set; }

        public string Table2Name { get; set; }

        public string Field1Name { get; set; }

        public string Field2Name { get; set; }
    }
}
