/*
 * Prepares the customers/orders database that GateTests checks, in a SQLite file, for gates whose
 * engines differ only in the column type names and data types they report. CreateGate writes the
 * schema and rows through its own SQLiteConnection and closes it. It then returns a tracked gate
 * that holds only a connection string, so the gate opens the file itself on its first call.
 * CreateBrokenGate points the same kind of gate at a file that nothing creates. Each subclass
 * picks the gate, its type names in Ddl, the DataTypes expected back and the connection-string
 * form, and turns off the shared checks its engine does not answer.
 */
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Path = System.IO.Path;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.DbGates;
using Korzh.EasyQuery.OracleDBGate;
using Korzh.EasyQuery.SqlCEDBGate;
using Xunit;

namespace BackEnd.Tests.Gates
{
    /// <summary>The gates on a SQLite file: SQLite itself, and Oracle, ODP.NET and SQL CE through their stand-ins.</summary>
    public abstract class FileGateTests : GateTests
    {
        /// <summary>Column types of customer_id, name, total and order_date in the engine's own names.</summary>
        protected abstract string[] Ddl { get; }

        /// <summary>
        /// Must return a new, unconnected gate on each call; CreateGate and CreateBrokenGate both
        /// pass it to Track, so Dispose closes whatever connection it opened.
        /// </summary>
        protected abstract DbGate NewGate();

        /// <summary>
        /// The base form of the gate's connection string for the given file; SQLiteGateTests and
        /// OracleGateTests each extend it with their own options.
        /// </summary>
        protected virtual string ConnectionString(string file)
        {
            return "Data Source=" + file;
        }

        protected override DbGate CreateGate()
        {
            // Folder is new for every test instance, so test.db does not exist on the first
            // CreateGate; a second call in the same test would run CREATE TABLE on tables that
            // already exist.
            string file = Path.Combine(Folder, "test.db");
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // t[0] types every key and customer_id column, t[1] the name, t[2] the total and
                // t[3] the order date, so Ddl needs at least these four entries in this order.
                string[] t = Ddl;
                // SQLite accepts each engine's type names as declared and keeps them in the
                // schema. The view keeps only rows with a total over 100, which here is order 10
                // alone (150.5, not 20).
                string sql = $@"CREATE TABLE customers (customer_id {t[0]} PRIMARY KEY, name {t[1]});
                    CREATE TABLE orders (order_id {t[0]} PRIMARY KEY, customer_id {t[0]} REFERENCES customers (customer_id), total {t[2]}, order_date {t[3]});
                    CREATE VIEW big_orders AS SELECT order_id, total FROM orders WHERE total > 100;
                    INSERT INTO customers VALUES (1, 'Ann'); INSERT INTO customers VALUES (2, 'Bob');
                    INSERT INTO orders VALUES (10, 1, 150.5, '2020-01-02'); INSERT INTO orders VALUES (11, 2, 20, '2020-02-03');";
                // All statements run in one ExecuteNonQuery, and the using block disposes the
                // connection before the gate exists, so setup leaves no open handle for the gate
                // to share.
                new SQLiteCommand(sql, conn).ExecuteNonQuery();
            }
            // The gate is tracked before its connection string is set, so even a gate that later
            // fails to connect is closed in Dispose.
            DbGate gate = Track(NewGate());
            gate.ConnectionString = ConnectionString(file);
            return gate;
        }

        protected override DbGate CreateBrokenGate()
        {
            DbGate gate = Track(NewGate());
            // Nothing ever writes missing.db; FailedConnectionRaisesGateErrorWithProviderMessage
            // needs opening it to fail and then looks for ProviderError in the message.
            gate.ConnectionString = ConnectionString(Path.Combine(Folder, "missing.db"));
            return gate;
        }

        /// <summary>
        /// Every subclass here inherits this text, because each of their gates opens a SQLite file
        /// underneath.
        /// </summary>
        protected override string ProviderError { get { return "unable to open database file"; } }

