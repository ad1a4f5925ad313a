using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The base of the database gates: a gate connects to one kind of database and lists its
    /// databases, tables, fields and links. The gate types are registered here, so that
    /// DbModel can find the gate of a connection.
    /// </summary>
    public abstract class DbGate
    {
        private static readonly List<Type> dbGateTypes = new List<Type>();

        private DbConnection connection;
        private string connectionString = "";
        protected string finalConnectionString = "";

        protected DbGate()
        {
        }

        /// <summary>
        /// The registered gate types. Nothing calls the gates' static Register methods, so the gate types of
        /// the loaded assemblies count as registered, after the gate assemblies beside the application
        /// (Korzh.EasyQuery.*Gate*.dll, there and in dbgates/) are loaded.
        /// </summary>
        public static IEnumerable<Type> DbGateTypes
        {
            get
            {
                string appFolder = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string folder in new[] { appFolder, System.IO.Path.Combine(appFolder, "dbgates") })
                    if (Directory.Exists(folder))
                        foreach (string file in Directory.GetFiles(folder, "Korzh.EasyQuery.*Gate*.dll"))
                            try { Assembly.LoadFrom(file); } catch (Exception) { }
                string dbAssembly = typeof(DbGate).Assembly.GetName().Name;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!assembly.GetReferencedAssemblies().Any(name => name.Name == dbAssembly))
                        continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (Type type in types)
                        if (type != null && !type.IsAbstract && type.IsSubclassOf(typeof(DbGate)))
                            Register(type);
                }
                return dbGateTypes;
            }
        }

        /// <summary>Registers a gate type (once).</summary>
        public static void Register(Type gateType)
        {
            if (!dbGateTypes.Contains(gateType))
                dbGateTypes.Add(gateType);
        }

        #region identity
        public abstract string GetName();

        public virtual string GetGateId()
        {
            return GetType().FullName;
        }

        public virtual string GetSqlDialect()
        {
            return "";
        }

        public string Version
        {
            get { return GetType().Assembly.GetName().Version.ToString(); }
        }
        #endregion

        #region connection
        public event LoginRequestEventHandler LoginRequest;

        public IConnectionStringBuilderDlg ConnectionStringBuilderDlg { get; set; }

        public DbConnection Connection
        {
            get { return GetConnection(); }
            set { SetConnection(value); }
        }

        public virtual string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        public string UserID { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>When set, LoginRequest is raised before the connection opens, to ask for the user ID and password.</summary>
        public bool LoginPrompt { get; set; }

        /// <summary>Include views in GetTables.</summary>
        public bool UseViews { get; set; } = true;

        protected virtual DbConnection CreateConnection()
        {
            throw new DbGateError(GetType().Name + " can't create a connection");
        }

        /// <summary>Returns the connection, creating it on first use.</summary>
        protected virtual DbConnection GetConnection()
        {
            if (connection == null)
                connection = CreateConnection();
            return connection;
        }

        protected void SetConnection(DbConnection value)
        {
            connection = value;
        }

        protected virtual string GetUidName()
        {
            return "User ID";
        }

        protected virtual string GetPwdName()
        {
            return "Password";
        }

        /// <summary>The connection string with the user ID and password added under the gate's key names.</summary>
        protected virtual string AssembleConnectionString()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            if (!string.IsNullOrEmpty(UserID))
                builder[GetUidName()] = UserID;
            if (!string.IsNullOrEmpty(Password))
                builder[GetPwdName()] = Password;
            return builder.ConnectionString;
        }

        protected virtual void OnLoginRequest(LoginRequestEventArgs e)
        {
            if (LoginRequest != null)
                LoginRequest(this, e);
        }

        protected virtual bool GetConnected()
        {
            return connection != null && connection.State != System.Data.ConnectionState.Closed;
        }

        /// <summary>Opens the connection (asking for a login first when LoginPrompt is set) or closes it.</summary>
        protected virtual void SetConnected(bool value)
        {
            if (value == GetConnected())
                return;
            if (!value)
            {
                connection.Close();
                return;
            }
            if (LoginPrompt)
            {
                LoginRequestEventArgs e = new LoginRequestEventArgs(UserID, Password);
                OnLoginRequest(e);
                UserID = e.UserID;
                Password = e.Password;
            }
            DbConnection conn = GetConnection();
            try
            {
                // A connection handed over with no connection string of the gate's own keeps its own.
                if (!string.IsNullOrEmpty(ConnectionString))
                    conn.ConnectionString = finalConnectionString = AssembleConnectionString();
                conn.Open();
            }
            catch (Exception ex)
            {
                throw new DbGateError(ex.Message);
            }
        }

        public bool Connected
        {
            get { return GetConnected(); }
            set { SetConnected(value); }
        }

        public bool IsConnected
        {
            get { return Connected; }
        }

        /// <summary>Makes sure the connection is open; throws DbGateError when there is none.</summary>
        protected void CheckConnection()
        {
            if (GetConnection() == null)
                throw new DbGateError("No connection");
            Connected = true;
        }
        #endregion

        #region schema
        public DbInfoList GetDatabases()
        {
            CheckConnection();
            DbInfoList list = new DbInfoList();
            CoreGetDatabases(list);
            return list;
        }

        public DbTableInfoList GetTables(string dbName, string schemaName)
        {
            CheckConnection();
            DbTableInfoList list = new DbTableInfoList();
            CoreGetTables(dbName, schemaName, list);
            return list;
        }

        public DbFieldInfoList GetFields(string dbName, string schemaName, string tableName)
        {
            CheckConnection();
            DbFieldInfoList list = new DbFieldInfoList();
            CoreGetFields(dbName, schemaName, tableName, list);
            return list;
        }

        public DbFieldInfoList GetFieldsBySQL(string sql)
        {
            CheckConnection();
            DbFieldInfoList list = new DbFieldInfoList();
            CoreGetFieldsBySQL(sql, list);
            return list;
        }

        public DbLinkInfoList GetLinks(string dbName, string schemaName)
        {
            CheckConnection();
            DbLinkInfoList list = new DbLinkInfoList();
            CoreGetLinks(dbName, schemaName, list);
            return list;
        }

        protected virtual void CoreGetDatabases(DbInfoList list)
        {
        }

        protected abstract void CoreGetTables(string dbName, string schemaName, DbTableInfoList list);

        protected abstract void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList list);

        protected virtual void CoreGetFieldsBySQL(string sql, DbFieldInfoList list)
        {
        }

        protected virtual void CoreGetLinks(string dbName, string schemaName, DbLinkInfoList list)
        {
        }

        public virtual DbDataAdapter GetDataAdapter(string sqlText)
        {
            throw new DbGateError(GetType().Name + " has no data adapter");
        }
        #endregion
    }
}
