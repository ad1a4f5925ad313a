using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Xunit;

namespace BackEnd.Tests.Gates
{
    /// <summary>
    /// The jobs of every gate, run for each gate by its subclass on a small database that the subclass
    /// creates: customers (customer_id, name) and orders (order_id, customer_id, total, order_date) linked by
    /// orders.customer_id, and the view big_orders where the engine has views.
    /// </summary>
    public abstract partial class GateTests : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "eq-gates-" + Guid.NewGuid().ToString("N"));
        readonly List<DbGate> gates = new List<DbGate>();

        protected GateTests()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>Creates the database (once per test) and returns a gate with its connection string set.</summary>
        protected abstract DbGate CreateGate();

        /// <summary>A gate whose connection fails: a wrong password, or a database file that does not exist.</summary>
        protected abstract DbGate CreateBrokenGate();

        /// <summary>Part of the provider's message for the broken gate.</summary>
        protected abstract string ProviderError { get; }

        /// <summary>The data types of orders' customer_id, total and order_date, and of customers' name.</summary>
        protected abstract DataType[] Types { get; }

        /// <summary>The size of customers.name, when the engine reports one.</summary>
        protected virtual long NameSize { get { return 50; } }

        protected virtual bool ListsViews { get { return true; } }

        protected virtual bool ListsLinks { get { return true; } }

        protected virtual bool DescribesQueries { get { return true; } }

        protected DbGate Track(DbGate gate)
        {
            gates.Add(gate);
            return gate;
        }

        public void Dispose()
        {
            foreach (DbGate gate in gates)
                if (gate.Connection != null)
                    gate.Connection.Close();
            Directory.Delete(Folder, true);
        }

        static string LinkText(string table1, string field1, string table2, string field2)
        {
            string a = table1 + "." + field1, b = table2 + "." + field2;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) < 0 ? a + "=" + b : b + "=" + a;
        }

        [Fact]
        public void ListsTablesFieldsAndLink()
        {
            DbGate gate = CreateGate();
            DbTableInfoList tables = gate.GetTables(gate.Connection.Database, "");
            var names = tables.Cast<DbTableInfo>().Select(t => t.Name.ToLowerInvariant()).ToList();
            Assert.Contains("customers", names);
            Assert.Contains("orders", names);
            Assert.Equal(ListsViews, names.Contains("big_orders"));

            DbTableInfo orders = tables.Cast<DbTableInfo>().First(t => t.Name.ToLowerInvariant() == "orders");
            DbTableInfo customers = tables.Cast<DbTableInfo>().First(t => t.Name.ToLowerInvariant() == "customers");
            var fields = gate.GetFields(orders.DBName, orders.SchemaName, orders.Name).Cast<DbFieldInfo>().ToList();
            Assert.Equal(new[] { "order_id", "customer_id", "total", "order_date" }, fields.Select(f => f.Name.ToLowerInvariant()));
            Assert.Equal(Types.Take(3), fields.Skip(1).Select(f => f.FieldType));
            DbFieldInfo name = gate.GetFields(customers.DBName, customers.SchemaName, customers.Name).Cast<DbFieldInfo>()
                .Single(f => f.Name.ToLowerInvariant() == "name");
            Assert.Equal(Types[3], name.FieldType);
            Assert.Equal(NameSize, name.Size);

            var links = gate.GetLinks(gate.Connection.Database, "").Cast<DbLinkInfo>()
                .Select(l => LinkText(l.Table1Name, l.Field1Name, l.Table2Name, l.Field2Name).ToLowerInvariant()).ToList();
            Assert.Equal(ListsLinks ? new[] { "customers.customer_id=orders.customer_id" } : new string[0], links);

            var described = gate.GetFieldsBySQL("SELECT o.total, c.name FROM orders o JOIN customers c ON c.customer_id = o.customer_id").Cast<DbFieldInfo>();
            Assert.Equal(DescribesQueries ? new[] { "total", "name" } : new string[0], described.Select(f => f.Name.ToLowerInvariant()));
            // A statement without a result set, described or not, leaves the connection free for the next call.
            Record.Exception(() => gate.GetFieldsBySQL("UPDATE orders SET total = total WHERE order_id = 0"));
            Assert.Equal(tables.Count, gate.GetTables(gate.Connection.Database, "").Count);
        }

        [Fact]
        public void OpensConnectionHandedToIt()
        {
            DbGate source = CreateGate();
            DbConnection conn = source.Connection;
            conn.ConnectionString = source.ConnectionString;
            DbGate gate = Track((DbGate)Activator.CreateInstance(source.GetType()));
            gate.Connection = conn;
            Assert.Contains("orders", gate.GetTables(conn.Database, "").Cast<DbTableInfo>().Select(t => t.Name.ToLowerInvariant()));
        }

        [Fact]
        public void FailedConnectionRaisesGateErrorWithProviderMessage()
        {
            DbGate gate = CreateBrokenGate();
            var error = Assert.Throws<DbGateError>(() => gate.GetTables("", ""));
            Assert.Contains(ProviderError, error.Message);
            Assert.False(gate.Connected);
        }
    }
}
