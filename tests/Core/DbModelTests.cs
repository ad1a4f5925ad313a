/*
 * Checks DbModel from Korzh.EasyQuery against sample files in data/core: an XML save-and-load
 * round trip, the error for a link to an unknown table, export to nested dictionaries, field
 * extraction from SQL expressions, models filled from a DataTable, operator lists chosen by data
 * type, and import from EDMX and DBML. Each test builds its own model, so no state is shared
 * between tests. Data types are compared as integer arrays through N.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Xunit;
using Path = System.IO.Path;

namespace BackEnd.Tests.Core
{
    public class DbModelTests
    {
        static string Data(string name)
        {
            // The data files must be copied to the test output folder, because paths are resolved
            // from the base directory, not the source tree.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "core", name);
        }

        // Compared as numbers: some data types have several names.
        static int[] N(IEnumerable<DataType> types)
        {
            return types.Select(t => (int)t).ToArray();
        }

        static DbModel Load(string name)
        {
            var model = new DbModel();
            model.LoadFromFile(Data(name));
            return model;
        }

        [Fact]
        public void ModelFileRoundTripKeepsEverything()
        {
            var model = Load("model.xml");
            string tmp = Path.GetTempFileName();
            try
            {
                // Comparing the SaveToString text of the original and the reloaded copy shows the
                // reload keeps everything the writer emits; the asserts below check that chosen
                // values came back with the right types.
                model.SaveToFile(tmp);
                var copy = new DbModel();
                copy.LoadFromFile(tmp);
                Assert.Equal(model.SaveToString(), copy.SaveToString());

                var customers = copy.EntityRoot.FindSubEntity("Customers");
                var orders = customers.FindSubEntity("Orders");
                Assert.Equal("People who order", customers.Description);
                var city = (DbEntityAttr)customers.FindAttribute(EntityAttrProp.ID, "Customers.City");
                Assert.Equal(new object[] { "City", "City", DataType.String, 30L, true, false },
                    new object[] { city.Caption, city.Expr, city.DataType, city.Size, city.UseInConditions, city.UseInSorting });
                Assert.Equal("SELECT DISTINCT City FROM Customers", ((SqlListValueEditor)city.DefaultEditor).SQL);
                Assert.Equal(new[] { "Equal", "InList" }, city.Operations.Select(o => o.ID));
                // Assert.Same shows that on load the attribute's table reference is resolved to
                // the very object in the copy's Tables rather than a second instance.
                Assert.Same(copy.Tables.FindByAlias("Customers"), city.Tables[0]);
                var count = (DbEntityAttr)orders.FindAttribute(EntityAttrProp.ID, "VEA_1");
                Assert.Equal(EntAttrKind.Virtual, count.Kind);
                Assert.True(count.IsAggregate);
                Assert.Equal(new[] { "Equal", "StartsWith", "InList" }, copy.Operators.Select(o => o.ID));
                var inList = (DbOperator)copy.Operators.FindByID("InList");
                Assert.Equal(DataKind.List, inList.Operands[0].Kind);
                Assert.Equal("Customers", inList.Tables[0].Alias);
                Assert.Equal(N(new[] { DataType.String, DataType.Memo }), N(copy.Operators.FindByID("StartsWith").AppliesTo));
                Assert.Equal(new[] { "COUNT", "SUM" }, copy.AggrFunctions.Select(f => f.ID));
                var link = copy.Links.Cast<TableLink>().Single();
                Assert.Equal(new object[] { "Customers", "Orders", TableLink.LinkType.Left, "Id", "CustomerId" },
                    new object[] { link.Table1.Alias, link.Table2.Alias, link.LnkType, link.Conditions[0].Expr1, link.Conditions[0].Expr2 });
                Assert.Equal("Data Source=shop.db", copy.DbParams.ConnectionString);
                Assert.Equal("Orders", copy.PrimaryTableName);
                Assert.Equal(7, copy.FormatVersion);
            }
            finally
            {
                // The temp file is deleted even when an assertion fails.
                File.Delete(tmp);
            }
        }

        [Fact]
        public void LinkToUnknownTableStopsTheLoad()
        {
            var model = new DbModel();
            // table2='Nope' names no table in Tables, so loading stops with DataModel.Error
            // instead of dropping the link.
            var ex = Assert.Throws<DataModel.Error>(() => model.LoadFromString(
                "<DataModel><Tables><Table alias='A' name='A'/></Tables><Links><Link table1='A' table2='Nope'/></Links></DataModel>"));
            Assert.Equal("Can't find table: Nope", ex.Message);
        }

        [Fact]
        public void SaveToDictionaryGivesTheNestedModel()
        {
            var dict = Load("model.xml").SaveToDictionary();
            // The dictionary nests as entityRoot, then subEntities, then attributes, each level a
            // list of dictionaries, so every step needs a cast.
            var root = (IDictionary<string, object>)dict["entityRoot"];
            var customers = (IDictionary<string, object>)((List<object>)root["subEntities"])[0];
            var orders = (IDictionary<string, object>)((List<object>)customers["subEntities"])[0];
            Assert.Equal("Orders", orders["name"]);
            var city = ((List<object>)customers["attributes"]).Cast<IDictionary<string, object>>().Single(a => (string)a["id"] == "Customers.City");
            // An attribute names its editor only by id; the editor itself is listed once under
            // "editors", checked below.
            Assert.Equal("CityList", city["editor"]);
            Assert.Equal(new object[] { "Equal", "InList" }, (List<object>)city["operations"]);
            Assert.Equal("String", city["dataType"]);
            Assert.Equal("Customers.City", city["sqlExpr"]);
            var ops = ((List<object>)dict["operators"]).Cast<IDictionary<string, object>>();
            Assert.Equal("{expr1} [[starts with]] {expr2}", ops.Single(o => (string)o["id"] == "StartsWith")["displayFormat"]);
            var editor = (IDictionary<string, object>)((List<object>)dict["editors"])[0];
            Assert.Equal(new object[] { "CityList", "SQLLIST", "SELECT DISTINCT City FROM Customers" },
                new[] { editor["id"], editor["tag"], editor["sql"] });
            Assert.Equal(2, ((List<object>)dict["aggrFunctions"]).Count);
        }

        [Fact]
        public void ExcludeFieldsFromExprFindsQuotedAndPlainFields()
        {
            // Runs through StringTokenizer's token kinds: plain, [bracketed] and "quoted" identifiers, "." and operators.
            var fields = Load("model.xml").ExcludeFieldsFromExpr("IsNull([Customers].Name, Customers.City) + \"Orders\".Amount * Price");
            // The three fields come back in order of appearance with their quoting as written, and
            // neither the IsNull function name nor the unqualified Price is returned.
            Assert.Equal(new[] { "[Customers].Name", "Customers.City", "\"Orders\".Amount" }, fields);
        }

        static DataTable MakeTable()
        {
            var table = new DataTable("Products");
            // Only Name gets a MaxLength; the other columns keep the DataTable default of -1,
            // which appears as Size -1 below.
            table.Columns.Add("Name", typeof(string)).MaxLength = 50;
            table.Columns.Add("Qty", typeof(int));
            table.Columns.Add("Price", typeof(decimal));
            table.Columns.Add("Added", typeof(DateTime));
            table.Columns.Add("Photo", typeof(byte[]));
            return table;
        }

        [Fact]
        public void FillByDataTableMakesTypedAttributes()
        {
            var model = new DbModel();
            model.FillByDataTable(MakeTable(), true);
            var entity = model.EntityRoot.SubEntities.Single();
            Assert.Equal("Products", entity.Name);
            // The decimal Price column is expected to come out as Currency.
            Assert.Equal(N(new[] { DataType.String, DataType.Int32, DataType.Currency, DataType.DateTime, DataType.Binary }),
                N(entity.Attributes.Select(a => a.DataType)));
            Assert.Equal(new long[] { 50, -1, -1, -1, -1 }, entity.Attributes.Select(a => a.Size));
            Assert.Equal("Products", ((DbTable)((DbEntityAttr)entity.Attributes[1]).Tables[0]).Name);
            // The attribute ID is built as table name, a dot, and column name.
            Assert.Equal("Products.Qty", entity.Attributes[1].ID);
        }

        [Fact]
        public void AttributesGetTheOperatorsOfTheirType()
        {
            var model = new DbModel();
            model.FillByDataTable(MakeTable(), false);
            // Looks up an attribute by its caption and lists the IDs of the operations it was
            // given.
            Func<string, string[]> ops = caption => model.EntityRoot.FindAttribute(EntityAttrProp.Caption, caption).Operations.Select(o => o.ID).ToArray();
            Assert.Contains("StartsWith", ops("Name"));
            Assert.Contains("Between", ops("Name"));
            Assert.Contains("Between", ops("Added"));
            Assert.DoesNotContain("Contains", ops("Qty"));
            Assert.Contains("InList", ops("Qty"));
            // A binary column gets only the two null tests, in this order.
            Assert.Equal(new[] { "IsNull", "NotNull" }, ops("Photo"));

            // A model read from EDMX redefines IN LIST for Entity SQL, and its attributes use it.
            var edmx = new DbModel();
            edmx.LoadFromEdmx(Data("shop.edmx"));
            var inList = edmx.Operators.FindByID("InList");
            Assert.Equal("{expr1} in {{expr2}}", inList.Expr);
            // The attribute holds the model's redefined operator object itself, not the default
            // one.
            Assert.Same(inList, edmx.EntityRoot.FindAttribute(EntityAttrProp.Caption, "Name").Operations.FindByID("InList"));
            // Saved to XML and loaded again, it keeps its container name and so its IN LIST.
            var copy = new DbModel();
            copy.LoadFromString(edmx.SaveToString());
            // NotEmpty is checked first so that the equality below cannot pass on two empty names.
            Assert.NotEmpty(copy.EntityContainerName);
            Assert.Equal(edmx.EntityContainerName, copy.EntityContainerName);
            Assert.Equal("{expr1} in {{expr2}}", copy.Operators.FindByID("InList").Expr);
            // The model filled from a DataTable keeps the default SQL form, so the Entity SQL form
            // belongs only to models that carry a container name.
            Assert.Equal("{expr1} IN ({expr2})", model.Operators.FindByID("InList").Expr);
        }

        [Fact]
        public void FillByDbGateWithoutConnectionThrows()
        {
            var gate = new Korzh.EasyQuery.DbGates.SQLiteGate();
            // Assert.Throws matches the exact type, so FillByDbGate must throw a plain Exception
            // when the gate has no connection.
            Assert.Throws<Exception>(() => new DbModel().FillByDbGate(gate, new List<string> { "Products" }, FillModelOptions.Default));
        }

        [Fact]
        public void GateListNameIndexerPutsTheGateInTheList()
        {
            var list = new DbGateList();
            var second = new Korzh.EasyQuery.DbGates.SQLiteGate();
            list["SQLite"] = new Korzh.EasyQuery.DbGates.SQLiteGate();
            list["SQLite"] = second;
            // Assigning the same name twice replaces the entry: the list ends with one gate, and
            // it is the second one.
            Assert.Same(second, Assert.Single(list));
        }

        [Fact]
        public void LoadFromEdmxReadsEntitiesTablesAndLinks()
        {
            var model = new DbModel();
            model.LoadFromEdmx(Data("shop.edmx"));
            Assert.Equal(new[] { "Customer", "Order" }, model.EntityRoot.SubEntities.Select(e => e.Name));
            var name = (DbEntityAttr)model.EntityRoot.FindAttribute(EntityAttrProp.ID, "Customer.Name");
            Assert.Equal(new object[] { "Name", "CompanyName", DataType.String, "Customers" },
                new object[] { name.Caption, name.Expr, name.DataType, ((DbTable)name.Tables[0]).Name });
            // Entities take the conceptual names (Customer), tables take the store names
            // (Customers), and the attribute's Expr is the store column CompanyName, not its
            // caption.
            Assert.Equal(new[] { "Customers", "Orders" }, model.Tables.Cast<Table>().Select(t => ((DbTable)t).Name));
            var link = model.Links.Cast<TableLink>().Single();
            Assert.Equal(new[] { "Customer", "Order", "Id", "CustomerId" },
                new[] { link.Table1.Alias, link.Table2.Alias, link.Conditions[0].Expr1, link.Conditions[0].Expr2 });

            // The dependent end listed first: each table keeps its own column.
            var doc = XDocument.Load(Data("shop.edmx"));
            var firstEnd = doc.Descendants().First(e => e.Name.LocalName == "End");
            firstEnd.Remove();
            // The first End element is taken out and put back after the other End, which swaps the
            // two ends of the association in the document.
            doc.Descendants().First(e => e.Name.LocalName == "End").AddAfterSelf(firstEnd);
            // The same model object is loaded again, this time from the XDocument overload, and
            // the single link found afterwards shows the old link did not survive.
            model.LoadFromEdmx(doc);
            link = model.Links.Cast<TableLink>().Single();
            // With the ends swapped, Table1 becomes Order, and its condition pairs Order's
            // CustomerId with Customer's Id.
            Assert.Equal(new[] { "Order", "Customer", "CustomerId", "Id" },
                new[] { link.Table1.Alias, link.Table2.Alias, link.Conditions[0].Expr1, link.Conditions[0].Expr2 });
        }

        [Fact]
        public void LoadFromDbmlReadsEntitiesTablesAndLinks()
        {
            var model = new DbModel();
            model.LoadFromDbml(Data("shop.dbml"));
            Assert.Equal(new[] { "Customer", "Order" }, model.EntityRoot.SubEntities.Select(e => e.Name));
            // Index 1 is Order, by the entity order asserted just above.
            var order = model.EntityRoot.SubEntities[1];
            Assert.Equal(new[] { "Id", "CustomerId", "OrderDate" }, order.Attributes.Select(a => a.Caption));
            Assert.Equal(N(new[] { DataType.Int32, DataType.Int32, DataType.DateTime }), N(order.Attributes.Select(a => a.DataType)));
            var name = model.EntityRoot.SubEntities[0].Attributes[1];
            Assert.Equal(new[] { "Name", "CompanyName" }, new[] { name.Caption, name.Expr });
            Assert.Contains("StartsWith", name.Operations.Select(o => o.ID));
            var link = model.Links.Cast<TableLink>().Single();
            // Expr2 is CustId rather than the CustomerId caption seen above, so the link condition
            // takes column names from the association in the file; the link's table also carries
            // the dbo schema.
            Assert.Equal(new[] { "dbo", "Customers", "Orders", "Id", "CustId" },
                new[] { link.Table1.SchemaName, ((DbTable)link.Table1).Name, ((DbTable)link.Table2).Name, link.Conditions[0].Expr1, link.Conditions[0].Expr2 });
        }
    }
}
