// Stands in for the Oracle client: System.Data.OracleClient (for OracleGate) and, compiled again from
// this source with ODP defined, Oracle.ManagedDataAccess.Client (for OdpNetDbGate). Neither runs here
// (Mono's needs Oracle's native libclntsh; ODP.NET is not served for net48). Only the members those gates
// call. Every call goes to System.Data.SQLite on the SQLite file that "Data Source" names. At Open the
// data dictionary the gates read (SYS.ALL_OBJECTS, USER_OBJECTS, ALL_TAB_COLUMNS, ALL_CONSTRAINTS,
// ALL_CONS_COLUMNS, USER_CONS_COLUMNS) is built in an attached schema SYS from the file's own catalogue;
// the file's tables and views belong to the connection's "User Id" in upper case (and are reachable under
// that name too), and the dictionary's own views to SYS.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Stubs.Core;

#if ODP
namespace Oracle.ManagedDataAccess.Client
#else
namespace System.Data.OracleClient
#endif
{
    public sealed class OracleConnection : SQLiteBackedConnection
    {
        string Owner { get { return GetSetting("User Id").ToUpperInvariant(); } }

        public new OracleCommand CreateCommand()
        {
            return new OracleCommand("", this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        public override DataTable GetSchema(string collectionName)
        {
            return GetSchema(collectionName, null);
        }

        /// <summary>
        /// Only the "Columns" collection (restrictions: owner, table, column), read from ALL_TAB_COLUMNS as
        /// Oracle's providers do. An empty restriction is no restriction, as '' is NULL in Oracle.
        /// </summary>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (string.Compare(collectionName, "Columns", StringComparison.OrdinalIgnoreCase) != 0)
                throw new ArgumentException("The requested collection (" + collectionName + ") is not defined.");
            var values = new object[6];
            for (int i = 0; restrictionValues != null && i < restrictionValues.Length && i < 3; i++)
                values[2 * i] = values[2 * i + 1] = restrictionValues[i] == "" ? null : restrictionValues[i];
            DataTable table = Query(@"SELECT OWNER, TABLE_NAME, COLUMN_NAME, COLUMN_ID AS ID, DATA_TYPE AS DATATYPE,
                DATA_LENGTH AS LENGTH, DATA_PRECISION AS PRECISION, DATA_SCALE AS SCALE, NULLABLE FROM SYS.ALL_TAB_COLUMNS
                WHERE (? IS NULL OR OWNER = ?) AND (? IS NULL OR TABLE_NAME = ?) AND (? IS NULL OR COLUMN_NAME = ?)
                ORDER BY OWNER, TABLE_NAME, ID", values);
            table.TableName = "Columns";
            return table;
        }

        protected override void BuildCatalogue()
        {
            string owner = Owner;
            Execute("ATTACH DATABASE ':memory:' AS SYS");
            Execute("CREATE TABLE SYS.ALL_OBJECTS (OWNER, OBJECT_NAME, OBJECT_TYPE)");
            Execute("CREATE TABLE SYS.USER_OBJECTS (OBJECT_NAME, OBJECT_TYPE)");
            Execute("CREATE TABLE SYS.ALL_TAB_COLUMNS (OWNER, TABLE_NAME, COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE, COLUMN_ID)");
            Execute("CREATE TABLE SYS.ALL_CONSTRAINTS (OWNER, CONSTRAINT_NAME, CONSTRAINT_TYPE, TABLE_NAME, R_OWNER, R_CONSTRAINT_NAME)");
            Execute("CREATE TABLE SYS.ALL_CONS_COLUMNS (OWNER, CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, POSITION)");
            Execute("CREATE TABLE SYS.USER_CONS_COLUMNS (OWNER, CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, POSITION)");
            Execute("INSERT INTO SYS.ALL_OBJECTS SELECT 'SYS', name, 'VIEW' FROM SYS.sqlite_master WHERE type = 'table'");

            foreach (DataRow obj in Query("SELECT name, upper(type) FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' ORDER BY name").Rows)
            {
                string table = (string)obj[0];
                Execute("INSERT INTO SYS.ALL_OBJECTS VALUES (?, ?, ?)", owner, table, obj[1]);
                Execute("INSERT INTO SYS.USER_OBJECTS VALUES (?, ?)", table, obj[1]);

                int pkColumns = 0;
                foreach (DataRow col in Query("SELECT cid, name, type, \"notnull\", pk FROM main.pragma_table_info(?)", table).Rows)
                {
                    object length, precision = DBNull.Value, scale = DBNull.Value;
                    string type = SplitType((string)col[2], out length).ToUpperInvariant();
                    if (type == "NUMBER" || type == "DECIMAL")
                    {
                        precision = length;
                        length = 22L;
                        string declared = (string)col[2];
                        if (declared.IndexOf(',') > 0)
                            scale = long.Parse(declared.Substring(declared.IndexOf(',') + 1).TrimEnd(')', ' '));
                    }
                    else if (type == "TIMESTAMP")
                    {
                        // Oracle names a timestamp with its fractional-second precision, 6 unless given.
                        type += "(" + (length is DBNull ? 6L : length) + ")";
                        length = 11L;
                    }
                    Execute("INSERT INTO SYS.ALL_TAB_COLUMNS VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", owner, table, col[1],
                        type == "" ? null : type, length, precision, scale, (long)col[3] == 0 ? "Y" : "N", (long)col[0] + 1);
                    if ((long)col[4] > 0)
                    {
                        pkColumns++;
                        Execute("INSERT INTO SYS.ALL_CONS_COLUMNS VALUES (?, ?, ?, ?, ?)", owner, "PK_" + table, table, col[1], col[4]);
                    }
                }
                if (pkColumns > 0)
                    Execute("INSERT INTO SYS.ALL_CONSTRAINTS VALUES (?, ?, 'P', ?, NULL, NULL)", owner, "PK_" + table, table);

                // A foreign key refers to the primary key of its parent table.
                foreach (DataRow fk in Query("SELECT id, seq, \"table\", \"from\" FROM main.pragma_foreign_key_list(?)", table).Rows)
                {
                    string name = "FK_" + table + "_" + fk[0];
                    if ((long)fk[1] == 0)
                        Execute("INSERT INTO SYS.ALL_CONSTRAINTS VALUES (?, ?, 'R', ?, ?, ?)", owner, name, table, owner, "PK_" + fk[2]);
                    Execute("INSERT INTO SYS.ALL_CONS_COLUMNS VALUES (?, ?, ?, ?, ?)", owner, name, table, fk[3], (long)fk[1] + 1);
                }
            }
            Execute("INSERT INTO SYS.USER_CONS_COLUMNS SELECT * FROM SYS.ALL_CONS_COLUMNS WHERE OWNER = ?", owner);
            // As in Oracle, the owner's objects are also reachable under the owner's name.
            if (owner != "" && owner != "SYS")
                Execute("ATTACH DATABASE ? AS \"" + owner.Replace("\"", "\"\"") + "\"", DataSource);
        }
    }

    public sealed class OracleCommand : SQLiteBackedCommand
    {
        public OracleCommand(string commandText, OracleConnection connection)
            : base(commandText, connection)
        {
            Parameters = new OracleParameterCollection(Inner);
        }

        public new OracleParameterCollection Parameters { get; private set; }

        public new OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(Inner.ExecuteReader());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new OracleDataReader(Inner.ExecuteReader(behavior));
        }
    }

    public sealed class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public sealed class OracleParameterCollection
    {
        readonly SQLiteCommand command;

        internal OracleParameterCollection(SQLiteCommand command)
        {
            this.command = command;
        }

        /// <summary>Binds the parameter to :name in the command text, with or without the colon in its name.</summary>
        public OracleParameter Add(OracleParameter parameter)
        {
            command.Parameters.Add(new SQLiteParameter(":" + parameter.ParameterName.TrimStart(':'), parameter.Value ?? DBNull.Value));
            return parameter;
        }
    }

    public sealed class OracleDataReader : SQLiteBackedReader
    {
        internal OracleDataReader(SQLiteDataReader inner)
            : base(inner)
        {
        }
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
        {
            SelectCommand = new OracleCommand(selectCommandText, selectConnection);
        }
    }
}
