/*
 * Reads Oracle schema metadata (tables, foreign-key links and columns) for the DbGate framework
 * through the System.Data.OracleClient provider. Each Core method clears its output list, calls
 * CheckConnection, then queries the data dictionary or the provider's schema collections and fills
 * the list. Table listing and column lookup both depend on the user id, which comes from UserID or
 * is parsed out of the connection string. Oracle column type names become DataType values through
 * a static map built once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using System.Data.Common;
using System.Collections;
using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.OracleDBGate
{
    public class OracleGate : DbGate
    {
        /// <summary>
        /// Owners whose tables are dropped from table listings. Matching is exact and
        /// case-sensitive, so only upper-case owner names, as the data dictionary returns them, are
        /// filtered.
        /// </summary>
        static HashSet<string> sysUsers = new HashSet<string>() { "SYS", "SYSTEM", "CTXSYS", "DBSNMP", "DMSYS", "EXFSYS", "LBACSYS", "MDSYS", "OLAPSYS", "ORDSYS", "SYSMAN", "TSMSYS", "WMSYS", "XDB" };
        /// <summary>
        /// Keys are Oracle type names and values are boxed DataType. A missing key yields null from
        /// the Hashtable rather than throwing, and GetDataTypeByOracleType relies on that.
        /// </summary>
        static Hashtable typeMap = new Hashtable();
        /// <summary>
        /// When non-null, CoreGetFields filters this table by TABLE_NAME alone, ignoring the
        /// schema, instead of calling GetSchema.
        /// </summary>
        DataTable allColumnsTable;

        public static void Register()
        {
            DbGate.Register(typeof(OracleGate));
        }

        public override string GetGateId()
        {
            return "ORACLE_CLIENT";
        }

        public override string GetName()
        {
            return "Oracle Client (obsolete)";
        }

        public override string GetSqlDialect()
        {
            return "Oracle";
        }

        static OracleGate()
        {
            // Keys are bare type names. A declared type such as VARCHAR2(50) is matched on the
            // text before its parenthesis in GetDataTypeByOracleType.
            typeMap.Add("CHAR", DataType.String);
            typeMap.Add("NCHAR", DataType.String);
            typeMap.Add("VARCHAR", DataType.String);
            typeMap.Add("VARCHAR2", DataType.String);
            typeMap.Add("NVARCHAR2", DataType.String);
            typeMap.Add("NUMBER", DataType.Number);
            typeMap.Add("PLS_INTEGER", DataType.Integer);
            typeMap.Add("BINARY_INTEGER", DataType.Integer);
            typeMap.Add("LONG", DataType.String);
            typeMap.Add("DATE", DataType.Date);
            typeMap.Add("TIMESTAMP", DataType.DateTime);
            typeMap.Add("INTERVAL DAY", DataType.Integer);
            typeMap.Add("INTERVAL YEAR", DataType.Integer);
        }

        public OracleGate()
            : base()
        {
            // By default tables of every visible owner are read from SYS.ALL_OBJECTS, not just the
            // connecting user's own.
            OnlyUserTables = false;
        }

        public OracleConnection Connection
        {
            get { return base.GetConnection() as OracleConnection; }
            set { base.SetConnection(value); }
        }


        protected override DbConnection CreateConnection()
        {
            return new OracleConnection();
        }

        private string GetUserId()
        {
            // An explicit UserID takes precedence over the connection string.
            if (UserID != null && UserID != "")
                return UserID;

            string s = Connection.ConnectionString;

            // Treats the connection string as name=value pairs split on ';'. For "Data
            // Source=X;User Id=scott;Password=p", the pair "User Id=scott" matches after trimming
            // and lower-casing, giving "scott". A value containing '=' is cut at its first '='. If
            // no pair matches, the result is an empty string.
            foreach (string param in s.Split(';'))
            {
                string[] nameValue = param.Split('=');
                if (nameValue.Length > 1)
                {
                    if (nameValue[0].Trim().ToLower() == "user id")
                        return nameValue[1].Trim();
                }
            }
            return "";
        }

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();

            CheckConnection();
            // The Oracle provider has no "Databases" collection: a connection reaches the one
            // database that its data source names.
            databases.Add(new DbInfo(Connection.DataSource));
        }

        private bool IsSystemUser(string userName)
        {
            return sysUsers.Contains(userName);
        }

        public bool OnlyUserTables { get; set; }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CheckConnection();

            // USER_OBJECTS has no OWNER column, so this id is written into the query as the owner,
            // with quotes doubled first.
            string currentUser = GetUserId();


            var sb = new StringBuilder(200);
            if (OnlyUserTables)
            {
                sb.Append(string.Format("select OBJECT_NAME, '{0}' AS OWNER from USER_OBJECTS where object_type='TABLE'", currentUser.Replace("'", "''")));
            }
            else
            {
                sb.Append("select OBJECT_NAME, OWNER from SYS.ALL_OBJECTS where object_type='TABLE'");
            }

            if (UseViews)
            {
                // The filter becomes object_type='TABLE' OR object_type='VIEW', so views are
                // listed alongside tables.
                sb.Append(" OR object_type='VIEW'");
            }
            sb.Append(" order by OWNER, OBJECT_NAME");


            OracleCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sb.ToString();

            OracleDataReader reader = cmd.ExecuteReader();

            try
            {
                while (reader.Read())
                {
                    string tName = reader[0].ToString();
                    string ownerName = reader.FieldCount > 1 ? reader[1].ToString() : currentUser;
                    // With OnlyUserTables the owner is the user id exactly as written, so the
                    // system-owner filter matches only when that id is already upper case.
                    if (!IsSystemUser(ownerName))
                        tables.Add(new DbTableInfo(dbName, ownerName, tName));
                }
            }
            finally
            {
                reader.Close();
            }
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CheckConnection();

            // Pairs each foreign-key column with the referenced key column at the same position,
            // so a multi-column key yields one row per column pair. No owner restriction is
            // applied.
            string sqlText =
                @"SELECT a.table_name, a.column_name, uc.table_name foreign_table_name, uc.column_name foreign_column_name
                            FROM all_cons_columns a
                            JOIN all_constraints c ON a.owner = c.owner
                                AND a.constraint_name = c.constraint_name
                            JOIN all_constraints c_pk ON c.r_owner = c_pk.owner
                                   AND c.r_constraint_name = c_pk.constraint_name
                            join ALL_CONS_COLUMNS uc on uc.owner = c.r_owner and uc.constraint_name = c.r_constraint_name and uc.position = a.position";

            OracleCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sqlText;

            OracleDataReader reader = cmd.ExecuteReader();

            try
            {
                while (reader.Read())
                {
                    String tableName = reader["table_name"].ToString();
                    String columnName = reader["column_name"].ToString();
                    String foreignTableName = reader["foreign_table_name"].ToString();
                    String foreignColumnName = reader["foreign_column_name"].ToString();
                    // Self-references are skipped. A row is also dropped when FindByTableNames
                    // already returns a link for the table pair, so each pair keeps only the first
                    // column pair returned for it.
                    if (tableName != foreignTableName && links.FindByTableNames(tableName, foreignTableName) == null)
                        links.Add(new DbLinkInfo(tableName, foreignTableName, columnName, foreignColumnName));
                }
            }
            finally
            {
                reader.Close();
            }
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();

            // Upper-cased because Oracle stores unquoted owner names in upper case and the
            // restriction must match them.
            string currentUser = GetUserId().ToUpper();
            DataTable schemaTable = null;
            DataRow[] rows = null;

            if (allColumnsTable != null)
            {
                schemaTable = allColumnsTable;
                // Quotes in the name are doubled so the DataTable.Select filter expression stays
                // well formed.
                rows = allColumnsTable.Select("TABLE_NAME = '" + (tableName ?? "").Replace("'", "''") + "'");
            }
            else
            {
                // Restrictions are owner then table name; the owner is the table's schema when
                // given, otherwise the connecting user, upper-cased above because Oracle stores
                // unquoted identifiers in upper case.
                string owner = string.IsNullOrEmpty(schemaName) ? currentUser : schemaName;
                string[] restrictionValues = { owner, tableName };
                schemaTable = Connection.GetSchema("Columns", restrictionValues);
                rows = schemaTable.Select();
            }

            // The provider's Columns collection names the column, its length and its type text.
            // These indexes are looked up once and reused for every row.
            int colNameIndex = schemaTable.Columns.IndexOf("COLUMN_NAME");
            int sizeIndex = schemaTable.Columns.IndexOf("LENGTH");
            int typeIndex = schemaTable.Columns.IndexOf("DATATYPE");

            foreach (DataRow row in rows)
            {
                var field = new DbFieldInfo();

                field.Name = (string)row[colNameIndex];

                // A DBNull value is not null and gives "" from ToString, so the empty-string check
                // is what skips a missing length.
                object val = row[sizeIndex];
                if (val != null)
                {
                    string sVal = val.ToString();
                    if (sVal != "")
                        field.Size = long.Parse(sVal);
                }

                val = row[typeIndex];
                if (val != null)
                {
                    string sVal = val.ToString();
                    if (sVal != "")
                        field.FieldType = GetDataTypeByOracleType(sVal);
                }
                fields.Add(field);
            }
        }

        private DataType GetDataTypeByOracleType(string oraType)
        {
            object dataType = typeMap[oraType];
            // For "VARCHAR2(50)" the exact lookup fails, parenPos is 8 and "VARCHAR2" maps to
            // String. "TIMESTAMP(6)" gives DateTime, and "INTERVAL DAY(2) TO SECOND(6)" cuts to
            // "INTERVAL DAY", which gives Integer. parenPos > 0 skips a name that starts with '('.
            int parenPos = oraType.IndexOf('(');
            if (dataType == null && parenPos > 0)
                dataType = typeMap[oraType.Substring(0, parenPos).Trim()];

            // Any type name not in the map, even after trimming its parenthesis, yields
            // DataType.Unknown.
            return dataType == null ? DataType.Unknown : (DataType)dataType;
        }

        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            // The adapter is bound to this gate's current connection, so the connection must be
            // set before its commands run.
            return new OracleDataAdapter(sqlText, Connection);
        }

        public class Error : Exception
        {
            public Error(string message) : base(message)
            {
            }
        }
    }
}
