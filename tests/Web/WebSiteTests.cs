using System.Collections;
using System.Collections.Generic;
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
        readonly ExampleSite _site;

        public WebSiteTests(ExampleSite site)
        {
            _site = site;
        }

        string Ok(string path, params (string, string)[] fields)
        {
            var (status, body) = _site.Post(path, fields);
            Assert.True(status == HttpStatusCode.OK, path + ": " + status + " " + body);
            return body;
        }

        static IEnumerable<string> Names(object list, string key) => ((IEnumerable)list).Cast<Dictionary<string, object>>().Select(d => d[key].ToString());

        // The saved query Orders: customer name and order amount of the orders over 30, sorted by amount.
        string OrdersJson(string service) => Ok(service + "GetQuery", ("queryName", "Orders"));

        [Fact]
        public void ControllerGetModelReturnsTheModelAsJson()
        {
            var model = Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/GetModel", ("modelName", "Demo")));
            var entities = (IEnumerable)((Dictionary<string, object>)model["entityRoot"])["subEntities"];
            Assert.Equal(new[] { "Customers", "Orders" }, Names(entities, "name").OrderBy(n => n));
        }

        [Fact]
        public void ControllerBuildsExecutesAndExportsAQuery()
        {
            var queryJson = OrdersJson("EasyQuery/");

            var statement = (string)Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}")))["statement"];
            Assert.Contains("FROM", statement);

            var result = Json.Deserialize<Dictionary<string, object>>(Ok("EasyQuery/ExecuteQuery", ("queryJson", queryJson), ("optionsJson", "{}")));
            Assert.Equal(statement, result["statement"]);
            var resultSet = (Dictionary<string, object>)result["resultSet"];
            Assert.Equal(new[] { "string", "number" }, Names(resultSet["cols"], "type"));
            var rows = ((IEnumerable)resultSet["rows"]).Cast<Dictionary<string, object>>()
                .Select(row => string.Join("|", Names(row["c"], "v"))).ToList();
            Assert.Equal(new[] { "Bottom-Dollar|75.25", "Alfreds|100.5", "Alfreds|50" }.OrderBy(r => r), rows.OrderBy(r => r));

            var csv = Ok("EasyQuery/ExportToFile", ("queryJson", queryJson), ("optionsJson", "{\"exportType\": \"csv\", \"fileName\": \"orders\"}"));
            Assert.Equal(4, csv.Trim().Split('\n').Length);
            Assert.Contains("Bottom-Dollar", csv);
        }

        [Fact]
        public void ControllerSavesQueriesAndGivesLists()
        {
            var queryJson = OrdersJson("EasyQuery/");
            Assert.Equal("{\"result\":\"OK\"}", Ok("EasyQuery/SaveQuery", ("queryJson", queryJson), ("queryName", "Saved")));
            Assert.Equal(Json.DeserializeObject(queryJson), Json.DeserializeObject(Ok("EasyQuery/GetQuery", ("queryName", "Saved"))));

            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok("EasyQuery/GetList", ("listName", "Cities"))), "text"));
            Assert.Equal(new[] { "Alfreds", "Bottom-Dollar", "Chop-suey" },
                Names(Json.DeserializeObject(Ok("EasyQuery/GetList", ("listName", "SQL"), ("sql", "SELECT Id, Name FROM Customers ORDER BY Id"))), "text"));
            var pairs = Json.DeserializeObject(Ok("EasyQuery/ExecuteSql", ("sql", "SELECT Id, Name FROM Customers ORDER BY Id"), ("optionsJson", "{}")));
            Assert.Equal(new[] { "1", "2", "3" }, Names(pairs, "id"));
            Assert.Equal(new[] { "Alfreds", "Bottom-Dollar", "Chop-suey" }, Names(pairs, "text"));
        }

        [Fact]
        public void ControllerReturnsResultsLargerThanTheSerializerDefault()
        {
            // 100 000 items make about 4 MB of JSON, over the 2 MB that JsonResult allows unless MaxJsonLength is raised.
            var body = Ok("EasyQuery/GetList", ("listName", "SQL"),
                ("sql", "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100000) SELECT i, 'item number ' || i FROM n"));
            Assert.EndsWith("{\"id\":\"100000\",\"text\":\"item number 100000\"}]", body);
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
            var table = (Dictionary<string, object>)((Dictionary<string, object>)result["resultSet"])["table"];
            Assert.Equal(3, ((IEnumerable)table["rows"]).Cast<object>().Count());

            Assert.Equal("OK", Ok(ws + "SaveQuery", ("queryJson", queryJson), ("queryName", "SavedWs")));
            Assert.Equal(Json.DeserializeObject(queryJson), Json.DeserializeObject(Ok(ws + "GetQuery", ("queryName", "SavedWs"))));
            Assert.Equal(new[] { "Berlin", "Bern", "London" }, Names(Json.DeserializeObject(Ok(ws + "GetList", ("listName", "Cities"))), "text"));
            Assert.Equal(new[] { "Alfreds", "Bottom-Dollar", "Chop-suey" },
                Names(Json.DeserializeObject(Ok(ws + "ExecuteSql", ("sql", "SELECT Id, Name FROM Customers ORDER BY Id"))), "text"));
        }

        [Fact]
        public void WebServiceErrorsAreJson()
        {
            // SQLite's message has two lines and quotes. JSON's own reader, unlike JavaScriptSerializer, refuses a raw line break.
            var body = Encoding.UTF8.GetBytes(Ok("EqService.asmx/ExecuteSql", ("sql", "SELEC 1")));
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max))
                Assert.Equal("Error executing query: SQL logic error\nnear \"SELEC\": syntax error", XElement.Load(reader).Element("error").Value);
        }

        [Fact]
        public void AQueryWithAnUnknownAttributeIsRefused()
        {
            var queryJson = OrdersJson("EasyQuery/").Replace("Customers.Name", "Customers.Nickname");

            var (status, body) = _site.Post("EasyQuery/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Error getting query", body);

            var error = Json.Deserialize<Dictionary<string, object>>(Ok("EqService.asmx/BuildQuery", ("queryJson", queryJson), ("optionsJson", "{}")));
            Assert.Equal("Error getting query", error["error"]);
        }
    }
}
