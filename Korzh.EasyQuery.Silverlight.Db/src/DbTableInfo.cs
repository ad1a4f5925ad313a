/*
 * Holds a table name with optional database and schema names and formats them as
 * database:schema.table, leaving out empty parts. Database and schema default to empty strings,
 * and the constructors store a null argument as empty.
 */
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbTableInfo
    {
        public string Name { get; set; }

        public string SchemaName
        {
            get { return schemaName; }
            set { schemaName = value; }
        }

        public string DBName
        {
            get { return dbName; }
            set { dbName = value; }
        }

        private string dbName = "";
        private string schemaName = "";

        public DbTableInfo(string tableName)
        {
            Name = tableName;
        }

        public DbTableInfo(string tableName, string schemaName = "")
        {
            Name = tableName;
            SchemaName = schemaName != null ? schemaName : "";
        }

        public DbTableInfo(string dbName, string schemaName, string tableName)
        {
            this.dbName = dbName != null ? dbName : "";
            this.schemaName = schemaName != null ? schemaName : "";
            Name = tableName;
        }

        /// <summary>
        /// Example: DBName Sales, SchemaName dbo and Name Orders give Sales:dbo.Orders; with both
        /// empty the result is just Orders.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(100);
            if (!string.IsNullOrEmpty(DBName)) sb.Append(DBName + ":");
            if (!string.IsNullOrEmpty(SchemaName)) sb.Append(SchemaName + ".");
            sb.Append(Name);
            return sb.ToString();
        }
    }
}
