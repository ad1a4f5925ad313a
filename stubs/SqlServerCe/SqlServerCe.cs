// Stands in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-native and not served here,
// for SqlCeGate. Only the members that gate calls. Every call goes to System.Data.SQLite on the SQLite
// file that "Data Source" names. At Open the INFORMATION_SCHEMA tables the gate reads (TABLES, COLUMNS in
// SQL CE's column order, KEY_COLUMN_USAGE, REFERENTIAL_CONSTRAINTS) are built in an attached schema
// INFORMATION_SCHEMA from the file's own catalogue. SQL CE has no views, so only tables are listed.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Stubs.Core;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : SQLiteBackedConnection
    {
        public new SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand("", this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override void BuildCatalogue()
        {
            Execute("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA");
            Execute("CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE, TABLE_GUID, DESCRIPTION, TABLE_PROPID, DATE_CREATED, DATE_MODIFIED)");
            Execute(@"CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, COLUMN_GUID, COLUMN_PROPID,
                ORDINAL_POSITION, COLUMN_HASDEFAULT, COLUMN_DEFAULT, COLUMN_FLAGS, IS_NULLABLE, DATA_TYPE, TYPE_GUID, CHARACTER_MAXIMUM_LENGTH,
                CHARACTER_OCTET_LENGTH, NUMERIC_PRECISION, NUMERIC_PRECISION_RADIX, NUMERIC_SCALE)");
            Execute("CREATE TABLE INFORMATION_SCHEMA.KEY_COLUMN_USAGE (CONSTRAINT_CATALOG, CONSTRAINT_SCHEMA, CONSTRAINT_NAME, TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION)");
            Execute(@"CREATE TABLE INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS (CONSTRAINT_CATALOG, CONSTRAINT_SCHEMA, CONSTRAINT_NAME,
                UNIQUE_CONSTRAINT_CATALOG, UNIQUE_CONSTRAINT_SCHEMA, UNIQUE_CONSTRAINT_NAME, MATCH_OPTION, UPDATE_RULE, DELETE_RULE)");

            foreach (DataRow obj in Query("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name").Rows)
            {
                string table = (string)obj[0];
                Execute("INSERT INTO INFORMATION_SCHEMA.TABLES (TABLE_NAME, TABLE_TYPE) VALUES (?, 'TABLE')", table);

                foreach (DataRow col in Query("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM main.pragma_table_info(?)", table).Rows)
                {
                    object size;
                    string type = SplitType((string)col[2], out size).ToLowerInvariant();
                    bool sized = type.Contains("char") || type.Contains("binary");
                    Execute(@"INSERT INTO INFORMATION_SCHEMA.COLUMNS (TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, COLUMN_HASDEFAULT, COLUMN_DEFAULT,
                        IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        table, col[1], (long)col[0] + 1, col[4] is DBNull ? 0 : 1, col[4], (long)col[3] == 0 ? "YES" : "NO",
                        type == "" ? null : type, sized ? size : null, sized ? null : size);
                    if ((long)col[5] > 0)
                        Execute("INSERT INTO INFORMATION_SCHEMA.KEY_COLUMN_USAGE (CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION) VALUES (?, ?, ?, ?)",
                            "PK_" + table, table, col[1], col[5]);
                }

                // A foreign key refers to the primary key of its parent table.
                foreach (DataRow fk in Query("SELECT id, seq, \"table\", \"from\" FROM main.pragma_foreign_key_list(?)", table).Rows)
                {
                    string name = "FK_" + table + "_" + fk[0];
                    // In this stub MATCH_OPTION, UPDATE_RULE and DELETE_RULE are always SIMPLE, NO
                    // ACTION and NO ACTION, whatever the SQLite foreign key declares; SQL Server
                    // Compact reports the rules the key was created with.
                    if ((long)fk[1] == 0)
                        Execute("INSERT INTO INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS (CONSTRAINT_NAME, UNIQUE_CONSTRAINT_NAME, MATCH_OPTION, UPDATE_RULE, DELETE_RULE) VALUES (?, ?, 'SIMPLE', 'NO ACTION', 'NO ACTION')",
                            name, "PK_" + fk[2]);
                    Execute("INSERT INTO INFORMATION_SCHEMA.KEY_COLUMN_USAGE (CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION) VALUES (?, ?, ?, ?)",
                        name, table, fk[3], (long)fk[1] + 1);
                }
            }
        }
    }

    public sealed class SqlCeCommand : SQLiteBackedCommand
    {
        public SqlCeCommand(string commandText, SqlCeConnection connection)
            : base(commandText, connection)
        {
            Parameters = new SqlCeParameterCollection(Inner);
        }

        public new SqlCeParameterCollection Parameters { get; private set; }

        public new SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(Inner.ExecuteReader());
        }

        public new SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Inner.ExecuteReader(behavior));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader(behavior);
        }
    }

    public sealed class SqlCeParameterCollection
    {
        readonly SQLiteCommand command;

        internal SqlCeParameterCollection(SQLiteCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// In this stub AddWithValue returns nothing, while SQL Server Compact's returns the
        /// SqlCeParameter it adds.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }

    public sealed class SqlCeDataReader : SQLiteBackedReader
    {
        internal SqlCeDataReader(SQLiteDataReader inner)
            : base(inner)
        {
        }

        /// <summary>The type name without its size, as SQL CE gives it ("nvarchar", not "nvarchar(50)").</summary>
        public override string GetDataTypeName(int ordinal)
        {
            object size;
            return SQLiteBackedConnection.SplitType(base.GetDataTypeName(ordinal), out size);
        }
    }

    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection selectConnection)
        {
            SelectCommand = new SqlCeCommand(selectCommandText, selectConnection);
        }
    }
}
