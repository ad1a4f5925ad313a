/*
 * Runs the shared gate tests against live MySQL-protocol and PostgreSQL servers. Their host, port,
 * user, password and database come from environment variables, with local fallbacks. CreateGate
 * connects directly, drops whatever view and tables an earlier run left, recreates them from the
 * subclass's Ddl plus the shared view and rows, and returns a gate that gets only the connection
 * string. CreateBrokenGate builds the same string with a wrong password. All tests of a class
 * share one server database, so each depends on that drop-and-recreate.
 */
using System;
using System.Data.Common;
using System.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.MySqlDataGate;
using Korzh.EasyQuery.NpgSqlGate;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

namespace BackEnd.Tests.Gates
{
    /// <summary>
    /// The gates on a database server: MariaDB and PostgreSQL, started by .ci/servers.sh, found through
    /// EQ_MYSQL_* and EQ_PG_* (HOST, PORT, USER, PASSWORD, DATABASE) with local defaults.
    /// </summary>
    public abstract class ServerGateTests : GateTests
    {
        protected static string Setting(string prefix, string name, string localDefault)
        {
            // Only an unset variable, for which GetEnvironmentVariable returns null, falls back to
            // localDefault.
            return Environment.GetEnvironmentVariable(prefix + name) ?? localDefault;
        }

        /// <summary>
        /// Returns an unopened connection for the given password; GateFor only reads its
        /// ConnectionString, and CreateGate opens it itself.
        /// </summary>
        protected abstract DbConnection NewConnection(string password);

        protected abstract string Ddl { get; }

        protected abstract DbGate NewGate();

        protected abstract string Password { get; }

        DbGate GateFor(string password)
        {
            DbGate gate = Track(NewGate());
            // The connection exists only to produce the provider's connection string and is
            // disposed without being opened, so the broken gate fails only when the gate itself
            // connects.
            using (DbConnection conn = NewConnection(password))
                gate.ConnectionString = conn.ConnectionString;
            return gate;
        }

        protected override DbGate CreateGate()
        {
            using (DbConnection conn = NewConnection(Password))
            {
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                // Drops in dependency order (the view reads orders, and orders references
                // customers) so that a rerun can recreate them. Ddl must end with a semicolon
                // because the view statement follows it directly.
                cmd.CommandText = "DROP VIEW IF EXISTS big_orders; DROP TABLE IF EXISTS orders; DROP TABLE IF EXISTS customers; " + Ddl +
                    @"CREATE VIEW big_orders AS SELECT order_id, total FROM orders WHERE total > 100;
                    INSERT INTO customers VALUES (1, 'Ann'), (2, 'Bob');
                    INSERT INTO orders VALUES (10, 1, 150.5, '2020-01-02'), (11, 2, 20, '2020-02-03');";
                cmd.ExecuteNonQuery();
            }
            return GateFor(Password);
        }

        protected override DbGate CreateBrokenGate()
        {
            // Uses the same server, user and database with a suffix appended to the password, so
            // the failure is an authentication one, matched by ProviderError.
            return GateFor(Password + "-wrong");
        }
    }

