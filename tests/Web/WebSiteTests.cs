/*
 * End-to-end tests that post form fields to the example site, which ExampleSite starts once for
 * the whole collection. Each call goes to both entry points: the MVC controller under EasyQuery/
 * and the web service under EqService.asmx/. Answers are JSON, read with JavaScriptSerializer into
 * dictionaries and lists, and Ok fails the test on any status other than 200, showing the path and
 * body. All tests share one site and one database. A test that needs other data therefore changes
 * the SQLite file directly through Db and undoes the change in a finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests.Web
{
    /// <summary>The controller's actions and the web service's methods, posted to the running example site.</summary>
    [Collection("ExampleSite")]
    public class WebSiteTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// xUnit passes in the collection fixture, so every test class in the ExampleSite
        /// collection works against the same running site.
        /// </summary>
        readonly ExampleSite _site;

        public WebSiteTests(ExampleSite site)
        {
            _site = site;
        }

        /// <summary>
        /// Used where success is expected; calls that must fail go through _site.Post, so their
        /// status can be checked.
        /// </summary>
        string Ok(string path, params (string, string)[] fields)
        {
            var (status, body) = _site.Post(path, fields);
            Assert.True(status == HttpStatusCode.OK, path + ": " + status + " " + body);
            return body;
        }

        /// <summary>
        /// Reads one key from each object of a parsed JSON array as text, such as the name of each
        /// entity or the type of each column.
        /// </summary>
        static IEnumerable<string> Names(object list, string key) => ((IEnumerable)list).Cast<Dictionary<string, object>>().Select(d => d[key].ToString());

        // The saved query Orders: customer name and order amount of the orders over 30, sorted by amount.
        string OrdersJson(string service) => Ok(service + "GetQuery", ("queryName", "Orders"));

        // The SQL of the model's list Cities: the only SQL that GetList and ExecuteSql run. Other SQL is refused.
        const string CitiesSql = "SELECT DISTINCT City, City FROM Customers ORDER BY City";
        /// <summary>
        /// Not a list of the model: GetList answers it with nothing, and ExecuteSql with an error.
        /// </summary>
        const string OtherSql = "SELECT Id, Name FROM Customers ORDER BY Id";

        // Changes the site's database (the test undoes it).
        void Db(string sql)
        {
            // Opens the database file in the site's scratch folder, which is the one the running
            // site reads.
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(_site.Folder, "App_Data", "demo.db"))) {
                connection.Open();
                using (var command = connection.CreateCommand()) {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void ControllerGetModelReturnsTheModelAsJson()
        {
            var model = Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/GetModel", ("modelName", "Demo")));
            var entities = (IEnumerable)((Dictionary<string, object>)model["entityRoot"])["subEntities"];
            // Entity names are sorted before comparing, so the order the model lists them in does
            // not matter.
            Assert.Equal(new[] { "Customers", "Orders" }, Names(entities, "name").OrderBy(n => n));
        }

        [Fact]
        public void ControllerBuildsExecutesAndExportsAQuery()
        {
            var queryJson = OrdersJson("EasyQuery/");

            var statement = (string)Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}")))["statement"];
            Assert.Contains("FROM", statement);

            var result = Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/ExecuteQuery", ("queryJson", queryJson), ("optionsJson", "{}")));
            // ExecuteQuery returns the statement BuildQuery built, next to the result set.
            Assert.Equal(statement, result["statement"]);
            var resultSet = (Dictionary<string, object>)result["resultSet"];
            // One type per result column: the customer name as string and the amount as number.
            Assert.Equal(new[] { "string", "number" }, Names(resultSet["cols"], "type"));
            var rows = ((IEnumerable)resultSet["rows"]).Cast<Dictionary<string, object>>()
                .Select(row => string.Join("|", Names(row["c"], "v"))).ToList();
            // Both sides are sorted, so only the set of rows is checked; each row is its cell
            // values joined by "|".
            Assert.Equal(new[] { "Bottom-Dollar|75.25", "Alfreds|100.5", "Alfreds|50" }.OrderBy(r => r), rows.OrderBy(r => r));

            var csv = Ok("EasyQuery/ExportToFile", ("queryJson", queryJson), ("optionsJson", "{\"exportType\": \"csv\", \"fileName\": \"orders\"}"));
            // A header line plus the three rows makes four lines.
            Assert.Equal(4, csv.Trim().Split('\n').Length);
            Assert.Contains("Bottom-Dollar", csv);
        }

        [Fact]
        public void ControllerSavesQueriesAndGivesLists()
        {
            var queryJson = OrdersJson("EasyQuery/");
            // The controller answers a save with a JSON object; the query read back is compared
            // after parsing, so only its content has to match.
            Assert.Equal("{\"result\":\"OK\"}", Ok("EasyQuery/SaveQuery", ("queryJson", queryJson), ("queryName", "Saved")));
            Assert.Equal(Json.DeserializeObject(queryJson), Json.DeserializeObject(Ok("EasyQuery/GetQuery", ("queryName", "Saved"))));

            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok("EasyQuery/GetList", ("listName", "Cities"))), "text"));
            // Accepted because CitiesSql is the SQL of the model's list Cities.
            Assert.Equal(new[] { "Berlin", "Bern", "London" },
                Names(Json.DeserializeObject(Ok("EasyQuery/GetList", ("listName", "SQL"), ("sql", CitiesSql))), "text"));
            // CitiesSql selects City twice, so the id (first column) and the text (second column)
            // of each pair are both the city.
            var pairs = Json.DeserializeObject(Ok("EasyQuery/ExecuteSql", ("sql", CitiesSql), ("optionsJson", "{}")));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(pairs, "id"));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(pairs, "text"));
            // Refused SQL gets status 200 with an empty body from GetList, but status 400 with a
            // message from ExecuteSql.
            Assert.Equal("", Ok("EasyQuery/GetList", ("listName", "SQL"), ("sql", OtherSql)));
            Assert.Equal((HttpStatusCode.BadRequest, "Error executing SQL: it is not the SQL of a list of the model"),
                _site.Post("EasyQuery/ExecuteSql", ("sql", OtherSql), ("optionsJson", "{}")));
        }

        [Fact]
        public void ControllerReturnsResultsLargerThanTheSerializerDefault()
        {
            // 100 000 cities make about 5 MB of JSON, over the 2 MB that JsonResult allows unless MaxJsonLength is raised.
            Db("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100000) INSERT INTO Customers (Name, City) SELECT 'c', 'item number ' || i FROM n");
            try {
                var body = Ok("EasyQuery/GetList", ("listName", "SQL"), ("sql", CitiesSql));
                // With byte-wise ordering, the capitalized cities sort before "item …". Among the
                // new rows, "item number 99999" is greatest, since "9" beats "1" of 100000 and a
                // longer string beats "item number 9999". So it closes the array.
                Assert.EndsWith("{\"id\":\"item number 99999\",\"text\":\"item number 99999\"}]", body);
            } finally {
                // Removes the inserted customers; the three original ones have Ids 1 to 3.
                Db("DELETE FROM Customers WHERE Id > 3");
            }
        }

        [Fact]
        public void WebServiceAnswersTheSameCalls()
        {
            const string ws = "EqService.asmx/";
            var model = Json.Deserialize<Dictionary<string, object>>(Ok(ws + "GetModel", ("modelName", "Demo")));
            Assert.Equal(2, ((IEnumerable)((Dictionary<string, object>)model["entityRoot"])["subEntities"]).Cast<object>().Count());

            var queryJson = OrdersJson(ws);
            var statement = (string)Json.Deserialize<Dictionary<string, object>>(Ok(ws + "BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}")))["statement"];
            var result = Json.Deserialize<Dictionary<string, object>>(Ok(ws + "ExecuteQuery", ("queryJson", queryJson), ("optionsJson", "{}")));
            Assert.Equal(statement, result["statement"]);
            // The service wraps its result set in a table object, unlike the controller's cols and
            // rows.
            var table = (Dictionary<string, object>)((Dictionary<string, object>)result["resultSet"])["table"];
            Assert.Equal(3, ((IEnumerable)table["rows"]).Cast<object>().Count());

            // The service answers a save with the bare string OK, not an object.
            Assert.Equal("OK", Ok(ws + "SaveQuery", ("queryJson", queryJson), ("queryName", "SavedWs")));
            Assert.Equal(Json.DeserializeObject(queryJson), Json.DeserializeObject(Ok(ws + "GetQuery", ("queryName", "SavedWs"))));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok(ws + "GetList", ("listName", "Cities"))), "text"));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok(ws + "GetList", ("listName", "SQL"), ("sql", CitiesSql))), "text"));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok(ws + "ExecuteSql", ("sql", CitiesSql))), "text"));
            // Refused SQL gets the JSON literal null from the service's GetList.
            Assert.Equal("null", Ok(ws + "GetList", ("listName", "SQL"), ("sql", OtherSql)));
            // The service reports errors with status 200 and an error field, not with 400.
            Assert.Equal("Error executing query: it is not the SQL of a list of the model", Json.Deserialize<Dictionary<string, object>>(Ok(ws + "ExecuteSql", ("sql", OtherSql)))["error"]);

            // An order without a date: its cell is empty.
            Db("INSERT INTO Orders VALUES (5, 1, NULL, 40)");
            try {
                // Swapping the customer name for the order date makes the first cell of each row
                // the date.
                result = Json.Deserialize<Dictionary<string, object>>(Ok(ws + "ExecuteQuery", ("queryJson", queryJson.Replace("Customers.Name", "Orders.OrderDate")), ("optionsJson", "{}")));
                table = (Dictionary<string, object>)((Dictionary<string, object>)result["resultSet"])["table"];
                // Sorted by amount, the new order of 40 comes before 50, 75.25 and 100.5, so its
                // empty date cell is first.
                Assert.Equal(new[] { "", "2024-02-20 00:00:00", "2024-03-05 00:00:00", "2024-01-15 00:00:00" }, ((IEnumerable)table["rows"]).Cast<IEnumerable>().Select(row => row.Cast<string>().First()));
            } finally {
                // Removes the order added above.
                Db("DELETE FROM Orders WHERE Id = 5");
            }
        }

        [Fact]
        public void WebServiceErrorsAreJson()
        {
            // SQLite's message has two lines (the list's column is renamed for the call). JSON's own reader, unlike
            // JavaScriptSerializer, refuses a raw line break.
            Db("ALTER TABLE Customers RENAME COLUMN City TO Town");
            byte[] body;
            try {
                // The service still answers 200; the error is in the body.
                body = Encoding.UTF8.GetBytes(Ok("EqService.asmx/ExecuteSql", ("sql", CitiesSql)));
            } finally {
                Db("ALTER TABLE Customers RENAME COLUMN Town TO City");
            }
            // The JSON reader maps the object to XML, with each field as a child element, and it
            // would throw on an unescaped line break.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max))
                Assert.Equal("Error executing query: SQL logic error\nno such column: City", XElement.Load(reader).Element("error").Value);
        }

        [Fact]
        public void AQueryWithAnUnknownAttributeIsRefused()
        {
            // Customers.Nickname is not an attribute of the model, so the query cannot be read.
            var queryJson = OrdersJson("EasyQuery/").Replace("Customers.Name", "Customers.Nickname");

            var (status, body) = _site.Post("EasyQuery/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}"));
            // The controller refuses the query with 400 and a message.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Error getting query", body);

            // The service answers the same failure with 200 and only the short message in its
            // error field.
            var error = Json.Deserialize<Dictionary<string, object>>(Ok("EqService.asmx/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}")));
            Assert.Equal("Error getting query", error["error"]);
        }
    }
}
