/*
 * Connects the EasyQuery database-gate framework to MySQL through MySql.Data's ADO.NET classes.
 * The overridden Core* methods each clear the caller's list and then fill it with database, table,
 * view, column or foreign-key information. That information comes from the connection's GetSchema
 * collections, from a schema-only reader over arbitrary SQL, or from an INFORMATION_SCHEMA query.
 * Every column path sends the type name through one lowercase lookup that maps it to the
 * framework's DataType values. All of these calls share the single connection held by the base
 * class, and the table, field and link readers call CheckConnection before using it.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

using MySql.Data.Types;
using MySql.Data.MySqlClient;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.MySqlDataGate
{
    /// <summary>
    /// Gate for MySQL that the base DbGate drives through its overridden members; the name, gate id
    /// and dialect strings below identify it to that framework.
    /// </summary>
    public class MySqlGate : DbGate
    {
        #region static members

        /// <summary>
        ///  Registers itself in DBGates catalog
        /// </summary>
        public static void Register()
        {
            // Hands this type to the base catalog, so the gate becomes known there only after this
            // is called.
            DbGate.Register(typeof(MySqlGate));
        }

        #endregion

        #region Public fields =======================================================
        public override string GetName()
        {
            return "MySQL";
        }

        public override string GetGateId()
        {
            return "MYSQL";
        }

        public override string GetSqlDialect()
        {
            return "MYSQL";
        }
                
        /// <summary>
        /// Typed view of the base connection: the getter uses an as-cast, so it yields null if the
        /// base holds a connection that is not a MySqlConnection.
        /// </summary>
        public MySqlConnection Connection
        {
            get { return GetConnection() as MySqlConnection; }
            set { SetConnection(value); }
        }
        #endregion

        #region DbGate members ======================================================

        /// <summary>
        /// Supplies the user-id key name to the base class.
        /// </summary>
        protected override string GetUidName()
        {
            return "UID";
        }

        /// <summary>
        /// Supplies the password key name to the base class.
        /// </summary>
        protected override string GetPwdName()
        {
            return "PWD";
        }

        #region GetDataBases
        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();

            // Reads the provider's "Databases" schema collection; each row contributes its
            // database_name value as one DbInfo.
            DataTable table = Connection.GetSchema("Databases");

            Object name;
            foreach (DataRow row in table.Rows)
            {
                name = row["database_name"];
                if (name != null)
                    databases.Add(new DbInfo(name.ToString()));
            }
        }
        #endregion

        #region GetTables
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
			
			CheckConnection();

            // Only the second restriction slot is set, from schemaName; the others stay null and
            // do not narrow the query.
            String[] restrictions = new String[3];
            if (schemaName != null && schemaName != "")
                restrictions[1] = schemaName;

            DataTable table = Connection.GetSchema("Tables", restrictions);

            String db;
            String tableName;
            foreach (DataRow row in table.Rows)
            {
                db = (String)row["TABLE_SCHEMA"];
                // dbName is applied here in code rather than as a restriction, and an empty or
                // null dbName keeps rows from every schema.
                if (String.IsNullOrEmpty(dbName) || Utils.TextEq(db, dbName))
                {
                    tableName = (String)row["TABLE_NAME"];
                    // Stores TABLE_SCHEMA as the database part and an empty schema part, so a
                    // MySQL database plays the role other gates give to a catalog.
                    tables.Add(new DbTableInfo(db, "", tableName));
                }
            }

            // Views are appended after the tables into the same list, filtered by dbName in the
            // same way, and are given the same empty schema part.
            table = Connection.GetSchema("Views", restrictions);
            String viewName;
            foreach (DataRow row in table.Rows)
            {
                db = (String)row["TABLE_SCHEMA"];
                if (String.IsNullOrEmpty(dbName) || Utils.TextEq(db, dbName))
                {
                    viewName = (String)row["TABLE_NAME"];
                    tables.Add(new DbTableInfo(db, "", viewName));
                }
            }
        }
        #endregion

        #region GetFields
        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            
            CheckConnection();
            
            // Restriction order is schemaName, dbName, then tableName, with empty names left null
            // so they do not filter.
            String[] restrictions = new String[4];
            if (schemaName != null && schemaName != "") restrictions[0] = schemaName;
            if (dbName != null && dbName != "") restrictions[1] = dbName;
            restrictions[2] = tableName;

            DataTable schemaTable = Connection.GetSchema("Columns", restrictions);
            Object obj;
            String lfld;
            DbFieldInfo fieldInfo;

            foreach (DataRow schemaRow in schemaTable.Rows)
            {
                fieldInfo = new DbFieldInfo();
                
                fieldInfo.Name = (String)schemaRow["COLUMN_NAME"];
                // A DBNull length passes the null check but its ToString gives "", so Size is left
                // untouched for non-character columns.
                obj = schemaRow["CHARACTER_MAXIMUM_LENGTH"];
                if (obj != null)
                {
                    lfld = obj.ToString();
                    if (lfld != "") fieldInfo.Size = Int64.Parse(lfld);
                    // Lengths above 65535 are reset to 0; a length of 4294967295 therefore ends up
                    // as Size 0.
                    if (fieldInfo.Size > 65535) fieldInfo.Size = 0;
                }

                obj = schemaRow["DATA_TYPE"];
                if (obj != null)
                {
                    lfld = obj.ToString();
                    if (lfld != "") 
                        fieldInfo.FieldType = GetDataTypeByMySqlType(lfld);
                }

                fields.Add(fieldInfo);
            }
        }
        #endregion

        #region GetFieldsBySQL

        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();

            CheckConnection();

            MySqlCommand cmd = new MySqlCommand(sql, Connection);
            // SchemaOnly asks the provider for column metadata without returning data rows, so the
            // given SQL only has to describe its result shape.
            MySqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
            // The finally block closes the reader even when the schema rows fail to read, so the
            // connection is not left busy with an open reader.
            try
            {
                DataTable schemaTable = rdr.GetSchemaTable();

                Object obj;
                String lfld;
                DbFieldInfo fieldInfo;

                foreach (DataRow schemaRow in schemaTable.Rows)
                {
                    fieldInfo = new DbFieldInfo();

                    fieldInfo.Name = (String)schemaRow["ColumnName"];
                    obj = schemaRow["ColumnSize"];
                    if (obj != null)
                    {
                        lfld = obj.ToString();
                        // ColumnSize is parsed as Int32 and then widened, and the same 65535 cap
                        // as the Columns path follows.
                        if (lfld != "") fieldInfo.Size = (Int64)Int32.Parse(lfld);
                        if (fieldInfo.Size > 65535) fieldInfo.Size = 0;
                    }

                    // The type name comes from the reader at this row's position in the schema
                    // table and is lowercased to match the lookup constants.
                    obj = rdr.GetDataTypeName(schemaTable.Rows.IndexOf(schemaRow)).ToLower();
                    if (obj != null)
                    {
                        lfld = obj.ToString();
                        if (lfld != "")
                            fieldInfo.FieldType = GetDataTypeByMySqlType(lfld);
                    }

                    fields.Add(fieldInfo);
                }
            }
            finally
            {
                rdr.Close();
            }
        }

        #endregion

        #region GetLinks

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();

            CheckConnection();

            StringBuilder sb = new StringBuilder();
            if (schemaName != null && schemaName != "")
                sb.Append("sch.name = '" + schemaName + "'");

            // Selects every foreign-key column pair whose referenced table lies in one schema,
            // ordered by table and column so the first row per table pair is predictable.
            string lstr = @"SELECT table_name,  column_name, referenced_table_name,  referenced_column_name  
                    FROM INFORMATION_SCHEMA.key_column_usage 
                    WHERE referenced_table_schema = @dbName 
                    AND referenced_table_name IS NOT NULL 
                    ORDER BY table_name, column_name;";

            MySqlCommand lcmd = Connection.CreateCommand();
            lcmd.CommandText = lstr;
            // The parameter is bound to the connection's current database, Connection.Database.
            lcmd.Parameters.AddWithValue("@dbName", Connection.Database);
            MySqlDataReader lrdr = lcmd.ExecuteReader();
            try
            {
                while (lrdr.Read())
                {
                    string ltabname1 = lrdr["table_name"].ToString();
                    string lfname1 = lrdr["column_name"].ToString();
                    string ltabname = lrdr["referenced_table_name"].ToString();
                    string lfname = lrdr["referenced_column_name"].ToString();

                    // Rows where a table references itself are skipped, so no link joins a table
                    // to itself.
                    if (ltabname1 == ltabname) continue;

                    // Only the first row for a given table pair is kept. For example, two keys
                    // from one table to the same target yield a single link whose columns come
                    // from the row that sorts first.
                    if (links.FindByTableNames(ltabname1, ltabname) == null)
                        links.Add(new DbLinkInfo(ltabname1, ltabname, lfname1, lfname)) ;
                }
            }
            finally
            {
                lrdr.Close();
            }
        }

        #endregion

        #region GetDataType
        /// <summary>
        /// Maps a lowercase MySQL type name to the framework's DataType. Any name not listed,
        /// including one with different case, falls through to ftUnknown.
        /// </summary>
        private DataType GetDataTypeByMySqlType(String mysqltype)
        {
            switch (mysqltype)
            {
                // tinyint and smallint map to ftExtInt, while int alone maps to ftInteger.
                case TINYINT:
                case SMALLINT:
                    return DataType.ftExtInt;
                case INT:
                    return DataType.ftInteger;
                // mediumint, bigint and set all map to ftLargeInt.
                case MEDIUMINT:
                case BIGINT:
                case SET :
                    return DataType.ftLargeInt;
                // All five approximate and fixed-point numeric names map to ftFloat.
                case FLOAT:
                case DOUBLE:
                case REAL:
                case DECIMAL:
                case NUMERIC:
                    return DataType.ftFloat;
                case CHAR:
                case VARCHAR:
                    return DataType.ftString;
                case TEXT:
                case TINYTEXT:
                case MEDIUMTEXT:
                case LONGTEXT:
                    return DataType.ftMemo;
                case TINYBLOB:
                case BLOB:
                case MEDIUMBLOB:
                case LONGBLOB:
                    return DataType.ftBlob;
                case DATE:
                    return DataType.ftDate;
                case TIME:
                    return DataType.ftTime;
                case DATETIME:
                case TIMESTAMP:
                    return DataType.ftDateTime;
                
                // Every spatial type name maps to ftWideMemo.
                case GEOMETRY:
                case POINT:
                case LINESTRING:
                case POLYGON:
                case GEOMETRYCOLLECTION:
                case MULTIPOINT:
                case MULTILINESTRING:
                case MULTIPOLYGON:
                    return DataType.ftWideMemo;
                default:
                    return DataType.ftUnknown;
            }
        }
        #endregion
        #endregion

        #region Errors processing ===================================================
        /// <summary>
        /// Nested exception type that carries only a message.
        /// </summary>
        public class Error : Exception
        {
            public Error(String message) : base(message)
            {
            }
        }
        #endregion

        #region OLE members
        /// <summary>
        /// Returns a fresh MySqlConnection, which is the connection type the Connection property
        /// casts to.
        /// </summary>
        protected override DbConnection CreateConnection()
        {
            return new MySqlConnection();
        }
        
        #endregion

        #region Private constants
        /// <summary>
        /// Lowercase type names matched by the switch in GetDataTypeByMySqlType.
        /// </summary>
        private const String TINYINT = "tinyint";
        private const String SMALLINT = "smallint";
        private const String MEDIUMINT = "mediumint";
        private const String INT = "int";
        private const String BIGINT = "bigint";
        
        private const String FLOAT = "float";
        private const String DOUBLE = "double";
        private const String REAL = "real";
        private const String DECIMAL = "decimal";        
        private const String NUMERIC = "numeric";
        
        private const String CHAR = "char";
        private const String VARCHAR = "varchar";

        private const String TINYTEXT = "tinytext";
        private const String TEXT = "text";
        private const String MEDIUMTEXT = "mediumtext";
        private const String LONGTEXT = "longtext";

        private const String TINYBLOB = "tinyblob";
        private const String BLOB = "blob";
        private const String MEDIUMBLOB = "mediumblob";
        private const String LONGBLOB = "longblob";

        private const String DATE = "date";
        private const String TIME = "time";
        private const String DATETIME = "datetime";
        private const String TIMESTAMP = "timestamp";

        private const String SET = "set";

        private const String GEOMETRY = "geometry";
        private const String POINT = "point";
        private const String LINESTRING = "linestring";
        private const String POLYGON = "polygon";
        private const String GEOMETRYCOLLECTION = "geometrycollection";
        private const String MULTIPOINT = "multipoint";
        private const String MULTILINESTRING = "multilinestring";
        private const String MULTIPOLYGON = "multipolygon";
        #endregion

        #region Public methods
        /// <summary>
        /// Builds an adapter with sqlText as its select command, bound to the current connection.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            return new MySqlDataAdapter(sqlText, Connection);
        }
        #endregion
    }
}
