/*
 * Adapts a DbGate base class to PostgreSQL through Npgsql, reading database, table, view, column
 * and foreign-key metadata into the list types that each Core method is handed. Each Core method
 * first clears its output list, then fills it from either an ADO.NET GetSchema collection or a
 * query run on the shared Connection. Column type names go through one private switch,
 * GetDataTypeByMySqlType, which maps MySQL and PostgreSQL names onto DataType values. Readers are
 * closed in finally blocks so the single connection stays usable for the next metadata call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

using Npgsql;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.NpgSqlGate
{
    public class NpgSqlGate : DbGate {

        /// <summary>
        /// Exception type that carries only a message; no code in this file throws it.
        /// </summary>
        public class Error : Exception
        {
            public Error(string message)
                : base(message)
            {
            }
        }

        public override string GetName() { return "NpgSql (PostgreSQL)"; }

        public override string GetSqlDialect() { return "NPGSQL"; }

        /// <summary>
        /// Hides the base Connection with a typed one; the getter's 'as' cast yields null when the
        /// stored connection is not an NpgsqlConnection.
        /// </summary>
        public new NpgsqlConnection Connection
        {
            get { return GetConnection() as NpgsqlConnection; }
            set { SetConnection(value); }
        }

        /// <summary>
        /// Returns a connection with no connection string, so it is not opened or configured here.
        /// </summary>
        protected override DbConnection CreateConnection() { return new NpgsqlConnection(); }

        #region MySQL Types
        /// <summary>
        /// These strings are only used as case labels in GetDataTypeByMySqlType; the PostgreSQL
        /// spellings sit beside them there as literals.
        /// </summary>
        private const string TINYINT = "tinyint";
        private const string SMALLINT = "smallint";
        private const string MEDIUMINT = "mediumint";
        private const string INT = "int";
        private const string BIGINT = "bigint";
        private const string FLOAT = "float";
        private const string DOUBLE = "double";
        private const string REAL = "real";
        private const string DECIMAL = "decimal";
        private const string NUMERIC = "numeric";
        private const string VARCHAR = "varchar";
        private const string TINYTEXT = "tinytext";
        private const string TEXT = "text";
        private const string MEDIUMTEXT = "mediumtext";
        private const string LONGTEXT = "longtext";
        private const string TINYBLOB = "tinyblob";
        private const string BLOB = "blob";
        private const string MEDIUMBLOB = "mediumblob";
        private const string LONGBLOB = "longblob";
        private const string DATE = "date";
        private const string TIME = "time";
        private const string DATETIME = "datetime";
        private const string TIMESTAMP = "timestamp";
        #endregion

        public NpgSqlGate()
        :base(){
        }

        protected override string GetUidName()
        {
            return "UID";
        }

        protected override string GetPwdName()
        {
            return "PWD";
        }

        /// <summary>
        /// Fills databases with one DbInfo per row of the "Databases" schema collection, using its
        /// database_name column.
        /// </summary>
        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
            DataTable dt = Connection.GetSchema("Databases");
            foreach (DataRow row in dt.Rows)
            {
                // A database NULL arrives as DBNull rather than null, so it passes this check and
                // is added with an empty name.
                object item = row["database_name"];
                if (item != null)
                {
                    databases.Add(new DbInfo(item.ToString()));
                }
            }
        }
 
        /// <summary>
        /// Returns tables first and then views, both into the same list, filtered by the optional
        /// catalog and schema.
        /// </summary>
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CheckConnection();          
            // Null entries in a restriction array mean no filter for that position, so an empty or
            // null dbName or schemaName widens the search rather than matching the empty string.
            string[] restrictions = new string[3];
            if (dbName != null && !dbName.Equals("")) restrictions[0] = dbName;
            if (schemaName != null && !schemaName.Equals("")) restrictions[1] = schemaName;
               
            DataTable dt = Connection.GetSchema("Tables", restrictions);

            foreach (DataRow row in dt.Rows)
            {
                string schema = (string)row["TABLE_SCHEMA"];
                string name = (string)row["TABLE_NAME"];
                tables.Add(new DbTableInfo((string)row["TABLE_CATALOG"], schema, name));
            }

            // The same restrictions are reused, so views are filtered exactly as the tables were.
            dt = Connection.GetSchema("Views", restrictions);
            foreach (DataRow row in dt.Rows)
            {
                string schema = (string)row["TABLE_SCHEMA"];
                string name = (string)row["TABLE_NAME"];
                tables.Add(new DbTableInfo((string)row["TABLE_CATALOG"], schema, name));
            }
        }

        /// <summary>
        /// Builds one DbFieldInfo per column of tableName, taking the name, a size and a mapped
        /// type from the "Columns" schema collection.
        /// </summary>
        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            
            CheckConnection();

            // The database goes in slot 0 and the schema in slot 1, as for tables.
            string[] restrictions = new string[4];
            if (dbName != null && !dbName.Equals("")) restrictions[0] = dbName;
            if (schemaName != null && !schemaName.Equals("")) restrictions[1] = schemaName;
            // Slot 2 limits the result to a single table; slot 3 stays null, leaving columns
            // unfiltered.
            restrictions[2] = tableName;

            DataTable cols = Connection.GetSchema("Columns", restrictions);
            foreach (DataRow row in cols.Rows)
            {
                DbFieldInfo info = new DbFieldInfo();
                info.Name = (string)row["COLUMN_NAME"];
                // For non-character columns this is DBNull, whose ToString is an empty string, so
                // Size keeps its default.
                object item = row["CHARACTER_MAXIMUM_LENGTH"];
                if (item != null)
                {
                    String v = item.ToString();
                    if (!v.Equals("")) info.Size = int.Parse(v);
                    // Sizes above 65535 are stored as 0; for example a length of 100000 gives Size
                    // 0, while 255 stays 255.
                    if (info.Size > 65535) info.Size = 0;
                }
                
                item = row["DATA_TYPE"];
                if (item != null)
                {
                    String v = item.ToString();
                    // Only the type names GetDataTypeByMySqlType lists are mapped; matching is
                    // case-sensitive and any other name becomes DataType.Unknown.
                    if (!v.Equals("")) info.FieldType = GetDataTypeByMySqlType(v);
                }
                fields.Add(info);
            }
       }

        /// <summary>
        /// Describes the columns a query would return without reading its rows, using the reader's
        /// schema table in place of the catalog.
        /// </summary>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            
            CheckConnection();

            NpgsqlCommand command = new NpgsqlCommand(sql, Connection);
            // SchemaOnly asks the provider for column metadata only, so no result rows are
            // fetched.
            NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
            try
            {
                DataTable table = reader.GetSchemaTable();
                foreach (DataRow row in table.Rows)
                {
                    DbFieldInfo info = new DbFieldInfo();
                    info.Name = (string)row["ColumnName"];
                    object item;
                    item = row["ColumnSize"];
                    if (item != null)
                    {
                        String v = item.ToString();
                        if (!v.Equals("")) info.Size = int.Parse(v);
                        if (info.Size > 65535) info.Size = 0;
                    }
                    // DataTypeName holds the provider's type name, such as "integer", which maps
                    // to DataType.Int.
                    item = row["DataTypeName"];
                    if (item != null)
                    {
                        String v = item.ToString();
                        if (!v.Equals("")) info.FieldType = GetDataTypeByMySqlType(v);
                    }
                    fields.Add(info);
                }
            }
            finally
            {
                // Closing in finally frees the connection for the next command even when the
                // schema rows fail to read.
                reader.Close();
            }
        }

        /// <summary>
        /// Builds links between distinct tables from the information_schema foreign-key rows; only
        /// table and column names are kept, not schemas.
        /// </summary>
        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CheckConnection();

            // A constraint name is unique only within its table, so the key columns are joined by
            // schema, table and name; the query does not filter on dbName or schemaName, so every
            // foreign key visible to the connection is read.
            string SQLCommand = @"SELECT
                    tc.table_name, kcu.column_name, 
                    ccu.table_name AS foreign_table_name,
                    ccu.column_name AS foreign_column_name 
                FROM 
                    information_schema.table_constraints AS tc 
                    JOIN information_schema.key_column_usage AS kcu ON tc.constraint_name = kcu.constraint_name
                        AND tc.table_schema = kcu.table_schema AND tc.table_name = kcu.table_name
                    JOIN information_schema.constraint_column_usage AS ccu ON ccu.constraint_name = tc.constraint_name
                WHERE constraint_type = 'FOREIGN KEY'";

            NpgsqlCommand command = Connection.CreateCommand();
            command.CommandText = SQLCommand;
            
            NpgsqlDataReader reader = command.ExecuteReader();
            try
            {

                // Each row is one column pair of a foreign key, with the referencing table as
                // primaryTable and the referenced table as foreignTable.
                while (reader.Read())
                {
                    string primaryTable = reader["table_name"].ToString();
                    string primaryColumn = reader["column_name"].ToString();
                    string foreignTable = reader["foreign_table_name"].ToString();
                    string foreignColumn = reader["foreign_column_name"].ToString();
                    // A self-referencing key is skipped, and once FindByTableNames finds a link
                    // for a table pair, further rows for that pair add nothing, so a two-column
                    // key yields one link.
                    if (!primaryTable.Equals(foreignTable) && links.FindByTableNames(primaryTable, foreignTable) == null)
                        links.Add(new DbLinkInfo(primaryTable, foreignTable, primaryColumn, foreignColumn));
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Maps a type name from the schema tables to a DataType; unsigned and fractional numeric
        /// names all come out as Float or one of the integer kinds listed. PostgreSQL's own names
        /// stand beside the MySQL names they mean.
        /// </summary>
        private DataType GetDataTypeByMySqlType(String mysqltype)
        {
            // For example "character varying" gives String, "timestamp with time zone" gives
            // DateTime, and "boolean" falls to the default and gives Unknown.
            switch (mysqltype)
            {
                case TINYINT:    return DataType.SmallInt;
                case SMALLINT: return DataType.SmallInt;
                case INT: case "integer": return DataType.Int;
                case BIGINT: return DataType.Int64;
                case MEDIUMINT: return DataType.Int64;
                case FLOAT: return DataType.Float;
                case DOUBLE: return DataType.Float;
                case REAL: return DataType.Float;
                case DECIMAL: return DataType.Float;
                case NUMERIC: return DataType.Float;
                case VARCHAR: case "character varying": case "character": return DataType.String;
                case TINYTEXT: return DataType.String;
                case TEXT: return DataType.String;
                // Only the medium and long text names map to Memo; "text" itself maps to String
                // above.
                case MEDIUMTEXT: return DataType.Memo;
                case LONGTEXT: return DataType.Memo;
                case TINYBLOB: return DataType.Image;
                case BLOB: return DataType.Image;
                case MEDIUMBLOB: return DataType.Image;
                case LONGBLOB: return DataType.Image;
                case DATE: return DataType.Date;
                case TIME: return DataType.Time;
                case DATETIME: return DataType.DateTime;
                case TIMESTAMP: case "timestamp without time zone": case "timestamp with time zone": return DataType.DateTime;
                default: return DataType.Unknown;
            }
        }

        /// <summary>
        /// The adapter uses sqlText as its select command on the current Connection, which must
        /// already be set for a fill to work.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(string sqlText){
            return new NpgsqlDataAdapter(sqlText, this.Connection);
        }

    }
}
