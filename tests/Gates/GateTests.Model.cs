/*
 * Adds two model-level tests to every gate test class. In the first, a DbModel is filled from the
 * tables the gate lists, linked by AutoLinking, saved to XML and reloaded. In the second, a query
 * built on that model is turned into SQL and run through the gate's own data adapter. FillModel is
 * the shared first step and needs CreateGate to have built the customers/orders data. Format sets
 * the dialect the SQL is written in, so each engine gets identifiers it accepts.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Xunit;
using Path = System.IO.Path;

namespace BackEnd.Tests.Gates
{
    public abstract partial class GateTests
    {
        /// <summary>The SQL dialect of the engine, for the query test.</summary>
        protected virtual FormatType Format { get { return FormatType.MsSqlServer; } }

        static DbModel FillModel(DbGate gate)
        {
            var model = new DbModel();
            // big_orders is dropped by name in any letter case, so only the two tables become
            // entities whether or not the engine lists views.
            var tableNames = gate.GetTables(gate.Connection.Database, "").Cast<DbTableInfo>().Select(t => t.Name)
                .Where(n => n.ToLowerInvariant() != "big_orders").ToList();
            model.FillByDbGate(gate, tableNames, FillModelOptions.Default);
            // Links the filled tables; for gates with ListsLinks false, whose GetLinks returns
            // nothing, the single link the test expects can only come from this call.
            model.AutoLinking(gate);
            return model;
        }

        [Fact]
        public void FillsModelThatSavesAndLoads()
        {
            DbGate gate = CreateGate();
            DbModel model = FillModel(gate);

            string file = Path.Combine(Folder, "model.xml");
            model.SaveToFile(file);
            var loaded = new DbModel();
            loaded.LoadFromFile(file);
            // The same checks run on the filled model and on the copy loaded from model.xml, so
            // anything lost in saving fails on the second pass.
            foreach (DbModel m in new[] { model, loaded })
            {
                Assert.Equal(new[] { "customers", "orders" }, m.EntityRoot.SubEntities.Cast<Entity>().Select(e => e.Name.ToLowerInvariant()).OrderBy(n => n));
                Entity entity = m.EntityRoot.SubEntities.Cast<Entity>().First(e => e.Name.ToLowerInvariant() == "orders");
                // Skip(1) passes over order_id; the next three attributes must match Types[0..2],
                // the types of customer_id, total and order_date.
                Assert.Equal(Types.Take(3), entity.Attributes.Cast<EntityAttr>().Skip(1).Select(a => a.DataType));
                TableLink link = Assert.Single(m.Links.Cast<TableLink>());
                TableLink.Condition cond = Assert.Single(link.Conditions.Cast<TableLink.Condition>());
                // LinkText orders the two sides case-insensitively, so the check holds whichever
                // table the link holds as Table1.
                Assert.Equal("customers.customer_id=orders.customer_id",
                    LinkText(((DbTable)link.Table1).Name, cond.Expr1, ((DbTable)link.Table2).Name, cond.Expr2).ToLowerInvariant());
            }
        }

        [Fact]
        public void DataAdapterFillsRowsOfQueryBuiltOnTheModel()
        {
            DbGate gate = CreateGate();
            DbModel model = FillModel(gate);
            var query = new DbQuery { Model = model };
            query.Formats.SetDefaultFormats(Format);
            // Finds an attribute by lower-cased entity name and caption, because engines may
            // report names in other cases.
            Func<string, string, EntityAttr> attr = (entity, field) => model.EntityRoot.SubEntities.Cast<Entity>()
                .First(e => e.Name.ToLowerInvariant() == entity).Attributes.Cast<EntityAttr>().First(a => a.Caption.ToLowerInvariant() == field);
            foreach (EntityAttr a in new[] { attr("customers", "name"), attr("orders", "total") })
            {
                var column = (DbColumn)query.CreateColumn();
                column.Expr = query.CreateEntityAttrExpr(model, a);
                query.Columns.Add(column);
            }
            SimpleCondition cond = query.CreateSimpleCondition();
            cond.BaseExpr = query.CreateEntityAttrExpr(model, attr("orders", "total"));
            cond.Operator = model.Operators.FindByID("GreaterThan");
            // Values start at Expressions[1]; this condition keeps orders with a total over 100.
            cond.Expressions[1].Value = "100";
            query.Root.Conditions.Add(cond);
            var builder = new SqlQueryBuilder(query);
            Assert.True(builder.BuildSQL());

            var rows = new DataTable();
            // Only order 10 (150.5) passes total > 100, so one row is expected: customer 1's name
            // and that total. The total goes through Convert.ToDecimal because engines return the
            // number as different CLR types.
            gate.GetDataAdapter(builder.Result.SQL).Fill(rows);
            DataRow row = Assert.Single(rows.Rows.Cast<DataRow>());
            Assert.Equal("Ann", row[0]);
            Assert.Equal(150.5m, Convert.ToDecimal(row[1]));
        }
    }
}
