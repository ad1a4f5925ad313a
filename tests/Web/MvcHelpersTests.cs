/*
 * Unit tests for the EasyQuery MVC helpers that run in-process, without the example site. They
 * page a queryable and render its navigator, read list options from JSON, check how BuildQuery
 * answers an empty query, and convert a DataSet into rows of cells. The controller test wraps a
 * real HttpContext around a response writing to a StringWriter, so the status code the action sets
 * can be read back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Korzh.EasyQuery.Mvc;
using Xunit;

namespace BackEnd.Tests.Web
{
    public class MvcHelpersTests
    {
        [Fact]
        public void PageNavigatorRendersThePageLinksOfAPagedList()
        {
            // With page index 3 and page size 20, 45 items split into pages 1–20, 21–40 and 41–45,
            // so this page holds the five items 41 to 45 while TotalRecords stays 45.
            var page = Enumerable.Range(1, 45).AsQueryable().ToPagedList(3, 20);

            Assert.Equal(Enumerable.Range(41, 5), page);
            Assert.Equal(45, page.TotalRecords);
            // The helper is called on a null HtmlHelper, so the markup comes from the paged list
            // alone; pageCount 3 and pageIndex 3 follow from the split above.
            Assert.Equal("<nav data-pageCount=\"3\" data-pageIndex=\"3\" id=\"PageNavigator\"></nav>",
                ((System.Web.Mvc.HtmlHelper)null).PageNavigator(page).ToString());
        }

        [Fact]
        public void ToListViewOptionsReadsPageAndSortFromJson()
        {
            var options = "{\"page\": 2, \"sortby\": \"Name\"}".ToListViewOptions();
            Assert.Equal(2, options.PageIndex);
            Assert.Equal("Name", options.SortBy);

            // Missing keys keep the defaults: the first page, no sorting.
            options = "{}".ToListViewOptions();
            Assert.Equal(1, options.PageIndex);
            Assert.Equal("", options.SortBy);
        }

        [Fact]
        public void BuildQueryWithoutAQueryAnswersAnError()
        {
            var response = new HttpResponse(new StringWriter());
            var controller = new EqMvcController();
            // The action writes its status code into this response object, which the test reads
            // after the call.
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/", ""), response)), new RouteData(), controller);
            // An empty query JSON produces no body, only status 400 on the response.
            Assert.IsType<EmptyResult>(controller.BuildQuery("{}", "{}"));
            Assert.Equal(400, response.StatusCode);
        }

        /// <summary>
        /// Gives the test a public way to call DataSetToDictionary, passing null as its second
        /// argument.
        /// </summary>
        class ResultController : EqDbMvcController
        {
            public Dictionary<string, object> Result(DataSet dataSet) => DataSetToDictionary(dataSet, null);
        }

        [Fact]
        public void ATimeColumnWithANullValueIsConverted()
        {
            var dataSet = new DataSet();
            var table = dataSet.Tables.Add();
            table.Columns.Add("Start", typeof(TimeSpan));
            table.Rows.Add(new TimeSpan(0, 1, 2, 3, 4));
            table.Rows.Add(DBNull.Value);

            // Each row is a JsObj whose "c" list holds one cell per column; the test takes the "v"
            // of the only column.
            var cells = ((List<JsObj>)new ResultController().Result(dataSet)["rows"]).Select(row => ((List<JsObj>)row["c"])[0]["v"]).ToList();
            // TimeSpan(0, 1, 2, 3, 4) is 1 h 2 min 3 s 4 ms and comes out as the list 1, 2, 3, 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, ((ArrayList)cells[0]).Cast<int>());
            // The null row keeps DBNull instead of failing the conversion.
            Assert.Equal(DBNull.Value, cells[1]);
        }
    }
}
