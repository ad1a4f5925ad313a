/*
 * Tests EqServiceProviderDb directly, with no web server in between. The provider works on a
 * database built from a private copy of the example's App_Data and keeps its session in a plain
 * dictionary. xUnit creates a new instance for each test, so every test gets its own folder and
 * provider. The constructor copies the folder, points the static MvcApplication.DataPath at it,
 * creates the database and builds the provider. Dispose closes the provider's connection and
 * deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EqExample;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Services;
using Korzh.EasyQuery.Services.Db;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests.Web
{
    /// <summary>EqServiceProviderDb called directly, set up as the example site sets it up, on a copy of its App_Data.</summary>
    public class ServiceProviderTests : IDisposable
    {
        /// <summary>
        /// A new GUID names the folder of each test instance.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "eq-provider-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds whatever the provider stores through the session setter given below; the getter
        /// reads from it.
        /// </summary>
        readonly Dictionary<string, object> _session = new Dictionary<string, object>();
        readonly EqServiceProviderDb _provider;

        public ServiceProviderTests()
        {
            // CopySite leaves out demo.db; the copy then receives the database through
            // CreateDatabase below.
            ExampleSite.CopySite(_folder, "App_Data");
            MvcApplication.DataPath = Path.Combine(_folder, "App_Data");
            MvcApplication.CreateDatabase();
            // A missing key gives null rather than an exception, because TryGetValue returns false
            // for it.
            _provider = MvcApplication.CreateProvider(key => _session.TryGetValue(key, out var value) ? value : null, (key, value) => _session[key] = value);
        }

        public void Dispose()
        {
            _provider.Connection.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void QueriesAreSavedListedSyncedAndRemovedInAppData()
        {
            // The saved query Orders has two columns. Changing its ID makes SaveQuery write a new
            // file, copy.xml, instead of overwriting Orders.
            var query = _provider.GetQuery(MvcApplication.ModelId, "Orders");
            Assert.Equal(2, query.Columns.Count);
            query.ID = "copy";
            query.QueryName = "Copy of orders";

            Assert.True(_provider.SaveQuery(query));
            Assert.True(File.Exists(Path.Combine(MvcApplication.DataPath, "Queries", "copy.xml")));
            Assert.Contains(_provider.GetQueryList(MvcApplication.ModelId), item => item.id == "copy" && item.name == "Copy of orders");

            // With StoreQueryInSession on, SyncQuery puts the query into the session dictionary,
            // and GetQueryFromSession returns that same instance.
            _provider.StoreQueryInSession = true;
            _provider.SyncQuery(query);
            Assert.Same(query, _provider.GetQueryFromSession());

            Assert.True(_provider.RemoveQuery("copy"));
            Assert.DoesNotContain(_provider.GetQueryList(MvcApplication.ModelId), item => item.id == "copy");
        }

        [Fact]
        public void GetDataSetBySqlWithPagingReturnsOnePageAndSetsTheTotal()
        {
            // Three customers with a page size of 2 give pages of two rows and one row. Page 2
            // therefore holds only the third customer, and PageCount is 3 / 2 rounded up, which is
            // 2.
            _provider.Paging.Enabled = true;
            _provider.Paging.PageSize = 2;
            _provider.Paging.PageIndex = 2;

            var table = _provider.GetDataSetBySql("SELECT Id, Name FROM Customers ORDER BY Id").Tables[0];

            Assert.Equal(new[] { "Chop-suey" }, table.Rows.Cast<DataRow>().Select(row => (string)row["Name"]));
            Assert.Equal(3, _provider.Paging.TotalRecords);
            Assert.Equal(2, _provider.Paging.PageCount);

            // With paging in the SQL, the total is counted from the last query: none yet, then one that cannot be built.
            _provider.Formats.SupportPaging = true;
            // With SupportPaging set, this SQL has no paging of its own, so all three rows come
            // back.
            Assert.Equal(3, _provider.GetDataSetBySql("SELECT Id, Name FROM Customers").Tables[0].Rows.Count);
            _provider.GetDefaultQuery(MvcApplication.ModelId);
            // After a last query that cannot be built, the call must still succeed and return all
            // three rows.
            Assert.Equal(3, _provider.GetDataSetBySql("SELECT Id, Name FROM Customers").Tables[0].Rows.Count);
        }

        [Fact]
        public void AnEmptyResultHasItsColumns()
        {
            // No customer has an Id above 9, yet the empty table still has the columns Id and
            // Name.
            var table = _provider.GetDataSetBySql("SELECT Id, Name FROM Customers WHERE Id > 9").Tables[0];
            Assert.Equal(new[] { "Id", "Name" }, table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            // Adding this SQL as a list of the model lets ExecuteSql run it; the empty result
            // gives an empty list of pairs.
            _provider.GetModel(MvcApplication.ModelId).Editors.Add(new SqlListValueEditor { ID = "None", SQL = "SELECT Id, Name FROM Customers WHERE Id > 9" });
            Assert.Empty(_provider.ExecuteSql("SELECT Id, Name FROM Customers WHERE Id > 9", null));
        }

        [Fact]
        public void ComputedAmountsKeepTheirFractions()
        {
            // Order 2 has the whole amount 50, order 3 has 75.25: the first row must not set the type of the column.
            var table = _provider.GetDataSetBySql("SELECT Amount * 2 FROM Orders WHERE Id IN (2, 3) ORDER BY Id").Tables[0];
            // Doubled, 50 gives 100 and 75.25 gives 150.5; an integer column would lose the .5.
            Assert.Equal(new[] { 100, 150.5 }, table.Rows.Cast<DataRow>().Select(row => Convert.ToDouble(row[0])));
        }

        /// <summary>
        /// Items for the lookup; D has no City.
        /// </summary>
        class Customer
        {
            public string Name { get; set; }
            public string City { get; set; }
        }

        [Fact]
        public void GetListGivesTheItemsOfAListEditorAndOfALookup()
        {
            var cities = _provider.GetList(new ListRequestOptions { modelId = MvcApplication.ModelId, editorId = "Cities" });
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, cities.Select(item => item.text));

            var customers = new[] { new Customer { Name = "A", City = "Paris" }, new Customer { Name = "B", City = "Lyon" }, new Customer { Name = "C", City = "Paris" }, new Customer { Name = "D" } };
            // The lookup takes the distinct City values of the queryable. Paris appears twice but
            // gives one item, and D's missing City becomes the empty id, which sorts first.
            var lookup = _provider.GetList(new ListRequestOptions { modelId = MvcApplication.ModelId, listName = "LOOKUP:Customers.City" }, customers.AsQueryable());
            Assert.Equal(new[] { "", "Lyon", "Paris" }, lookup.Select(item => item.id));

            // ExecuteSql runs only the SQL of a list of the model.
            _provider.GetModel(MvcApplication.ModelId).Editors.Add(new SqlListValueEditor { ID = "Names", SQL = "SELECT Id, Name FROM Customers ORDER BY Id" });
            // The text is the same as the editor just added, so it is accepted; each row gives its
            // first column as id and its second as text.
            var pairs = _provider.ExecuteSql("SELECT Id, Name FROM Customers ORDER BY Id", null);
            Assert.Equal(new[] { "1:Alfreds", "2:Bottom-Dollar", "3:Chop-suey" }, pairs.Select(pair => pair["id"] + ":" + pair["text"]));
            // SQL that matches no list of the model throws EqServiceProviderError.
            Assert.Throws<EqServiceProviderError>(() => _provider.ExecuteSql("SELECT Name, City FROM Customers", null));

            // On a MySQL connection (.ci/servers.sh) a reader left open would refuse the next command.
            string Env(string name, string value) => Environment.GetEnvironmentVariable("EQ_MYSQL_" + name) ?? value;
            // The model is not kept in session, and the loader adds the single list One; GetList
            // finds it by editorId.
            var server = new EqServiceProviderDb { StoreModelInSession = false, ModelLoader = (model, id) => model.Editors.Add(new SqlListValueEditor { ID = "One", SQL = "SELECT 1, 'one'" }) };
            // Each connection setting comes from an EQ_MYSQL_ environment variable, with a local
            // default; the using block disposes the connection at the end.
            using (server.Connection = new MySqlConnection($"Server={Env("HOST", "localhost")};Port={Env("PORT", "3306")};User Id={Env("USER", "eqtest")};" +
                $"Password={Env("PASSWORD", "eqtest-pw")};Database={Env("DATABASE", "eqtest")};SslMode=Disabled")) {
                Assert.Equal("one", server.GetList(new ListRequestOptions { editorId = "One" }).Single().text);
                // Runs on the same connection right after GetList, so it passes only if GetList
                // closed its reader.
                Assert.Equal(1, server.GetDataSetBySql("SELECT 2").Tables[0].Rows.Count);
            }
        }
    }
}
