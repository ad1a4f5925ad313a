/*
 * Tests DbExport's CSV and Excel-HTML output, mostly on the five-column table from MakeTable. Each
 * test sets up format options, exports to a string and compares either the whole text or the first
 * field of each line. Together they cover the header row, separators, empty values for DBNull,
 * quoting, per-column date and time display, concurrent exports, DataView filter and sort, and a
 * DataSet with no tables.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Korzh.Utils.Db;
using Xunit;

namespace BackEnd.Tests.Utils
{
    public class DbExportTests
    {
        // Date and DateTime columns: a column shows dates with their time from its first value with a
        // time on, so the later midnight value in "Paid" keeps the time part, and "Day" shows the time
        // of its third value although its first is at midnight.
        static DataTable MakeTable()
        {
            var t = new DataTable("Orders");
            t.Columns.Add("Name", typeof(string));
            t.Columns.Add("Qty", typeof(int));
            t.Columns.Add("Price", typeof(decimal));
            t.Columns.Add("Day", typeof(DateTime));
            t.Columns.Add("Paid", typeof(DateTime));
            // "Smith; Ann" holds the ';' separator used in the CSV test, so it is quoted there,
            // while the HTML test shows it unchanged.
            t.Rows.Add("Smith; Ann", 3, 12.5m, new DateTime(2020, 1, 2), new DateTime(2020, 1, 2, 10, 30, 0));
            // DBNull in Qty exports as an empty CSV field and an empty td cell.
            t.Rows.Add("Bob", DBNull.Value, 7m, new DateTime(2021, 3, 4), new DateTime(2021, 3, 4));
            t.Rows.Add("Cy", 2, 25m, new DateTime(2022, 5, 6, 8, 15, 0), new DateTime(2022, 5, 6));
            return t;
        }

        [Fact]
        public void CsvHasHeaderQuotingAndDateFormats()
        {
            var f = new CsvFormats { Separator = ";", DateFormat = "yyyy-MM-dd", TimeFormat = "HH:mm" };
            var csv = DbExport.ExportToCsv(MakeTable(), f).ToString();
            // 12.5m is interpolated with the current culture, so the expected text matches
            // whichever decimal separator the test runs under; 7m and 25m print with no decimals.
            // The trailing "" in Join means every row, the last included, ends with a newline.
            Assert.Equal(string.Join(Environment.NewLine,
                "Name;Qty;Price;Day;Paid",
                $"\"Smith; Ann\";3;{12.5m};2020-01-02;2020-01-02 10:30",
                "Bob;;7;2021-03-04;2021-03-04 00:00",
                "Cy;2;25;2022-05-06 08:15;2022-05-06 00:00", ""), csv);

            // A value holding the separator's comma, a quote or a line break is quoted, its quotes doubled.
            var names = new DataTable();
            names.Columns.Add("Name", typeof(string));
            names.Rows.Add("1,5"); names.Rows.Add("say \"hi\""); names.Rows.Add("a\nb");
            // ShowColumnNames = false drops the header line, so only the three quoted values
            // remain.
            Assert.Equal(string.Join(Environment.NewLine, "\"1,5\"", "\"say \"\"hi\"\"\"", "\"a\nb\"", ""),
                DbExport.ExportToCsv(names, new CsvFormats { ShowColumnNames = false }).ToString());

            // Exports running at once (as web requests do) each keep their own column formats.
            var days = new DataTable();
            days.Columns.Add("Day", typeof(DateTime));
            for (int r = 0; r < 2000; r++) days.Rows.Add(new DateTime(2020, 1, 2, 10, 30, 0));
            // The quoted literals '{i}' turn every date into "i" and every time into "i", so
            // export i must produce "i i" on each of its 2000 rows; a format leaking from another
            // thread would show a different digit.
            Parallel.For(0, 8, i => Assert.Equal(string.Concat(Enumerable.Repeat($"{i} {i}" + Environment.NewLine, 2000)),
                DbExport.ExportToCsv(days, new CsvFormats { ShowColumnNames = false, DateFormat = $"'{i}'", TimeFormat = $"'{i}'" }).ToString()));
        }

        [Fact]
        public void CsvOfDataViewKeepsRowFilterAndSort()
        {
            var t = MakeTable();
            // Price 30 makes Cid fail the filter, as Cy (25) does, which leaves Smith (12.5) and
            // Bob (7), sorted by Name as Bob, then Smith.
            t.Rows.Add("Cid", 1, 30m, new DateTime(2022, 5, 6), new DateTime(2022, 5, 6));
            var view = new DataView(t) { RowFilter = "Price < 20", Sort = "Name" };
            var csv = DbExport.ExportToCsv(view, new CsvFormats { Separator = "|" }).ToString();
            // With '|' as separator the first field of each line is the header "Name", then the
            // names unquoted, then "" after the final newline.
            Assert.Equal(new[] { "Name", "Bob", "Smith; Ann", "" }, csv.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Select(l => l.Split('|')[0]));
        }

        [Fact]
        public void ExcelHtmlHasHeaderRowAndOneRowPerDataRow()
        {
            var f = new HtmlFormats { DateFormat = "dd.MM.yyyy", TimeFormat = "HH:mm", FontSize = 9, HeaderBgColor = "#ccc" };
            var html = DbExport.ExportToExcelHtml(MakeTable(), f).ToString();
            Assert.StartsWith("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">", html);
            // FontSize 9 is written with one decimal, as "9.0pt".
            Assert.Contains("font-size: 9.0pt;", html);
            Assert.Contains("background-color: #ccc;", html);
            // Only the string column gets the kdbe-str class; numbers and dates use plain td
            // cells.
            var td = "<td class=\"kdbe-str\">";
            Assert.EndsWith(string.Join(Environment.NewLine,
                "<thead>", "<tr>", "<th>Name</th>", "<th>Qty</th>", "<th>Price</th>", "<th>Day</th>", "<th>Paid</th>", "</tr>", "</thead>",
                "<tbody>",
                "<tr>", td + "Smith; Ann</td>", "<td>3</td>", $"<td>{12.5m}</td>", "<td>02.01.2020</td>", "<td>02.01.2020 10:30</td>", "</tr>",
                "<tr>", td + "Bob</td>", "<td></td>", "<td>7</td>", "<td>04.03.2021</td>", "<td>04.03.2021 00:00</td>", "</tr>",
                "<tr>", td + "Cy</td>", "<td>2</td>", "<td>25</td>", "<td>06.05.2022 08:15</td>", "<td>06.05.2022 00:00</td>", "</tr>",
                "</tbody>", "</table>", "</body>", "</html>", ""), html);
        }

        [Fact]
        public void DataSetWithoutTablesExportsNothing()
        {
            var w = new StringWriter();
            // Both exports return false for a DataSet with no tables and write nothing to the
            // shared writer.
            Assert.False(DbExport.ExportToCsv(new DataSet(), w, new CsvFormats()));
            Assert.False(DbExport.ExportToExcelHtml(new DataSet(), w, new HtmlFormats()));
            Assert.Equal("", w.ToString());
        }
    }
}
