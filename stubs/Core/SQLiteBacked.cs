// Stand-in support, not a replacement for any library by itself: the shared base of the Oracle client
// and SQL Server Compact stand-ins (stubs/OracleClient, stubs/SqlServerCe). Their connection, command and
// reader classes derive from these and hand every call on to System.Data.SQLite, on the SQLite file that
// the connection string's "Data Source" names; at Open each builds the catalogue tables its gate queries.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Stubs.Core
{
    public abstract class SQLiteBackedConnection : DbConnection
    {
        string connectionString = "";

        protected SQLiteBackedConnection()
        {
            Inner = new SQLiteConnection();
        }

        public SQLiteConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        /// <summary>A value of the connection string, or "" when it has none.</summary>
        public string GetSetting(string key)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object value;
            return builder.TryGetValue(key, out value) ? value.ToString() : "";
        }

        public override string DataSource { get { return GetSetting("Data Source"); } }

        // Neither engine names a database on the connection.
        public override string Database { get { return ""; } }

        public override string ServerVersion { get { return Inner.ServerVersion; } }

        public override ConnectionState State { get { return Inner.State; } }

        /// <summary>
        /// Unlike the real providers, only the "Data Source" setting is used here, and it names a
        /// SQLite file. Any other setting in the connection string, such as a user or password, is
        /// ignored.
        /// </summary>
        public override void Open()
        {
            // The file must exist: the engines behind these providers never create one on Open.
            Inner.ConnectionString = new SQLiteConnectionStringBuilder { DataSource = DataSource, FailIfMissing = true }.ConnectionString;
            Inner.Open();
            try
            {
                BuildCatalogue();
            }
            catch
            {
                Inner.Close();
                throw;
            }
        }

        public override void Close() { Inner.Close(); }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }

        /// <summary>Builds the provider's catalogue tables from the SQLite file's own catalogue.</summary>
        protected abstract void BuildCatalogue();

        /// <summary>Runs one statement on the SQLite connection, with its parameters in order as ?.</summary>
        public void Execute(string sql, params object[] values)
        {
            using (var cmd = new SQLiteCommand(sql, Inner))
            {
                foreach (object value in values)
                    cmd.Parameters.Add(new SQLiteParameter { Value = value ?? DBNull.Value });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Reads the rows of one query on the SQLite connection.</summary>
        public DataTable Query(string sql, params object[] values)
        {
            using (var cmd = new SQLiteCommand(sql, Inner))
            {
                foreach (object value in values)
                    cmd.Parameters.Add(new SQLiteParameter { Value = value ?? DBNull.Value });
                var table = new DataTable();
                using (var adapter = new SQLiteDataAdapter(cmd))
                    adapter.Fill(table);
                return table;
            }
        }

        /// <summary>Splits a declared column type such as "VARCHAR2(100)" into its name and its first number.</summary>
        public static string SplitType(string declared, out object length)
        {
            length = DBNull.Value;
            int open = declared.IndexOf('(');
            if (open < 0)
                return declared.Trim();
            string[] args = declared.Substring(open + 1).TrimEnd(')', ' ').Split(',');
            long n;
            if (long.TryParse(args[0].Trim(), out n))
                length = n;
            return declared.Substring(0, open).Trim();
        }
    }

    /// <summary>
    /// Commands run on SQLite exactly as written, so they are parsed as SQLite SQL rather than in
    /// the Oracle or SQL Server Compact dialect, and syntax that only those engines accept fails
    /// here.
    /// </summary>
    public abstract class SQLiteBackedCommand : DbCommand
    {
        SQLiteBackedConnection connection;

        protected SQLiteBackedCommand(string commandText, SQLiteBackedConnection connection)
        {
            Inner = new SQLiteCommand(commandText);
            DbConnection = connection;
        }

        public SQLiteCommand Inner { get; private set; }

        public override string CommandText { get { return Inner.CommandText; } set { Inner.CommandText = value; } }
        public override int CommandTimeout { get { return Inner.CommandTimeout; } set { Inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return Inner.CommandType; } set { Inner.CommandType = value; } }
        public override bool DesignTimeVisible { get { return Inner.DesignTimeVisible; } set { Inner.DesignTimeVisible = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return Inner.UpdatedRowSource; } set { Inner.UpdatedRowSource = value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SQLiteBackedConnection)value;
                Inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection { get { return Inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return Inner.Transaction; } set { Inner.Transaction = (SQLiteTransaction)value; } }

        public override void Cancel() { Inner.Cancel(); }
        protected override DbParameter CreateDbParameter() { return Inner.CreateParameter(); }
        public override int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Inner.ExecuteScalar(); }
        public override void Prepare() { Inner.Prepare(); }
    }

    /// <summary>A data reader handing every call on to a SQLite data reader.</summary>
    public abstract class SQLiteBackedReader : DbDataReader
    {
        readonly SQLiteDataReader inner;

        protected SQLiteBackedReader(SQLiteDataReader inner) { this.inner = inner; }

        public override object this[int ordinal] { get { return inner[ordinal]; } }
        public override object this[string name] { get { return inner[name]; } }
        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }

        public override void Close() { inner.Close(); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }
        public override bool NextResult() { return inner.NextResult(); }
        public override bool Read() { return inner.Read(); }
        public override bool GetBoolean(int ordinal) { return inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return inner.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return inner.GetEnumerator(); }
        /// <summary>
        /// Field types and type names are those SQLite reports, for example Int64 for an integer
        /// column. They are not what the real Oracle or SQL Server Compact reader would give.
        /// </summary>
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetString(int ordinal) { return inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
    }
}
