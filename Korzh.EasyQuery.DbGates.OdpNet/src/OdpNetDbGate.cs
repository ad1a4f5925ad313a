/*
 * Connects EasyQuery's DbGate to Oracle through the managed ODP.NET provider and reads the
 * metadata that DbGate asks for: tables and views, foreign-key links, and column names, sizes and
 * types. A static constructor fills two lookups that all instances share: Oracle type names to
 * DataType values, and system schema owners whose tables are hidden. Each Core* method clears its
 * output list and calls CheckConnection before it runs a query on Connection. Columns come from
 * the per-instance allColumnsTable when it is set, and otherwise from the provider's "Columns"
 * schema collection.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

using Oracle.ManagedDataAccess.Client;

using Korzh.EasyQuery.Db;


namespace Korzh.EasyQuery.DbGates
{
    public class OdpNetDbGate : DbGate
    {
        public static void Register()
        {
            // Passes this gate's type to DbGate.Register.
            DbGate.Register(typeof(OdpNetDbGate));
        }

        public override string GetName()
        {
            return "Oracle (ODP.NET)";
        }

        public override string GetSqlDialect()
        {
            return "Oracle";
        }

        /// <summary>
        /// Owner names whose tables CoreGetTables drops. Only the keys are read, and the default
        /// comparer makes the lookup case-sensitive.
        /// </summary>
        static Dictionary<string, bool> sysUsers;
        /// <summary>
        /// Maps an Oracle type name to a DataType. A Hashtable indexer returns null for a missing
        /// key, and GetDataTypeByOracleType relies on that.
        /// </summary>
        static Hashtable typeMap;

        private DataTable allColumnsTable;

        /// <summary>
        /// Runs once, before the type is first used. Add throws on a duplicate key, so each name
        /// may appear only once in these lists.
        /// </summary>
        static OdpNetDbGate()
        {
            sysUsers = new Dictionary<string, bool>();

            typeMap = new Hashtable();
            typeMap.Add("CHAR", DataType.String);
            typeMap.Add("NCHAR", DataType.String);
            typeMap.Add("VARCHAR", DataType.String);
            typeMap.Add("VARCHAR2", DataType.String);
            typeMap.Add("NVARCHAR2", DataType.String);
            typeMap.Add("NUMBER", DataType.Decimal);
            typeMap.Add("PLS_INTEGER", DataType.Integer);
            typeMap.Add("BINARY_INTEGER", DataType.Integer);
            typeMap.Add("LONG", DataType.String);
            typeMap.Add("DATE", DataType.Date);
            // A type reported with a precision suffix is looked up by the part before the suffix.
            typeMap.Add("TIMESTAMP", DataType.DateTime);
            typeMap.Add("INTERVAL DAY", DataType.Integer);
            typeMap.Add("INTERVAL YEAR", DataType.Integer);

            sysUsers.Add("SYS", true);
            sysUsers.Add("SYSTEM", true);
            sysUsers.Add("CTXSYS", true);
            sysUsers.Add("DBSNMP", true);
            sysUsers.Add("DMSYS", true);
            sysUsers.Add("EXFSYS", true);
            sysUsers.Add("LBACSYS", true);
            sysUsers.Add("MDSYS", true);
            sysUsers.Add("OLAPSYS", true);
            sysUsers.Add("ORDSYS", true);
            sysUsers.Add("SYSMAN", true);
            sysUsers.Add("TSMSYS", true);
            sysUsers.Add("WMSYS", true);
            sysUsers.Add("XDB", true);
        }

        public OdpNetDbGate()
        {
            // With false, CoreGetTables reads SYS.ALL_OBJECTS, which covers every owner the
            // session can see, instead of USER_OBJECTS.
            OnlyUserTables = false;
        }

        // public member properties

        public OracleConnection Connection
        {
            get
            {
                // The "as" cast yields null, rather than throwing, when the base class holds a
                // connection that is not an OracleConnection.
                return GetConnection() as OracleConnection;
            }
            set
            {
                SetConnection(value);
            }
        }

        // protected methods

        protected override DbConnection CreateConnection()
        {
            return new OracleConnection();
        }
       
        /// <summary>
        /// Returns the UserID property when it is non-empty, and otherwise the "User Id" value from
        /// the connection string. For example, "Data Source=X;User Id=scott;Password=p" gives
        /// "scott". The key match ignores case and surrounding spaces, but it needs exactly one
        /// space inside the key. A value that contains '=' is cut at that character. Returns ""
        /// when no key matches.
        /// </summary>
        string GetUserId()
        {
            if ((UserID != null) && (UserID != ""))
                return UserID;
            var connstring = Connection.ConnectionString;
            foreach (string fld in connstring.Split(';'))
            {
                var arr = fld.Split('=');
                if (arr.Length > 1 && arr[0].Trim().ToLower() == "user id")
                  return arr[1].Trim();
            }
            return "";
        }

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
            // Clearing first means repeated calls leave exactly one entry in the list.
            CheckConnection();
            // The Oracle provider has no "Databases" collection: a connection reaches the one
            // database that its data source names.
            databases.Add(new DbInfo(Connection.DataSource));

        }

        private bool IsSystemUser(string userName)
        {
           // This is an exact, case-sensitive match, so "sys" in lowercase is not treated as a
           // system user.
           if (sysUsers.ContainsKey(userName))
               return true;
           return false;
        }

        /// <summary>
        /// When true, tables are read from USER_OBJECTS, and each row's owner is the user id taken
        /// from GetUserId.
        /// </summary>
        public bool OnlyUserTables
        {
            get;
            set;
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CheckConnection();
            string curUser = GetUserId();
            StringBuilder sql = new StringBuilder(200);
            if (OnlyUserTables)
            {
                // USER_OBJECTS has no OWNER column, so the bound :owner parameter supplies one.
                // This keeps the column layout the same as in the ALL_OBJECTS query.
                sql.Append("select OBJECT_NAME, :owner AS OWNER from USER_OBJECTS where object_type='TABLE'");
            }
            else
            {
                sql.Append("select OBJECT_NAME, OWNER from SYS.ALL_OBJECTS where object_type='TABLE'");
            }
            if (UseViews)
            {
                // Views join through an OR in the same WHERE clause, which at this point holds
                // only the TABLE condition.
                sql.Append(" OR object_type='VIEW'");
            }
            sql.Append(" order by OWNER, OBJECT_NAME");

            using (var command = Connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                if (OnlyUserTables)
                {
                    // The parameter is added only in this branch, because only this SQL contains
                    // the :owner placeholder.
                    command.Parameters.Add(new OracleParameter("owner", curUser));
                }

                OracleDataReader dbReader = command.ExecuteReader();
                try
                {
                    while (dbReader.Read())
                    {
                        string tableName = dbReader[0].ToString();
                        string ownerName = dbReader.FieldCount > 1 ? dbReader[1].ToString() : curUser;
                        // System owners are filtered here, after the rows are read, so the SQL
                        // itself returns them.
                        if (!IsSystemUser(ownerName))
                            tables.Add(new DbTableInfo(dbName, ownerName, tableName));
                    }
                }
                finally
                {
                    // The reader is closed even if reading or adding throws. The using block
                    // disposes the command.
                    dbReader.Close();
                }
            }
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CheckConnection();
            // Pairs each referencing column (a) with the referenced key column (uc) at the same
            // position. A constraint with a null r_constraint_name cannot satisfy the equality
            // join, so only foreign keys produce rows. There is no ORDER BY, so the row order is
            // up to the database.
            string sql = @"SELECT a.table_name, a.column_name, uc.table_name foreign_table_name, uc.column_name foreign_column_name
                            FROM all_cons_columns a
                            JOIN all_constraints c ON a.owner = c.owner
                                AND a.constraint_name = c.constraint_name
                            JOIN all_constraints c_pk ON c.r_owner = c_pk.owner
                                   AND c.r_constraint_name = c_pk.constraint_name
                            join all_cons_columns uc on uc.owner = c_pk.owner
                                AND uc.constraint_name = c_pk.constraint_name
                                AND uc.position = a.position";

            using (var command = Connection.CreateCommand())
            {
                command.CommandText = sql;

                OracleDataReader dbReader = command.ExecuteReader();
                try
                {
                    while(dbReader.Read())
                    {
                        string tableName = dbReader["table_name"].ToString();
                        // Despite its name, primaryTableName holds the referencing column's name,
                        // and it becomes the third DbLinkInfo argument.
                        string primaryTableName = dbReader["column_name"].ToString();
                        string foreignTableName = dbReader["foreign_table_name"].ToString();
                        string foreignFieldName = dbReader["foreign_column_name"].ToString();

                        // Self-references are skipped, and only the first row read for each table
                        // pair is kept. A two-column key between ORDERS and CUSTOMERS therefore
                        // adds one link, using whichever column pair arrives first.
                        if (tableName != foreignTableName && links.FindByTableNames(tableName, foreignTableName) == null)
                            links.Add(new DbLinkInfo(tableName, foreignTableName, primaryTableName, foreignFieldName));
                    }
                }
                finally
                {
                    dbReader.Close();
                }
            }
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();

            string curUser = GetUserId().ToUpper();

            DataTable all_columns;
            DataRow[] all_columns_rows;

            if (allColumnsTable != null)
            {
                all_columns = allColumnsTable;
                // The cached table is filtered by table name only, so schemaName plays no part in
                // this path.
                all_columns_rows = allColumnsTable.Select("TABLE_NAME = '" + tableName + "'");
            }
            else
            {
                //MsSql style (we are not sure Oracle works in the same way)
                string[] restrictions = new string[2] { schemaName, tableName };
                all_columns = Connection.GetSchema("Columns", restrictions);
                all_columns_rows = all_columns.Select();
            }

            // Column positions are looked up once, before the loop. If a column is missing,
            // IndexOf returns -1, and indexing a row with -1 throws.
            int column_ColumnName = all_columns.Columns.IndexOf("COLUMN_NAME");
            int column_Length = all_columns.Columns.IndexOf("LENGTH");
            int column_DataType = all_columns.Columns.IndexOf("DATATYPE");

            foreach (DataRow row in all_columns_rows)
            {
                DbFieldInfo field = new DbFieldInfo();

                field.Name = (string)row[column_ColumnName];
                object sizeObj = row[column_Length];
                // A database null in a DataRow is DBNull.Value, not null, and it converts to "".
                // The empty-string check is what skips it. A value such as "4000" parses to 4000,
                // and text that is not an integer makes long.Parse throw.
                if (sizeObj != null)
                {
                    string sizeStr = sizeObj.ToString();
                    if (sizeStr != "" )
                        field.Size = long.Parse(sizeStr);
                }

                object dtypeObj = row[column_DataType];
                if (dtypeObj != null)
                {
                    string dtypeStr = dtypeObj.ToString();
                    // The same DBNull-to-"" rule applies here, so the field type is left unset
                    // when the type is null.
                    if (dtypeStr != "")
                        field.FieldType = GetDataTypeByOracleType(dtypeStr);
                }

                fields.Add(field);
            }
        }

        private DataType GetDataTypeByOracleType(string oraType)
        {
            // The lookup is exact and case-sensitive, so a type name (apart from a precision
            // suffix) must match a key such as "VARCHAR2" letter for letter.
            object t_obj = typeMap[oraType];
            // Examples: "NUMBER(10,2)" has no exact key, so its prefix "NUMBER" gives Decimal.
            // "TIMESTAMP(6) WITH TIME ZONE" gives DateTime through "TIMESTAMP". "INTERVAL DAY(2)
            // TO SECOND(6)" gives Integer through "INTERVAL DAY". parenPos > 0 ignores a '(' at
            // index 0.
            int parenPos = oraType.IndexOf('(');
            if (t_obj == null && parenPos > 0)
                t_obj = typeMap[oraType.Substring(0, parenPos).Trim()];
            if (t_obj == null)
                return DataType.Unknown;
            return (DataType)t_obj;
           
        }

        public override System.Data.Common.DbDataAdapter GetDataAdapter(string sqlText)
        {
            // The adapter is built on the current Connection property value.
            return new OracleDataAdapter(sqlText, Connection);
        }

        /// <summary>
        /// An exception that carries only a message.
        /// </summary>
        public class Error : Exception
        {
            public Error(string message) :
                base(message)
            { }
        }

    }
}
