/*
 * Reads Oracle schema through System.Data.OracleClient for a DbGate. One OracleConnection is
 * created in the constructor and opened or closed through Connected, with SetConnected applying
 * finalConnectionString just before Open. Each Core method clears its output list, calls
 * CheckConnection to ask for an open connection, and then fills the list from the provider's
 * schema collections. Tables and views are kept only when their owner matches the user id from
 * UserID or the connection string. No links are produced, and column types are translated through
 * a static name map.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OracleClient;
namespace Korzh.EasyQuery.DataGates
{
    public class OracleGate : DbGate
    {
        public override string GetName()
        {
            return "Oracle SQL Server";
        }
        #region Errors
        public class Error : Exception
        {
            public Error(string message)
                : base(message)
            {
            }
        }
        #endregion //Errors

        /// <summary>
        /// Created once in the constructor and reused for every connect; only its ConnectionString
        /// changes between connects.
        /// </summary>
        private OracleConnection connection;

        public OracleConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Throws Error only when connection is null, which the constructor prevents; otherwise it
        /// sets Connected, so each schema method runs with the connection asked to be open.
        /// </summary>
        protected void CheckConnection()
        {
            if (connection == null)
                throw new Error("Connection is null");
            Connected = true;
        }

        public OracleGate()
            : base()
        {
            connection = new OracleConnection();
        }

        /// <summary>
        /// Only ConnectionState.Open counts as connected.
        /// </summary>
        protected override bool GetConnected()
        {
            return connection.State == ConnectionState.Open;
        }

        protected override void SetConnected(bool connected)
        {
            if (connected)
            {
                // The string is applied right before Open, so a changed connection string takes
                // effect on the next connect.
                connection.ConnectionString = finalConnectionString;
                connection.Open();
            }
            else
                connection.Close();
        }

        /// <summary>
        /// An explicit UserID wins; otherwise the connection string is split on ';' and '=' and the
        /// value of the first 'user id' key is returned as written. Example: 'Data Source=db;User
        /// Id=app;Password=p' yields 'app'. Keys are lower-cased but not trimmed, so ' User Id'
        /// with a leading space does not match, and with no match the result is ''.
        /// </summary>
        private string GetUserId()
        {
            if (UserID != null && UserID != "")
            {
                return UserID;
            }
            else
            {
                string connectionString = ConnectionString;
                foreach (string str in connectionString.Split(';'))
                {
                    string[] props = str.Split('=');
                    if (props.Length > 1 && props[0].ToLower() == "user id")
                        return props[1];
                }
                return "";
            }

        }

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
            CheckConnection();
            // The Oracle provider has no "Databases" collection: a connection reaches the one
            // database that its data source names.
            databases.Add(new DbInfo(connection.DataSource));
        }

        /// <summary>
        /// Keeps only objects whose OWNER equals the user id, ignoring case, so with an empty id
        /// only rows with an empty owner would pass. Each entry gets an empty database name and the
        /// owner as its schema; dbName and schemaName play no part in the filtering.
        /// </summary>
        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CheckConnection();
            string id = GetUserId();

            DataTable tableTable = connection.GetSchema("Tables");
            DataTable viewTable;
            foreach (DataRow row in tableTable.Rows)
            {
                string tblOwner = (string)row["OWNER"];
                string tblName = (string)row["TABLE_NAME"];
                if (String.Compare(tblOwner, id, true) == 0)
                    tables.Add(new DbTableInfo("", tblOwner, tblName));
            }
            // Views are appended after all tables, filtered by the same owner rule and named from
            // VIEW_NAME.
            if (UseViews)
            {
                viewTable = connection.GetSchema("Views");
                foreach (DataRow row in viewTable.Rows)
                {
                    string tblOwner = (string)row["OWNER"];
                    string tblName = (string)row["VIEW_NAME"];
                    if (String.Compare(tblOwner, id, true) == 0)
                        tables.Add(new DbTableInfo("", tblOwner, tblName));
                }
            }
        }

        /// <summary>
        /// Only checks the connection; the list is left empty, so this gate supplies no links.
        /// </summary>
        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            links.Clear();
            CheckConnection();
        }

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();
            // Restrictions are owner then table. The owner stays null when no schema is given,
            // which leaves owners unrestricted, so same-named tables of every owner all add their
            // columns.
            string[] restrictions = new string[2];
            if (schemaName != null && schemaName != "")
                restrictions[0] = schemaName;
            restrictions[1] = tableName;
            DataTable fieldsTable = connection.GetSchema("columns", restrictions);
            string txt;
            DbFieldInfo info;
            foreach (DataRow row in fieldsTable.Rows)
            {
                info = new DbFieldInfo();
                info.Name = (string)row["COLUMN_NAME"];
                // A DBNull length prints as '' and leaves Size unset; any other text goes to
                // Int32.Parse, which throws if it is not a whole number.
                object tmp = row["LENGTH"];
                if (tmp != null)
                {
                    txt = tmp.ToString();
                    if (txt != "")
                    {
                        info.Size = Int32.Parse(txt);
                    }
                }
   
                // An empty DATATYPE leaves FieldType as constructed; any other value goes through
                // GetDataTypeByOracleType.
                tmp = row["DATATYPE"];
                if (tmp != null)
                {
                    txt = tmp.ToString();
                    if (txt != "")
                    {
                        info.FieldType = GetDataTypeByOracleType(txt);
                    }
                }
                fields.Add(info);
            }
        }

        /// <summary>
        /// Static and filled once by the static constructor, so all instances share it; keys are
        /// matched exactly and case-sensitively.
        /// </summary>
        static Hashtable typeMap = new Hashtable();
        static OracleGate()
        {
            typeMap.Add("CHAR", DataType.String);
            typeMap.Add("NCHAR", DataType.String);
            typeMap.Add("VARCHAR", DataType.String);
            // VARCHAR2 and NVARCHAR2 map to WideString, unlike CHAR, NCHAR, VARCHAR and LONG,
            // which map to String.
            typeMap.Add("VARCHAR2", DataType.WideString);
            typeMap.Add("NVARCHAR2", DataType.WideString);
            typeMap.Add("NUMBER", DataType.Number);
            typeMap.Add("PLS_INTEGER", DataType.Integer);
            typeMap.Add("BINARY_INTEGER", DataType.Integer);
            typeMap.Add("LONG", DataType.String);
            typeMap.Add("DATE", DataType.Date);
            typeMap.Add("TIMESTAMP", DataType.DateTime);
            typeMap.Add("INTERVAL DAY", DataType.Integer);
            typeMap.Add("INTERVAL YEAR", DataType.Integer);
        }
        /// <summary>
        /// Tries the full text first, then the part before the first '(' when that paren is past
        /// index 0. Example: 'TIMESTAMP(6)' misses, parenPos is 9, and 'TIMESTAMP' gives DateTime;
        /// 'INTERVAL DAY(2) TO SECOND(6)' falls back to 'INTERVAL DAY' and gives Integer. Unmatched
        /// names, including lower-case ones, give DataType.Unknown.
        /// </summary>
        private DataType GetDataTypeByOracleType(string oraType)
        {
            object ret = typeMap[oraType];
            int parenPos = oraType.IndexOf('(');
            if (ret == null && parenPos > 0)
                ret = typeMap[oraType.Substring(0, parenPos).Trim()];
            if (ret == null)
                return DataType.Unknown;
            return (DataType)ret;
        }
    }
}
