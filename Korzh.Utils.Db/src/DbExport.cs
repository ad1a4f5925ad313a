/*
 * Writes the first table of a DataSet, a DataView or a single DataTable as CSV text or as an HTML
 * table Excel can open. The output goes to a Stream, a TextWriter or a returned StringBuilder.
 * Every overload ends in one of two TextWriter workers, which write an optional header and then
 * one line or table row per data row. Each cell passes through a GetFormattedValue variant that
 * picks a DateTime format per column and remembers it in a dictionary that lasts for one export
 * call. The CSV variant also quotes values, and the HTML path can rewrite paragraph and list tags
 * so that multi-line content stays in one Excel cell.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Resources;
using System.Collections.Generic;

namespace Korzh.Utils.Db
{
    public class DbExport
    {
        public DbExport()
        {
        }
        

        #region protected stuff

        /// <summary>
        /// Turns one cell into CSV text. A DateTime uses the format already remembered for its
        /// column if there is one. Otherwise the format is chosen from formats and stored under the
        /// column name, unless it is the date-only pattern. Any other value uses ToString, and null
        /// becomes an empty string.
        /// </summary>
        protected static string GetFormattedValue(object val, DataColumn col, CsvFormats formats, IDictionary<string, string> columnFormats)
        {
            

            string result = "";

            if (val != null && val is DateTime)
            {
                string format = null;
                DateTime date = (DateTime)val;

                // Example with DetectDateTimeFormat on: the first values in a column fall at
                // 00:00, so they print date-only and nothing is stored. The first value at 14:30
                // stores DateFormat + " " + TimeFormat, and from then on even midnight values in
                // that column show the time part.
                if (!columnFormats.TryGetValue(col.ColumnName, out format))
                {
                    
                    //If time is 0 then use only the date formatting.
                    if (formats.DetectDateTimeFormat)
                    {
                        // The test is for exactly zero, so any fraction of a second past midnight
                        // counts as having a time.
                        if ((date.TimeOfDay.TotalSeconds == 0))
                        {
                            format = formats.DateFormat;
                        } 
                        else
                        {
                            format = formats.DateFormat + " " + formats.TimeFormat;
                        }
                    }
                    else
                        format = formats.DateFormat + " " + formats.TimeFormat;
                    
                    // A date-only format is not kept for the column: a later value with a time still shows it.
                    if (format != formats.DateFormat)
                        columnFormats.Add(col.ColumnName, format);
                }

                result = ((DateTime)val).ToString(format);
            }
            else
            {
                result = val != null ? val.ToString() : "";
            }

            // A value is quoted if QuoteAlways is set or the full separator occurs in it. It is
            // also quoted if it holds the separator with spaces trimmed, a double quote, CR or LF.
            // With the default ", " separator, a,b is quoted because ',' is in that set, even
            // though ", " does not occur.
            bool quote = formats.QuoteAlways || result.Contains(formats.Separator)
                || result.IndexOfAny((formats.Separator.Trim(' ') + "\"\r\n").ToCharArray()) >= 0;

            // Inner quotes are doubled, so say "hi" becomes "say ""hi""".
            if (quote)
                return "\"" + (result.Replace("\"", "\"\"")) + "\"";
            else 
                return result;

        }
        
        #endregion

        #region Export to CSV
        /// <summary>
        /// Writes only the first table of the set, through the table overload that uses
        /// CsvFormats.Default.
        /// </summary>
        public static bool ExportToCsv(DataSet dataset, Stream stream)
        {
            return ExportToCsv(dataset.Tables[0], stream);
        }

        public static bool ExportToCsv(DataSet dataset, Stream stream, CsvFormats formats)
        {
            return ExportToCsv(dataset.Tables[0], stream, formats);
        }

        public static bool ExportToCsv(DataSet dataset, TextWriter writer, CsvFormats formats)
        {
            // Returns false when the set has no tables; otherwise the result of the table export.
            return (dataset.Tables.Count > 0 && ExportToCsv(dataset.Tables[0], writer, formats));
        }

        public static bool ExportToCsv(DataTable table, Stream stream)
        {
            return ExportToCsv(table, stream, CsvFormats.Default);
        }

        public static bool ExportToCsv(DataTable table, Stream stream, CsvFormats formats)
        {
            // The writer is flushed at the end of the export but not disposed, so the stream stays
            // open for the caller.
            StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);
            return ExportToCsv(table, writer, formats);
        }

        public static StringBuilder ExportToCsv(DataSet dataSet, CsvFormats formats)
        {
            return ExportToCsv(dataSet.Tables[0], formats);
        }

        public static StringBuilder ExportToCsv(DataView view, CsvFormats formats)
        {
            // ToTable copies the rows the view currently exposes, in its sort order and under its
            // filter, so the output follows the view rather than the underlying table.
            return ExportToCsv(view.ToTable(), formats);
        }

        public static StringBuilder ExportToCsv(DataTable table, CsvFormats formats)
        {
            StringBuilder sb = new StringBuilder();
            TextWriter resultWriter = new StringWriter(sb);
            // The bool result is dropped, so a null table yields an empty builder.
            ExportToCsv(table, resultWriter, formats);
            return sb;
        }

        

        public static bool ExportToCsv(DataTable table, TextWriter writer, CsvFormats formats)
        {
            // A null table writes nothing and returns false; any other table returns true, even
            // one with no rows.
            if (table == null)  return false;

            // Date formats are remembered per column name for this call only, so separate exports
            // never share them.
            var columnFormats = new Dictionary<string, string>();

            DataColumnCollection columns = table.Columns;

            // Write out header line
            if (formats.ShowColumnNames)
            {
                StringBuilder headRow = new StringBuilder();
                for (int i = 0; i < columns.Count; i++)
                {
                    // Header names go through the same formatter as data, so names holding the
                    // separator, quotes or line breaks are quoted. A string never touches
                    // columnFormats.
                    string val = (columns[i].ColumnName == null) ? string.Empty : columns[i].ColumnName;

                    if (i > 0)
                        headRow.Append(formats.Separator);

                    headRow.Append(GetFormattedValue(val, columns[i], formats, columnFormats));

                }
                writer.WriteLine(headRow.ToString());
            }

            // Write out data
            foreach (DataRow row in table.Rows)
            {
                int i = 0;
                StringBuilder dataRow = new StringBuilder();
                foreach (DataColumn column in table.Columns)
                {
                    // Values are read by position, so i must advance in step with the foreach over
                    // Columns.
                    object val = row[i];

                    if (i > 0)
                        dataRow.Append(formats.Separator);

                    dataRow.Append(GetFormattedValue(val, column, formats, columnFormats));

                    i++;
                }
                writer.WriteLine(dataRow);
            }

            // Flush the content itself... we're done
            writer.Flush();
            return true;
        }

        #endregion
        
        #region Export to Excel
        /// <summary>
        /// Both DataSet overloads write only the first table and return false when the set has
        /// none.
        /// </summary>
        public static bool ExportToExcelHtml(DataSet dataset, Stream stream, HtmlFormats formats)
        {
            return (dataset.Tables.Count > 0 && ExportToExcelHtml(dataset.Tables[0], stream, formats));
        }

        public static bool ExportToExcelHtml(DataSet dataset, TextWriter writer, HtmlFormats formats)
        {
            return (dataset.Tables.Count > 0 && ExportToExcelHtml(dataset.Tables[0], writer, formats));
        }

        public static bool ExportToExcelHtml(DataTable table, Stream stream, HtmlFormats formats)
        {
            // As with CSV, the writer is flushed but not disposed, leaving the stream open.
            StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);
            return ExportToExcelHtml(table, writer, formats);
        }

        public static StringBuilder ExportToExcelHtml(DataSet dataSet, HtmlFormats formats)
        {
            return ExportToExcelHtml(dataSet.Tables[0], formats);
        }

        public static StringBuilder ExportToExcelHtml(DataTable table, HtmlFormats formats)
        {
            StringBuilder sb = new StringBuilder();
            TextWriter resultWriter = new StringWriter(sb);
            ExportToExcelHtml(table, resultWriter, formats);
            return sb;
        }

        public static bool ExportToExcelHtml(DataTable table, TextWriter writer, HtmlFormats formats)
        {
            if (table == null)  return false;

            var columnFormats = new Dictionary<string, string>();

            // The ProgId meta tag and the mso- style rules are read by Excel. The
            // mso-data-placement rule keeps br, p and list content inside the same cell. The text
            // number format on kdbe-str cells keeps string values as text.
            writer.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
            writer.WriteLine("<html>");
            writer.WriteLine("<head>");
            writer.WriteLine("<meta http-equiv=Content-Type content=\"text/html;charset=utf-8\">");
            writer.WriteLine("<meta name=ProgId content=Excel.Sheet/>");
            writer.WriteLine("<meta name=Generator content=\"Microsoft Excel 11\">");
            writer.WriteLine("<style>");
            writer.WriteLine("    tr {vertical-align:top;}");
            writer.WriteLine("    td br, td p, td ul, td ol, td li  {mso-data-placement:same-cell;}");
            writer.WriteLine("    td.kdbe-str  {mso-number-format:\\@;}");

            writer.WriteLine("    .eqn-export-result-set {");
            // Colors, font size and family are written into the CSS as given. The font size gets
            // ".0pt" appended, so 10 becomes 10.0pt.
            writer.WriteLine(string.Format("        border-color: {0};", formats.TableBorderColor));
            writer.WriteLine(string.Format("        background-color: {0};", formats.TableBgColor));
            writer.WriteLine(string.Format("        font-size: {0}.0pt;", formats.FontSize));
            writer.WriteLine(string.Format("        font-family: {0};", formats.FontFamily));
            writer.WriteLine(string.Format("        padding: 0;"));
            writer.WriteLine("    }");

            writer.WriteLine("    .eqn-export-result-set thead tr {");
            writer.WriteLine(string.Format("        color: {0};", formats.HeaderFgColor));
            writer.WriteLine(string.Format("        background-color: {0};", formats.HeaderBgColor));
            writer.WriteLine(string.Format("        font-weight: {0};", formats.HeaderFontWeight));
            writer.WriteLine("    }");
            writer.WriteLine("</style>");
            writer.WriteLine("<body>");
            writer.WriteLine("<table class=\"eqn-export-result-set\" border=\"1\" cellspacing=\"0\">");

            DataColumnCollection columns = table.Columns;

            
            // Write out header line
            if (formats.ShowColumnNames)
            {
                writer.WriteLine("<thead>");
                writer.WriteLine("<tr>");
                for (int i = 0; i < columns.Count; i++)
                {
                    // Column names are written as they are, without the formatter or tag
                    // rewriting.
                    writer.WriteLine(string.Format("<th>{0}</th>", columns[i].ColumnName.ToString()));
                }
                writer.WriteLine("</tr>");
                writer.WriteLine("</thead>");
            }

            ClearDataFormats(columnFormats);

            writer.WriteLine("<tbody>");
            // Write out data
            int rowIdx = 0;
            foreach (DataRow row in table.Rows)
            {
                writer.WriteLine("<tr>");
                for (int colIdx = 0; colIdx < columns.Count; colIdx++)
                {
                    // Uses the HTML formatter, which applies the same per-column DateTime rule as
                    // the CSV one but adds no quoting.
                    var val = GetFormattedValue(row[colIdx], columns[colIdx], formats, columnFormats);
                    if (formats.FixHtmlTags)
                    {
                        // Rewriting runs on the formatted text, so it applies to values of any
                        // type, not only strings.
                        val = FixHtmlTags(val);
                    }

                    // Only string columns get a class, which turns on the text format from the
                    // style block.
                    var cssClass = GetColumnCssClass(columns[colIdx], formats);

                    var cell = "<td" + (!string.IsNullOrEmpty(cssClass)? " class=\"" + cssClass + "\"" : "" ) + ">";
                    
                    writer.WriteLine(string.Format(cell + "{0}</td>", val));
                }
                writer.WriteLine("</tr>");
                rowIdx++;
            }
            writer.WriteLine("</tbody>");

            writer.WriteLine("</table>");
            writer.WriteLine("</body>");
            writer.WriteLine("</html>");
            // Flush the content itself... we're done
            writer.Flush();
            return true;
        }

        /// <summary>
        /// Returns an empty string for every non-string type, which makes the caller leave out the
        /// class attribute.
        /// </summary>
        private static string GetColumnCssClass(DataColumn dataColumn, HtmlFormats formats)
        {
            if (dataColumn.DataType == typeof(string))
            {
                return "kdbe-str";
            }
            return "";
        }

        private static void ClearDataFormats(IDictionary<string, string> columnFormats)
        {
            columnFormats.Clear();
        }

        /// <summary>
        /// Unlike the CSV version, this applies no quoting. Database nulls arrive as DBNull, whose
        /// ToString is empty.
        /// </summary>
        private static string GetFormattedValue(object val, DataColumn col, HtmlFormats formats, IDictionary<string, string> columnFormats)
        {
            if (val is DateTime)
            {
                string format = null;
                DateTime date = (DateTime)val;

                if (!columnFormats.TryGetValue(col.ColumnName, out format))
                {
                    //If time is 0 then use only the date formatting.
                    if (formats.DetectDateTimeFormat)
                    {
                        if ((date.TimeOfDay.TotalSeconds == 0))
                            format = formats.DateFormat;
                        else
                            format = formats.DateFormat + " " + formats.TimeFormat;
                    }
                    else
                        format = formats.DateFormat + " " + formats.TimeFormat;

                    // A date-only format is not kept for the column: a later value with a time still shows it.
                    if (format != formats.DateFormat)
                        columnFormats.Add(col.ColumnName, format);
                }
                return ((DateTime)val).ToString(format);
            }
            return val.ToString();
        }

        /// <summary>
        /// Example: &lt;ul&gt;&lt;li&gt;A&lt;/li&gt;&lt;/ul&gt; becomes "&lt;br /&gt; ● A&lt;br
        /// /&gt;&lt;br /&gt;", which the same-cell style keeps in one cell.
        /// </summary>
        private static string FixHtmlTags(string s)
        {
            StringBuilder stringBuilder = new StringBuilder(s);
            stringBuilder.Replace("<p>", "<br />");
            // Matching "</p" without ">" keeps the original closing bracket, so </p> still ends up
            // as <br />.
            stringBuilder.Replace("</p", "<br /");
            stringBuilder.Replace("<ul>", "<br />");
            stringBuilder.Replace("</ul>", "<br />");
            stringBuilder.Replace("<ol>", "<br />");
            stringBuilder.Replace("</ol>", "<br />");
            stringBuilder.Replace("<li>", " ● ");
            stringBuilder.Replace("</li>", "<br />");
            return stringBuilder.ToString();
        }
        
        #endregion
    }
}
