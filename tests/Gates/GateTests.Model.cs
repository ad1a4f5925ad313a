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
        [Fact]
        public void FillsModelThatSavesAndLoads()
        {
            DbGate gate = CreateGate();
            var model = new DbModel();
            var tableNames = gate.GetTables(gate.Connection.Database, "").Cast<DbTableInfo>().Select(t => t.Name)
                .Where(n => n.ToLowerInvariant() != "big_orders").ToList();
            model.FillByDbGate(gate, tableNames, FillModelOptions.Default);
            model.AutoLinking(gate);

            string file = Path.Combine(Folder, "model.xml");
            model.SaveToFile(file);
            var loaded = new DbModel();
            loaded.LoadFromFile(file);
            foreach (DbModel m in new[] { model, loaded })
            {
                Assert.Equal(new[] { "customers", "orders" }, m.EntityRoot.SubEntities.Cast<Entity>().Select(e => e.Name.ToLowerInvariant()).OrderBy(n => n));
                Entity entity = m.EntityRoot.SubEntities.Cast<Entity>().First(e => e.Name.ToLowerInvariant() == "orders");
                Assert.Equal(Types.Take(3), entity.Attributes.Cast<EntityAttr>().Skip(1).Select(a => a.DataType));
                TableLink link = Assert.Single(m.Links.Cast<TableLink>());
                TableLink.Condition cond = Assert.Single(link.Conditions.Cast<TableLink.Condition>());
                Assert.Equal("customers.customer_id=orders.customer_id",
                    LinkText(((DbTable)link.Table1).Name, cond.Expr1, ((DbTable)link.Table2).Name, cond.Expr2).ToLowerInvariant());
            }
        }

    }
}
