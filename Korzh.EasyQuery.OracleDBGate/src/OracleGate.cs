/*
 * Connects the query model to an Oracle database through the System.Data.OracleClient provider and
 * reads its schema. One OracleConnection, created in the constructor, is shared by the gate's
 * methods: SetConnected opens it with finalConnectionString or closes it, the Core methods read
 * its schema collections, and GetDataAdapter binds adapters to it. Tables, views and columns are
 * kept only when their owner matches the current user, found by GetUserId from UserID or from the
 * connection string. A static map turns Oracle type names into the model's DataType values.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Data.Common;
using System.Collections;

using Korzh.EasyQuery;

namespace Korzh.EasyQuery.OracleDBGate
{
      
    /// <summary>
    /// Gate for Oracle databases
    /// </summary>
    public class OracleGate : DbGate
    {
        /// <summary>
        /// Connection object of ADO.NET
        /// </summary>
        private OracleConnection connection;

        /// <summary>
        /// Maps an Oracle type name to a DataType, filled once in the static constructor; keys are
        /// compared case-sensitively, and a missing key reads as null.
        /// </summary>
        private static Hashtable typeMap;

        public override string GetName()
        {
            return "Oracle SQL Server";
        }

        public override string GetSqlDialect()
        {
            return "Oracle";
        }

        /// <summary>
        /// Object for accessing ADO.NET connection object
        /// </summary>
        public OracleConnection Connection
        {
            get
            {
                return connection;
            }
        }

        /// <summary>
        /// Hands the base class the same connection object that the gate opens and closes.
        /// </summary>
        protected override DbConnection GetConnection()
        {
                return connection;
        }

        /// <summary>
        /// Throws the gate's Error type when there is no connection object; otherwise sets
        /// Connected to true before a schema query runs.
        /// </summary>
        protected void CheckConnection()
        {
            if (connection == null)
            {
                throw new OracleGate.Error("Connection is null");
            }
            Connected = true;
        }


        //--------------- Constructor ------------------

        /// <summary>
        /// Constructor
        /// </summary>
        public OracleGate()
            : base()
        {
            connection = new OracleConnection();
        }


        /// <summary>
        /// Is database connected
        /// </summary>
        /// <value><c>True</c> if connected. Otherwise <c>false</c></value>
        /// <remarks>If <c>true</c> returns value of connection.State == open</remarks>
        protected override bool GetConnected()
        {
            return (connection.State == ConnectionState.Open);
        }

        /// <summary>
        /// Called when connection to a database is being opened (=true) or closed (=false)
        /// </summary>
        /// <param name="connected"></param>
        protected override void SetConnected(bool connected)
        {
            if (connected)
            {
                // The connection string is assigned just before opening, so each connect uses the
                // current finalConnectionString.
                connection.ConnectionString = finalConnectionString;
                connection.Open();
            }
            else
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Returns UserID when it is set; otherwise scans the connection string's
        /// semicolon-separated pairs for a "user id" key, compared case-insensitively, and returns
        /// its value, or an empty string when there is none. "Data Source=db;User Id=app" yields
        /// "app".
        /// </summary>
        private string GetUserId()
        {
            // For now I assume that USER_ID is the same in all required schemas
            // and there is also a connection property user in connection string

            if (UserID != null && UserID != "") 
                return UserID;
            
            string connectionString = connection.ConnectionString;  
            string[] connectProps = connectionString.Split(new char[] { ';' });
            foreach (string connectProp in connectProps)
            {
                string[] connectPair = connectProp.Split(new char[] { '=' });
                if (connectPair.Length > 1 && connectPair[0].ToLower() == "user id")
                {
                   return connectPair[1];
                }
            }
            return "";
        }

        /// <summary>
        /// Retrieves the database the connection reaches: the one its data source names
        /// </summary>
        /// <param name="databases"></param>
        protected override void CoreGetDatabases(DbInfoList databases)
        {
            // The list is cleared first, so a missing connection leaves it empty rather than
            // holding earlier entries.
            databases.Clear();
            CheckConnection();
            // The Oracle provider has no "Databases" collection: a connection reaches the one
            // database that its data source names.
            databases.Add(new DbInfo(connection.DataSource));
        }

        protected override void CoreGetTables(string dbName, string schemaName, DbTableInfoList tables)
        {
            tables.Clear();
            CheckConnection();

            // Only rows whose OWNER equals this user id, ignoring case, are added, so tables of
            // other schemas are skipped; the database name is left empty.
            string userId = GetUserId();
           
            // Retrieving table names
            DataTable schemaTable = connection.GetSchema("Tables");
            string ownerName;
            string tableName;
            foreach (DataRow row in schemaTable.Rows)
            {
                ownerName = (string) row["OWNER"];
                tableName = (string) row["TABLE_NAME"];
                if (String.Compare(ownerName, userId, true) == 0)
                {
                    tables.Add(new DbTableInfo("", ownerName, tableName));
                }
            }

            // Views are listed only when UseViews is on; they go into the same list as tables,
            // named from the VIEW_NAME column.
            if (UseViews)
            {
                schemaTable = connection.GetSchema("Views");
                string viewName;
                foreach (DataRow row in schemaTable.Rows)
                {
                    ownerName = (string) row["OWNER"];
                    viewName = (string) row["VIEW_NAME"];
                    if (String.Compare(ownerName, userId, true) == 0)
                    {
                        tables.Add(new DbTableInfo("", ownerName, viewName));
                    }
                }
            }
        }

        protected override void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links)
        {
            // No link data is read; after the connection check the list stays empty.
            links.Clear();
            CheckConnection();
        }
 

        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();

            // Restrictions are positional, owner then table name; with no schema name the owner
            // slot stays null, so columns of every owner's table of that name are fetched and then
            // filtered by user id below.
            string[] restrictionValues = new string[2];
            if (schemaName != null && schemaName != "")
                restrictionValues[0] = schemaName;

            restrictionValues[1] = tableName;

            DataTable schemaTable = connection.GetSchema("Columns", restrictionValues);
            
            object tempObj;
            string tempStr;

            string userId = GetUserId();
            string ownerName;

            DbFieldInfo fieldInfo;

            foreach (DataRow row in schemaTable.Rows)
            {
                ownerName = (string)row["OWNER"];
                if (String.Compare(ownerName, userId, true) == 0)
                {
                    fieldInfo = new DbFieldInfo();
                    fieldInfo.Name = (string)row["COLUMN_NAME"];

                    // Missing values come back as DBNull, not null, so the empty-string check
                    // after ToString is what skips them; LENGTH is then parsed as an int.
                    tempObj = row["LENGTH"];
                    if (tempObj != null)
                    {
                        tempStr = tempObj.ToString();
                        if (tempStr != "")
                        {
                            fieldInfo.Size = int.Parse(tempStr);
                        }
                    }

                    // The DATATYPE text is mapped through typeMap, and names it cannot match give
                    // DataType.Unknown.
                    tempObj = row["DATATYPE"];
                    if (tempObj != null)
                    {
                        tempStr = tempObj.ToString();
                        if (tempStr != "")
                        {
                            fieldInfo.FieldType = GetDataTypeByOracleType(tempStr);
                        }
                    }

                    fields.Add(fieldInfo);
                }
            }
        }

        #region TYPES =========================

        /// <summary>
        /// Runs once before the gate is first used, so every instance shares this map.
        /// </summary>
        static OracleGate()
        {
            typeMap = new Hashtable();

            // String types
            typeMap.Add("CHAR", DataType.String);
            typeMap.Add("NCHAR", DataType.String);
            typeMap.Add("VARCHAR", DataType.String);
            typeMap.Add("VARCHAR2", DataType.WideString);
            typeMap.Add("NVARCHAR2", DataType.WideString);
            typeMap.Add("LONG", DataType.String);
       
            // Numeric
            typeMap.Add("NUMBER", DataType.Float);
            typeMap.Add("PLS_INTEGER", DataType.Integer);
            typeMap.Add("BINARY_INTEGER", DataType.Integer);
      
            // Date/time
            typeMap.Add("DATE", DataType.Date);
            typeMap.Add("TIMESTAMP", DataType.DateTime);
  
            // Interval types
            typeMap.Add("INTERVAL DAY", DataType.Integer);
            typeMap.Add("INTERVAL YEAR", DataType.Integer);
        }

        private DataType GetDataTypeByOracleType(string oraType)
        {
            // Tries the whole name first, then the part before the first parenthesis, trimmed:
            // "TIMESTAMP(6)" maps to DateTime, and "INTERVAL DAY(2) TO SECOND(6)" maps to Integer
            // through "INTERVAL DAY"; anything else is Unknown.
            object foundType = typeMap[oraType];
            int parenPos = oraType.IndexOf('(');
            if (foundType == null && parenPos > 0)
                foundType = typeMap[oraType.Substring(0, parenPos).Trim()];
            if (foundType == null)
                return DataType.Unknown;

            return (DataType)foundType;

        }

        #endregion

        #region Error class ==================================
        /// <summary>
        /// Class used for handling exceptions in the Oracle gate
        /// </summary>
        public class Error : Exception
        {
            public Error(string message)
                : base(message)
            {
            }
        }
        #endregion


        /// <summary>
        /// Each adapter is bound to the gate's shared connection, so it runs in whatever state that
        /// connection is in.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            return new OracleDataAdapter(sqlText, connection);
        }
    }
}