    public class MySqlGateTests : ServerGateTests
    {
        const string P = "EQ_MYSQL_";
        protected override string Password { get { return Setting(P, "PASSWORD", "eqtest-pw"); } }
        protected override DbConnection NewConnection(string password)
        {
            // uint.Parse throws a FormatException on a non-numeric EQ_MYSQL_PORT before any
            // connection is tried.
            return new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = Setting(P, "HOST", "localhost"), Port = uint.Parse(Setting(P, "PORT", "3306")), UserID = Setting(P, "USER", "eqtest"),
                Password = password, Database = Setting(P, "DATABASE", "eqtest"), SslMode = MySqlSslMode.Disabled, AllowUserVariables = true
            }.ConnectionString);
        }
        protected override string Ddl
        {
            get
            {
                // ENGINE=InnoDB on both tables makes the FOREIGN KEY a real constraint, which the
                // gate can read back as a link.
                return @"CREATE TABLE customers (customer_id INT PRIMARY KEY, name VARCHAR(50)) ENGINE=InnoDB;
                    CREATE TABLE orders (order_id INT PRIMARY KEY, customer_id INT, total DECIMAL(10,2), order_date DATE,
                    FOREIGN KEY (customer_id) REFERENCES customers (customer_id)) ENGINE=InnoDB;";
            }
        }
        /// <summary>
        /// Expected under the ft-prefixed names: INT as ftInteger, DECIMAL(10,2) as ftFloat, DATE
        /// as ftDate and VARCHAR as ftString.
        /// </summary>
        protected override DataType[] Types { get { return new[] { DataType.ftInteger, DataType.ftFloat, DataType.ftDate, DataType.ftString }; } }
        protected override DbGate NewGate() { return new MySqlGate(); }
        protected override FormatType Format { get { return FormatType.MySql; } }
        protected override string ProviderError { get { return "Access denied for user"; } }

        [Fact]
        public void ListsOnlyTheViewsOfTheDatabaseAsked()
        {
            // Lists information_schema while big_orders lives in the test database; the view must
            // not appear, so views are expected to be filtered by the database argument.
            var tables = CreateGate().GetTables("information_schema", "").Cast<DbTableInfo>();
            Assert.DoesNotContain("big_orders", tables.Select(t => t.Name));
        }
    }

    public class NpgSqlGateTests : ServerGateTests
    {
        const string P = "EQ_PG_";
        protected override string Password { get { return Setting(P, "PASSWORD", "eqtest-pw"); } }
        protected override DbConnection NewConnection(string password)
        {
            // Pooling=false makes disposing the connection end the server session instead of
            // returning it to a pool.
            return new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = Setting(P, "HOST", "localhost"), Port = int.Parse(Setting(P, "PORT", "5432")), Username = Setting(P, "USER", "eqtest"),
                Password = password, Database = Setting(P, "DATABASE", "eqtest"), Pooling = false
            }.ConnectionString);
        }
        protected override string Ddl
        {
            get
            {
                // order_date is a timestamp here rather than a date, which is why Types expects
                // DateTime for it.
                return @"CREATE TABLE customers (customer_id integer PRIMARY KEY, name varchar(50));
                    CREATE TABLE orders (order_id integer PRIMARY KEY, customer_id integer REFERENCES customers (customer_id), total numeric(10,2), order_date timestamp);";
            }
        }
        protected override DataType[] Types { get { return new[] { DataType.Int, DataType.Float, DataType.DateTime, DataType.String }; } }
        protected override DbGate NewGate() { return new NpgSqlGate(); }
        // PostgreSQL quotes names as Oracle does.
        protected override FormatType Format { get { return FormatType.Oracle; } }
        protected override string ProviderError { get { return "password authentication failed"; } }

        [Fact]
        public void DescribesQueryColumnsOfPostgreSqlTypes()
        {
            // now() without a cast is a timestamp with time zone; it and the plain timestamp must
            // both map to DateTime, and varchar and char must both map to String.
            var fields = CreateGate().GetFieldsBySQL("SELECT 1::integer, 'a'::varchar, 'a'::char, now()::timestamp, now()").Cast<DbFieldInfo>();
            Assert.Equal(new[] { DataType.Int, DataType.String, DataType.String, DataType.DateTime, DataType.DateTime }, fields.Select(f => f.FieldType).ToArray());
        }

        [Fact]
        public void LinksEachTableByItsOwnColumnWhenForeignKeysShareAName()
        {
            DbGate gate = CreateGate();
            // Called to open the gate's connection, which the command below runs on.
            gate.GetTables("", "");
            DbCommand cmd = gate.Connection.CreateCommand();
            // Both constraints are named fk_customer, which PostgreSQL allows on different tables;
            // the links must still pair buyer_id and payer_id each with its own table instead of
            // mixing columns by constraint name.
            cmd.CommandText = @"CREATE TABLE invoices (invoice_id integer PRIMARY KEY, buyer_id integer CONSTRAINT fk_customer REFERENCES customers (customer_id));
                CREATE TABLE payments (payment_id integer PRIMARY KEY, payer_id integer CONSTRAINT fk_customer REFERENCES customers (customer_id));";
            cmd.ExecuteNonQuery();
            // The two tables are dropped before asserting, because their foreign keys on customers
            // would otherwise block CreateGate's DROP TABLE customers on the next run.
            var links = gate.GetLinks("", "").Cast<DbLinkInfo>().Where(l => l.Table1Name != "orders").ToList();
            cmd.CommandText = "DROP TABLE invoices; DROP TABLE payments;";
            cmd.ExecuteNonQuery();
            Assert.Equal(new[] { "invoices.buyer_id", "payments.payer_id" }, links.Select(l => l.Table1Name + "." + l.Field1Name).OrderBy(s => s));
        }
    }
}
