/*
 * Connects EasyQuery's database layer to SQL Server Compact by supplying a SqlCeConnection,
 * reading table, column and foreign-key metadata from the INFORMATION_SCHEMA views, and mapping
 * SQL type names to EasyQuery DataType values. Each Core* override clears its target list, calls
 * CheckConnection, and then runs a query whose reader it closes before returning. The table and
 * column overrides hand the work to private reader helpers. Column types, whether they come from
 * INFORMATION_SCHEMA.COLUMNS or from a result schema, all go through GetDataTypeBySqlType, so the
 * static typeMap alone decides the type mapping.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Text;

using Korzh.EasyQuery.Db;


namespace Korzh.EasyQuery.SqlCEDBGate
{
    /// <summary>
    /// Database gate for Microsoft SQL Server CE Database. 
    /// Works with EasyQuery SQL platform and is used to translate queries to SQL
    /// and execute queries against Microsoft SQL Server CE database.
    /// </summary>
    /// <remarks>Uses SqlServerCe namespace for work with database.</remarks>
    /// <seealso cref="Korzh.EasyQuery.Db.DbGate.GetName"/>
    /// <seealso cref="Korzh.EasyQuery.Db.DbGate.GetDataAdapter"/>
    public class SqlCeGate : Korzh.EasyQuery.Db.DbGate
    {
        /// <summary>
        /// Shared by all instances and filled once in the static constructor. It uses Hashtable's
        /// default comparer, so lookups are case-sensitive against these lower-case keys.
        /// </summary>
        static Hashtable typeMap;

        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so each SQL type name may appear only once in
        /// this list.
        /// </summary>
        static SqlCeGate()
        {
            typeMap = new Hashtable();
            typeMap.Add("bigint", DataType.Int64);
            // numeric and decimal map to different types: numeric becomes Float, while decimal
            // joins the money types as Currency.
            typeMap.Add("numeric", DataType.Float);
            typeMap.Add("bit", DataType.Boolean);
            typeMap.Add("smallint", DataType.SmallInt);
            typeMap.Add("decimal", DataType.Currency);
            typeMap.Add("smallmoney", DataType.Currency);
            typeMap.Add("int", DataType.Integer);
            typeMap.Add("tinyint", DataType.SmallInt);
            typeMap.Add("money", DataType.Currency);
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
            typeMap.Add("text", DataType.Memo);
            typeMap.Add("nchar", DataType.String);
            typeMap.Add("nvarchar", DataType.String);
            typeMap.Add("ntext", DataType.Memo);
            typeMap.Add("binary", DataType.Binary);
            typeMap.Add("varbinary", DataType.Binary);
        }

        public static void Register()
        {
            Db.DbGate.Register(typeof(SqlCeGate));
        }

        public override string GetGateId()
        {
            return "MSSQLCE";
        }

        public override string GetName()
        {
            return "Sql Server CE";
        }

        /// <summary>
        /// Hides the base property to expose the typed connection. The getter uses `as`, so it
        /// yields null when the stored connection is not a SqlCeConnection.
        /// </summary>
        public new SqlCeConnection Connection
        {
            get { return base.GetConnection() as SqlCeConnection; }
            set { base.SetConnection(value); }
        }
        /// <summary>
        /// Returns a new SqlCeConnection with no connection string set.
        /// </summary>
        protected override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }

        /// <summary>
        /// Reads every row of INFORMATION_SCHEMA.TABLES and takes the table name from ordinal 2.
        /// The catalog is always empty, and schemaName is copied into each entry without filtering
        /// rows. dbName is not used. Entries are appended, so the caller is the one that clears the
        /// list.
        /// </summary>
        private void CoreGetTablesByReader(string dbName, string schemaName, DbTableInfoList tables)
        {
            SqlCeCommand cmd = this.Connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.TABLES";

            DbDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                string tableName = (string)dr[2];
                tables.Add(new DbTableInfo("", schemaName, tableName));
            }
            dr.Close();
        }

        /// <summary>
        /// Clearing first keeps repeated calls from piling up duplicate entries. CheckConnection
        /// runs before the helper creates its command.
        /// </summary>
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            this.CheckConnection();
            CoreGetTablesByReader(dbName, schemaName, tables);
        }

        /// <summary>
        /// Scans the columns of every table and keeps only the rows whose ordinal 2 matches
        /// tableName, ignoring case. Ordinal 3 is used as the column name, 11 as the type name and
        /// 13 as the size.
        /// </summary>
        private void CoreGetFieldsByReader(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            SqlCeCommand cmd = this.Connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.COLUMNS";

            DbDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                string dbTableName = (string)dr[2];
                if (string.Compare(dbTableName, tableName, true) == 0)
                {
                    DbFieldInfo field = new DbFieldInfo();
                    field.Name = (string)dr[3];
                    object sqlTypeObj = dr[11];
                    // A DBNull value passes the null check, but its ToString returns an empty
                    // string, so the empty-string test below is what skips it.
                    if (sqlTypeObj != null)
                    {
                        String sqlType = sqlTypeObj.ToString();
                        if (sqlType != "")
                        {
                            // The name is passed without lower-casing, so it matches typeMap only
                            // if the reader already returns it in lower case.
                            field.FieldType = GetDataTypeBySqlType(sqlType);
                        }
                    }
                    sqlTypeObj = dr[13];
                    if (sqlTypeObj != null)
                    {
                        String sqlType = sqlTypeObj.ToString();
                        if (sqlType != "")
                        {
                            // int.Parse throws if the text is not an integer.
                            field.Size = int.Parse(sqlType);
                        }
                        // Any size above 65535 is reset to 0. For example, 70000 becomes 0, while
                        // 4000 is kept.
                        if (field.Size > UInt16.MaxValue) field.Size = 0; //-1 for varchar(max) or nvarchar(max)
                    }

                    fields.Add(field);
                }
            }
            dr.Close();
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            this.CheckConnection();
            CoreGetFieldsByReader(dbName, schemaName, tableName, fields);
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            this.CheckConnection();

            StringBuilder strWhere = new StringBuilder();
            // The schema filter is added only for a non-empty schema name; the parameter is bound
            // below under the same condition so the SQL and its parameters stay in step. SQL CE
            // leaves TABLE_SCHEMA empty (NULL), so such rows pass.
            if ((schemaName != null) && (schemaName != ""))
            {
                strWhere.Append("(kcu1.TABLE_SCHEMA IS NULL OR kcu1.TABLE_SCHEMA = @schemaName)");
            }


            // kcu1 supplies the referencing (foreign-key) side, and kcu2 supplies the columns of
            // the unique constraint it points to. Because the joins match on constraint names
            // only, a multi-column key yields several column pairings.
            String sql = @"SELECT kcu1.TABLE_NAME as FK_TABLE_NAME, 
                                  kcu1.COLUMN_NAME as FK_COLUMN_NAME, 
                                  kcu2.TABLE_NAME as PK_TABLE_NAME, 
                                  kcu2.COLUMN_NAME as PK_COLUMN_NAME
                           FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS rc 
                           INNER JOIN
                               INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS kcu1 ON rc.CONSTRAINT_NAME = kcu1.CONSTRAINT_NAME 
                           INNER JOIN
                               INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS kcu2 ON rc.UNIQUE_CONSTRAINT_NAME = kcu2.CONSTRAINT_NAME 
";

            if (strWhere.Length > 0)
            {
                sql += " WHERE " + strWhere.ToString();
            }

            SqlCeCommand cmd = this.Connection.CreateCommand();
            cmd.CommandText = sql;
            if (strWhere.Length > 0)
            {
                cmd.Parameters.AddWithValue("@schemaName", schemaName);
            }

            SqlCeDataReader dr = cmd.ExecuteReader();
            // The finally block closes the reader even if reading a row throws.
            try
            {
                while (dr.Read())
                {
                    String pkTableName = dr["PK_TABLE_NAME"].ToString();
                    String pkColumnName = dr["PK_COLUMN_NAME"].ToString();
                    String fkTableName = dr["FK_TABLE_NAME"].ToString();
                    String fkColumnName = dr["FK_COLUMN_NAME"].ToString();
                    // Self-references are skipped, so a table linked to itself produces no link.
                    if (pkTableName != fkTableName)
                    {
                        // Only the first row for a given (PK table, FK table) pair is kept. Any
                        // other columns or constraints between the same two tables are dropped.
                        if (links.FindByTableNames(pkTableName, fkTableName) == null)
                        {
                            links.Add(new DbLinkInfo(pkTableName, fkTableName, pkColumnName, fkColumnName));
                        }
                    }
                }
            }
            finally
            {
                dr.Close();
            }
        }

        #region Abstract overrides

        public SqlCeGate()
            : base()
        {
        }

        #endregion

        #region Virtual overrides

        /// <summary>
        /// The adapter is bound to the typed Connection property as it stands when this method is
        /// called.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(String sqlText)
        {
            return new SqlCeDataAdapter(sqlText, this.Connection);
        }

        /// <summary>
        /// Returns the connection string unchanged, without building it from separate parts.
        /// </summary>
        protected override string AssembleConnectionString()
        {
            return this.ConnectionString;
        }

        #endregion

        /// <summary>
        /// CommandBehavior.SchemaOnly asks the provider for column information only, so no rows are
        /// read.
        /// </summary>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            this.CheckConnection();
            SqlCeCommand cmd = new SqlCeCommand(sql, this.Connection);
            SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
            DataTable schema = dr.GetSchemaTable();
            // The schema table's DataType holds CLR types, so the SQL type name the reader reports
            // for each column is looked up in typeMap.
            foreach (DataRow row in schema.Rows)
            {
                DbFieldInfo field = new DbFieldInfo();
                field.Name = (string)row["ColumnName"];
                // The value is unboxed directly to int, so the cast throws if ColumnSize holds
                // another type or DBNull.
                field.Size = (int)row["ColumnSize"];
                // ColumnOrdinal is used to ask the reader for that column's SQL type name, which
                // is lower-cased to fit typeMap's keys. For example, "NVarChar" becomes "nvarchar"
                // and maps to String.
                field.FieldType = GetDataTypeBySqlType(dr.GetDataTypeName(Convert.ToInt32(row["ColumnOrdinal"])).ToLower());
                fields.Add(field);
            }
            dr.Close();
        }

        /// <summary>
        /// Names missing from typeMap fall back to Unknown. For example, "uniqueidentifier" is not
        /// a key, so the indexer returns null and the result is DataType.Unknown. A null sqlType
        /// makes the Hashtable indexer throw ArgumentNullException.
        /// </summary>
        protected DataType GetDataTypeBySqlType(string sqlType)
        {
            Object res = typeMap[sqlType];
            if (res == null) return DataType.Unknown;
            return (DataType)res;
        }

    }
}