        /// <summary>Runs SQL on the test database before the gate opens it.</summary>
        protected void Run(string sql)
        {
            // Opens its own connection to the file that CreateGate made, so it must run after
            // CreateGate; the gate sees the tables it adds on its next metadata call.
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(Folder, "test.db")))
            {
                conn.Open();
                new SQLiteCommand(sql, conn).ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Runs the shared tests with the SQLite gate itself and expects INTEGER, decimal(10,2), date
    /// and varchar(50) back as Int, Money, Date and String.
    /// </summary>
    public class SQLiteGateTests : FileGateTests
    {
        protected override string[] Ddl { get { return new[] { "INTEGER", "varchar(50)", "decimal(10,2)", "date" }; } }
        protected override DataType[] Types { get { return new[] { DataType.Int, DataType.Money, DataType.Date, DataType.String }; } }
        protected override DbGate NewGate() { return new SQLiteGate(); }
        /// <summary>
        /// FailIfMissing=True makes opening missing.db fail instead of creating an empty file,
        /// which the broken-gate test depends on.
        /// </summary>
        protected override string ConnectionString(string file) { return "Data Source=" + file + ";FailIfMissing=True"; }
        // System.Data.SQLite gives views only in its "Views" collection, and the gate reads no foreign keys:
        // the link comes from AutoLinking.
        protected override bool ListsViews { get { return false; } }
        protected override bool ListsLinks { get { return false; } }

        [Fact]
        public void LoadFromConnectionFindsTheGateOfTheConnection()
        {
            // Called only to create test.db; the returned gate goes unused, and the model is
            // loaded from a separate connection.
            CreateGate();
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(Folder, "test.db")))
            {
                conn.Open();
                var model = new DbModel();
                // The model gets a bare SQLiteConnection and has to choose the gate from it; the
                // expected list of exactly two entity names shows that big_orders is not loaded as
                // an entity.
                model.LoadFromConnection(conn, FillModelOptions.Default);
                Assert.Equal(new[] { "customers", "orders" }, model.EntityRoot.SubEntities.Cast<Entity>().Select(e => e.Name).OrderBy(n => n));
            }
            // The OdbcConnection has no connection string and is handed over unopened; the test
            // expects the gate lookup to fail with a DataModel.Error whose message names DbGate.
            var error = Assert.Throws<DataModel.Error>(() => new DbModel().LoadFromConnection(new OdbcConnection(), FillModelOptions.Default));
            Assert.Contains("Can't find DbGate class", error.Message);
        }

        [Fact]
        public void DateTimeOffsetColumnIsADateTimeField()
        {
            DbGate gate = CreateGate();
            // SQLite only stores this column's type name; the gate is expected to map it to
            // DateTime.
            Run("CREATE TABLE visits (seen datetimeoffset)");
            Assert.Equal(DataType.DateTime, gate.GetFields("", "", "visits").Cast<DbFieldInfo>().Single().FieldType);
        }
    }

    /// <summary>
    /// Oracle type names are declared in the SQLite file; NUMBER(10) and NUMBER(10,2) both map to
    /// Number, so Types repeats it for customer_id and total.
    /// </summary>
    public class OracleGateTests : FileGateTests
    {
        protected override string[] Ddl { get { return new[] { "NUMBER(10)", "VARCHAR2(50)", "NUMBER(10,2)", "DATE" }; } }
        protected override DataType[] Types { get { return new[] { DataType.Number, DataType.Number, DataType.Date, DataType.String }; } }
        protected override DbGate NewGate() { return new OracleGate(); }
        protected override FormatType Format { get { return FormatType.Oracle; } }
        /// <summary>
        /// With this false, the shared test expects GetFieldsBySQL on the join to return no fields
        /// at all.
        /// </summary>
        protected override bool DescribesQueries { get { return false; } }
        /// <summary>
        /// The User Id given here, upper-cased, is the schema that
        /// ReadsTimestampAndPairsCompositeKeyByPosition passes to GetFields.
        /// </summary>
        protected override string ConnectionString(string file) { return "Data Source=" + file + ";User Id=scott;Password=tiger"; }

        [Fact]
        public void ReadsTimestampAndPairsCompositeKeyByPosition()
        {
            DbGate gate = CreateGate();
            // items declares aisle before shelf, while its foreign key lists (shelf, aisle) in the
            // same order as the key of bins. Pairing columns by their position in the key gives
            // shelf–shelf and aisle–aisle, which the equal field names assert; pairing by table
            // column order would match aisle with shelf.
            Run(@"CREATE TABLE bins (shelf NUMBER(5), aisle NUMBER(5), stocked TIMESTAMP(6), PRIMARY KEY (shelf, aisle));
                CREATE TABLE items (item_id NUMBER(10) PRIMARY KEY, aisle NUMBER(5), shelf NUMBER(5), FOREIGN KEY (shelf, aisle) REFERENCES bins (shelf, aisle))");
            // TIMESTAMP(6) must come back as DateTime, unlike the DATE column of orders, which
            // maps to Date.
            Assert.Equal(DataType.DateTime, gate.GetFields("", "SCOTT", "bins").Cast<DbFieldInfo>().Single(f => f.Name == "stocked").FieldType);
            DbLinkInfo link = gate.GetLinks("", "").Cast<DbLinkInfo>().Single(l => l.Table1Name == "items");
            Assert.Equal(link.Field1Name, link.Field2Name);
        }

        [Fact]
        public void ListsTheDatabaseItsDataSourceNames()
        {
            DbGate gate = CreateGate();
            var names = gate.GetDatabases().Cast<DbInfo>().Select(d => d.Name).ToList();
            // Exactly one database name is expected, equal to the DataSource of the gate's own
            // connection.
            Assert.Equal(new[] { gate.Connection.DataSource }, names);
        }
    }

    /// <summary>The same database as OracleGate's; ODP.NET gives other data types.</summary>
    public class OdpNetDbGateTests : OracleGateTests
    {
        /// <summary>
        /// Only the expected types change, with both NUMBER columns as Decimal; Ddl, the connection
        /// string, the Oracle format, the disabled query description and the tests are all
        /// inherited.
        /// </summary>
        protected override DataType[] Types { get { return new[] { DataType.Decimal, DataType.Decimal, DataType.Date, DataType.String }; } }
        protected override DbGate NewGate() { return new OdpNetDbGate(); }
    }

    public class SqlCeGateTests : FileGateTests
    {
        /// <summary>
        /// money and datetime are expected as Currency and DateTime; name keeps the default
        /// NameSize of 50 from nvarchar(50).
        /// </summary>
        protected override string[] Ddl { get { return new[] { "int", "nvarchar(50)", "money", "datetime" }; } }
        protected override DataType[] Types { get { return new[] { DataType.Integer, DataType.Currency, DataType.DateTime, DataType.String }; } }
        protected override DbGate NewGate() { return new SqlCeGate(); }
        // SQL CE has no views.
        protected override bool ListsViews { get { return false; } }

        [Fact]
        public void TypesDateTimeOffsetAndQueryColumns()
        {
            DbGate gate = CreateGate();
            // visits has two columns, so seen is picked out by name; it must map to DateTime, as
            // the SQLite gate's datetimeoffset column does.
            Run("CREATE TABLE visits (visit_id int PRIMARY KEY, seen datetimeoffset)");
            Assert.Equal(DataType.DateTime, gate.GetFields("", "", "visits").Cast<DbFieldInfo>().Single(f => f.Name == "seen").FieldType);
            // Unlike the Oracle gates, this gate describes the join: total (declared money) as
            // Currency, then name as String, in SELECT order.
            var described = gate.GetFieldsBySQL("SELECT o.total, c.name FROM orders o JOIN customers c ON c.customer_id = o.customer_id");
            Assert.Equal(new[] { DataType.Currency, DataType.String }, described.Cast<DbFieldInfo>().Select(f => f.FieldType).ToArray());
        }

        [Fact]
        public void ListsLinksUnderASchema()
        {
            DbGate gate = CreateGate();
            // Passes schema dbo instead of an empty one; exactly one link must come back, with
            // customers.customer_id on the Table1 side.
            DbLinkInfo link = Assert.Single(gate.GetLinks("", "dbo").Cast<DbLinkInfo>());
            Assert.Equal("customers.customer_id", link.Table1Name + "." + link.Field1Name);
        }
    }
}
