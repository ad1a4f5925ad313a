/*
 * Connects the DbGate base to SQLite: it wraps a SQLiteConnection and reads table, view and column
 * metadata through the provider's GetSchema collections or, for a whole query, through a
 * schema-only reader. Each Core metadata method first clears its output list, then calls
 * CheckConnection, then fills the list. Column types are turned into DataType values through one
 * static lookup table that the static constructor fills once. Register passes this type to the
 * base class's Register.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;

using System.Data.SQLite;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.DbGates
{
    public class SQLiteGate : DbGate
    {
        public static void Register()
        {
            Register(typeof(SQLiteGate));
        }

        public override string GetGateId()
        {
            return "SQLITE";
        }

        public override string GetName()
        {
            return "SQLite";
        }

        /// <summary>
        /// The getter casts with "as", so it yields null when the base holds a connection of
        /// another type; the setter hands the value to SetConnection.
        /// </summary>
        public SQLiteConnection Connection
        {
            get { return GetConnection() as SQLiteConnection; }
            set { SetConnection(value); }
        }

        protected override DbConnection CreateConnection()
        {
            return new SQLiteConnection();
        }

        /// <summary>
        /// Reads column index 2 of each row as the table name; dbName is ignored, and every entry
        /// gets the passed schemaName rather than one read from the row.
        /// </summary>
        private void CoreGetTablesByReader(string dbName, string schemaName, DbTableInfoList tables)
        {
            SQLiteCommand cmd = Connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.TABLES";
            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var name = (string)reader[2];
                tables.Add(new DbTableInfo("", schemaName, name));
            }
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();

            CheckConnection();

            // Slots are catalog, schema and table; a null slot means no filter, which is why empty
            // names are left null. For example, dbName "" and schemaName "main" give {null,
            // "main", null}.
            var restrictions = new string[3];
            // catalog
            if (dbName != null && dbName != "")
                restrictions[0] = dbName;
            // schema
            if (schemaName != null && schemaName != "")
                restrictions[1] = schemaName;

            DataTable t = Connection.GetSchema("TABLES", restrictions);

            foreach (DataRow row in t.Rows)
            {
                string tbl_schema = "";
                // A DBNull schema turns into "" through ToString.
                object obj = row["TABLE_SCHEMA"];
                if (obj != null) tbl_schema = obj.ToString();
                
                string tbl_type = (string)row["TABLE_TYPE"];
                string tbl_name = (string)row["TABLE_NAME"];
                
                // The comparison ignores case, and rows of any other TABLE_TYPE are skipped.
                if (String.Compare(tbl_type, "table", true) == 0 || String.Compare(tbl_type, "view", true) == 0)
                    tables.Add(new DbTableInfo("", tbl_schema, tbl_name));
            }
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();

            CheckConnection();

            // Slots are catalog, schema, table and column; the column slot stays null, so every
            // column of the table is returned.
            var restrictions = new string[4];
            if (dbName != null && dbName != "")
                restrictions[0] = dbName;
            if (schemaName != null && schemaName != "")
                restrictions[1] = schemaName;
            restrictions[2] = tableName;

            DataTable t = Connection.GetSchema("COLUMNS", restrictions);

            foreach (DataRow row in t.Rows)
            {
                var field = new DbFieldInfo();
                field.Name = (string)row["COLUMN_NAME"];

                // A DBNull length gives "" and leaves Size at its default. Lengths above 65535
                // become 0, so 2147483647 is stored as 0. Int64.Parse throws on text that is not a
                // number.
                object obj = row["CHARACTER_MAXIMUM_LENGTH"];
                if (obj != null)
                {
                    string str = obj.ToString();
                    if (str != "") field.Size = Int64.Parse(str);
                    if (field.Size > 65535) field.Size = 0;
                }
                obj = row["DATA_TYPE"];
                if (obj != null)
                {
                    string str = obj.ToString();
                    if (str != "") field.FieldType = GetDataTypeBySqlType(str);
                }
                fields.Add(field);
            }
        }

		public SQLiteGate()
		{
		}

        /// <summary>
        /// The adapter is bound to whatever Connection holds at call time.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            return new SQLiteDataAdapter(sqlText, Connection);
        }

        /// <summary>
        /// Returns the base connection string unchanged rather than building one from parts.
        /// </summary>
        protected override string AssembleConnectionString()
        {
            return base.ConnectionString;
        }

        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();

            CheckConnection();

            var selectSQL = new SQLiteCommand(sql, Connection);
            // SchemaOnly returns the query's column metadata without reading any rows; the reader
            // is closed after the loop.
            var reader = selectSQL.ExecuteReader(CommandBehavior.SchemaOnly);
            DataTable t = reader.GetSchemaTable();

            foreach (DataRow row in t.Rows)
            {
                var field = new DbFieldInfo();
                
                field.Name = (string)row["ColumnName"];
                field.Size = (Int32)row["ColumnSize"];

                object obj = row["DataTypeName"];
                // Hashtable keys match case-sensitively, so a type name must equal a key exactly,
                // such as "integer"; any other name maps to None.
                field.FieldType = GetDataTypeBySqlType(obj.ToString());

                fields.Add(field);
            }

            reader.Close();
        }

        #region Type Mapping
        /// <summary>
        /// Shared by all instances and keyed by lowercase SQL type name, with boxed DataType
        /// values.
        /// </summary>
        static Hashtable typeMap = new Hashtable();
        /// <summary>
        /// Runs once, before the type is first used; Hashtable.Add throws on a duplicate key, so
        /// every name may appear only once.
        /// </summary>
        static SQLiteGate()
        {
            typeMap.Add("bigint", DataType.Long);
            typeMap.Add("numeric", DataType.Float);
            typeMap.Add("bit", DataType.Bool);
            typeMap.Add("smallint", DataType.Byte);
            typeMap.Add("decimal", DataType.Money);
            typeMap.Add("smallmoney", DataType.Money);
            typeMap.Add("int", DataType.Int);
            typeMap.Add("integer", DataType.Int);
            typeMap.Add("tinyint", DataType.Byte);
            typeMap.Add("money", DataType.Money);
            typeMap.Add("float", DataType.Float);
            typeMap.Add("real", DataType.Float);
            typeMap.Add("date", DataType.Date);
            typeMap.Add("datetimeoffset", DataType.DateTime);
            typeMap.Add("datetime", DataType.DateTime);
            typeMap.Add("datetime2", DataType.DateTime);
            typeMap.Add("smalldatetime", DataType.DateTime);
            typeMap.Add("timestamp", DataType.DateTime);
            typeMap.Add("time", DataType.Time);
            typeMap.Add("char", DataType.String);
            typeMap.Add("varchar", DataType.String);
            typeMap.Add("text", DataType.SString);            
            typeMap.Add("nchar", DataType.String);
            typeMap.Add("nvarchar", DataType.String);
            typeMap.Add("ntext", DataType.SString);
            typeMap.Add("binary", DataType.Blob);
            typeMap.Add("varbinary", DataType.Blob);
        }

        /// <summary>
        /// The indexer returns null for a missing key, so an unlisted type such as "blob" yields
        /// DataType.None.
        /// </summary>
        protected DataType GetDataTypeBySqlType(string sqlType)
        {
            object ret = typeMap[sqlType];
            if (ret == null)
                return DataType.None;
            else
                return (DataType)ret;
        }

        #endregion
    }
}
