/*
 * Serves query results, lookup lists and file exports for an MVC front end, with result data in
 * the Google Charts DataTable JSON shape. ExecuteQuery and ExportToFile both turn posted query
 * JSON into SQL through GetSqlByQueryJson and fetch rows through the overridable GetDataSetBySql;
 * ExecuteQuery converts the first table with DatasetToDictionaryGoogle, while ExportToFile hands
 * the DataSet to ExportDatasetTo to write straight into the response. ExecuteSql and CoreGetList
 * run SQL only when one of the model's editors owns it and read its first two columns as id and
 * text. When StoreResultSetInSession is on, the last DataSet fetched by ExecuteQuery is kept in
 * session state.
 */
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Mvc;

namespace Korzh.EasyQuery.Mvc
{
       
    public class EqDbMvcController : EqMvcController
    {

        /// <summary>
        /// When true, ExecuteQuery keeps its latest DataSet in session under "LastResultSet",
        /// replacing any earlier one.
        /// </summary>
        private bool _storeResultSetInSession = false;

        public bool StoreResultSetInSession
        {
            get { return _storeResultSetInSession; }
            set { _storeResultSetInSession = value; }
        }

        /// <summary>
        /// Produces a dictionary with "cols" and "rows" keys in the DataTable shape; ExecuteSql
        /// casts those two keys, so an override must keep them.
        /// </summary>
        protected virtual Dictionary<string,object> DataSetToDictionary(DataSet dataSet, EqRequestOptions options) {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            DatasetToDictionaryGoogle(dataSet, dict);

            return dict;
        }

        /// <summary>
        /// Maps a column's CLR type to a Google Charts column type by exact match on the type or
        /// its nullable form; any type not listed, such as string, byte or Guid, falls back to
        /// "string".
        /// </summary>
        private string GetGoogleTypeBySystemType(System.Type systemType) {
            if (systemType == typeof(bool) || systemType == typeof(bool?)) {
                return "boolean";
            } else if (systemType == typeof(System.DateTime) || systemType == typeof(System.DateTime?)) {
                return "date";
            } else if (systemType == typeof(System.TimeSpan) || systemType == typeof(System.TimeSpan?)) {
                return "timeofday";
            } else if (systemType == typeof(decimal) || systemType == typeof(decimal?) ||
                      systemType == typeof(double) || systemType == typeof(float) || systemType == typeof(float) ||
                        systemType == typeof(double?) || systemType == typeof(float?) || systemType == typeof(float?) ||
                     systemType == typeof(short) || systemType == typeof(ushort) ||
                      systemType == typeof(short?) || systemType == typeof(ushort?) ||
                      systemType == typeof(int) || systemType == typeof(uint) || 
                      systemType == typeof(int?) || systemType == typeof(uint?) ||
                      systemType == typeof(long) || systemType == typeof(ulong) || 
                      systemType == typeof(long?) || systemType == typeof(ulong?)) {
                return "number";
            }
            return "string";
        }


        /// <summary>
        /// Reads only the first table. Each column becomes {id: "", label: caption, type}, and each
        /// row {c: [{v: value}, ...]} with one cell per column in column order. DateTime cells
        /// become Date(...) strings and TimeSpan cells in timeofday columns become arrays; all
        /// other values are stored as they are.
        /// </summary>
        protected virtual void DatasetToDictionaryGoogle(DataSet dataSet, Dictionary<string, object> dict) {
            
            DataTable table = dataSet.Tables[0];

            List<JsObj> colList = new List<JsObj>();
            foreach (DataColumn column in table.Columns) {
                JsObj jsObj = new JsObj();
                jsObj.Add("id", "");
                jsObj.Add("label", column.Caption);
                jsObj.Add("type", GetGoogleTypeBySystemType(column.DataType));
                colList.Add(jsObj);
            }
            dict["cols"] = colList;

            List<JsObj> rowList = new List<JsObj>();
            foreach (DataRow row in table.Rows) {
                JsObj rowObj = new JsObj();
                List<JsObj> vList = new List<JsObj>();
                // i walks in step with table.Columns, so colList[i] is the entry for the current
                // column.
                int i = 0;
                foreach (DataColumn column in table.Columns) {
                    var v = row[column];
                    object vExp;
                    if (v is System.DateTime) {
                        string googleType = (string)colList[i]["type"];
                        // A date column is promoted to "datetime" once a value with a time part
                        // appears, and it stays promoted for every later row.
                        if (googleType == "date" && ContainsTime((System.DateTime)v)) {
                            googleType = "datetime";
                            colList[i]["type"] = googleType;
                        }

                        var dateValue = (System.DateTime)v;
                        
                        string dateJsString;
                        if (googleType == "datetime") {
                            // The month is lowered by one because JavaScript Date months count
                            // from zero; month 3 at 14:07:09 gives "year, 2, day, 14, 7, 9".
                            dateJsString = string.Format("{0}, {1}, {2}, {3}, {4}, {5}",
                                 dateValue.Year, dateValue.Month - 1, dateValue.Day,
                                 dateValue.Hour, dateValue.Minute, dateValue.Second
                                 );
                        } else {
                             dateJsString = string.Format("{0}, {1}, {2}",
                                 dateValue.Year, dateValue.Month - 1, dateValue.Day);
                        }
                        // Google Charts reads a string of the form Date(y, m, d[, h, min, s]) in
                        // its JSON as a date value.
                        vExp = "Date("+dateJsString+")";
                    }
                    else if ((string)colList[i]["type"] == "timeofday" && v is System.TimeSpan) {
                        var timeValue = (System.TimeSpan)v;
                        var timeList = new System.Collections.ArrayList();
                        timeList.Add(timeValue.Hours);
                        timeList.Add(timeValue.Minutes);
                        timeList.Add(timeValue.Seconds);
                        timeList.Add(timeValue.Milliseconds);
                        vExp = timeList;
                    }
                    else {
                        vExp = v;
                    }
                    vList.Add(new JsObj("v", vExp));
                    i++;
                }
                rowObj.Add("c", vList);
                rowList.Add(rowObj);
            }
            dict["rows"] = rowList;
        }

        /// <summary>
        /// Reports a time part when the minutes or seconds are nonzero or the hour is anything but
        /// 0 or 12; 09:30:00 gives true, 00:00:00 gives false.
        /// </summary>
        private bool ContainsTime(System.DateTime dt) { 
            if (dt.Minute > 0 || dt.Second > 0 || (dt.Hour != 0 && dt.Hour != 12)) {
                return true;
            }
            return false;
        }

        private Dictionary<string, object> GetDictionaryBySql(string sql, EqRequestOptions options) {
           
            DataSet dataSet = GetDataSetBySql(sql);
            return DataSetToDictionary(dataSet, options);
        }

        /// <summary>
        /// Unlike the actions, this throws on any failure, whether no query could be created, the
        /// JSON fails to load or SQL generation fails; the callers turn every exception into an
        /// "Error getting query" result.
        /// </summary>
        protected string GetSqlByQueryJson(string queryJson) {
            CheckModel();
            Query query = CreateQuery();
            if (query == null) {
                throw new System.Exception("Error getting query");
            }
            query.Model = _model;
            query.LoadFromDictionary(queryJson.ToDictionary());

            string statement = GenerateQueryStatement(query);
            return statement;
        }

        /// <summary>
        /// Subclasses override this to execute the SQL; the actions and CoreGetList read Tables[0]
        /// of the DataSet it returns.
        /// </summary>
        protected virtual System.Data.DataSet GetDataSetBySql(string sql) {
            return null;
        }

        /// <summary>
        /// Returns Items for the List
        /// </summary>
        /// <param name="options">Query options and SQL if listName parameter is SQL (run only when it is the SQL of one of the model's SQL lists)</param>
        /// <returns></returns>
        protected override List<ListItem> CoreGetList(ListRequestOptions options) {
            // The name "SQL" marks options.sql as the statement to run. Null is returned when no
            // editor owns that SQL, the DataSet has no tables, or the first table has fewer than
            // two columns; otherwise each row yields an item from its first two cells as text, and
            // further columns are ignored.
            if (options.listName == "SQL") {
                CheckModel();
                if (_model.Editors.FindBySql(options.sql) == null)
                    return null;
                DataSet dataSet = GetDataSetBySql(options.sql);
                if (dataSet.Tables.Count == 0)
                    return null;
                DataTable dataTable = dataSet.Tables[0];
                if (dataTable.Columns.Count < 2)
                    return null;
                List<ListItem> items = new List<ListItem>();
                foreach (DataRow row in dataTable.Rows) {
                    items.Add(new ListItem(row[0].ToString(), row[1].ToString()));
                }
                 return items;
            }
            else { 
                // Any other list name is resolved by CoreGetNamedList, which returns null unless
                // overridden.
                return CoreGetNamedList(options.listName);
            }
        }

        protected virtual List<ListItem> CoreGetNamedList(string listName) {
            return null;
        }

        /// <summary>
        /// Returns {statement, resultSet} as JSON. Parsing optionsJson shares a try block with
        /// running the query, so a malformed options string is reported as "Error executing query".
        /// </summary>
        [HttpPost]
        public ActionResult ExecuteQuery(string queryJson, string optionsJson)
        {
            string statement;

            try {
                statement = GetSqlByQueryJson(queryJson);
            }
            catch  {
                return this.ErrorResult("Error getting query");
            }

            Dictionary<string, object> resultDict;
            EqRequestOptions requestOptions;
            DataSet dataSet;

            try   {
                requestOptions = new EqRequestOptions();
                requestOptions.LoadFromDictionary(optionsJson.ToDictionary());

                dataSet = GetDataSetBySql(statement);

                if (StoreResultSetInSession) {
                    // The DataSet is stored before conversion, so it stays in session even if the
                    // conversion then fails.
                    this.Session["LastResultSet"] = dataSet;
                }
                resultDict = DataSetToDictionary(dataSet, requestOptions);

            } catch (System.Exception e)   {
                return this.ErrorResult("Error executing query: " + e.Message);
            } 

            ActionResult result;

            try {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("statement", statement);
                d.Add("resultSet", resultDict);

                result = this.Json(d);
            }
            catch {
                return this.ErrorResult("Error generating JSON");   
            }

            return result;
        }

        /// <summary>
        /// Answers a lookup request with a JSON list of {id, text} objects built from the first two
        /// columns of the SQL's result; the error text includes the SQL and the database message.
        /// </summary>
        [HttpPost]
        public ActionResult ExecuteSql(string sql, string optionsJson) {
            CheckModel();
            if (_model.Editors.FindBySql(sql) == null) {
                return this.ErrorResult("Error executing SQL: it is not the SQL of a list of the model");
            }

            EqRequestOptions requestOptions = new EqRequestOptions();
            requestOptions.LoadFromDictionary(optionsJson.ToDictionary());

            Dictionary<string, object> resultDict;
            try {
                resultDict = GetDictionaryBySql(sql, requestOptions);
            } catch (System.Exception e) {
                return this.ErrorResult(string.Format("Error executing SQL: {0};\n Error message:\n{1}", sql, e.Message));
            }


            var captions = (List<JsObj>)resultDict["cols"];
            // Anything but exactly two columns is refused, since id and text come from the first
            // and second cells.
            if (captions.Count != 2) {
                return ErrorResult("Invalid query result set");
            }
            var rows = (List<JsObj>)resultDict["rows"];

            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (JsObj rowObj in rows) {
                // Cells are read back from the converted DataTable form and turned to text with
                // ToString.
                List<string> row = ((List<JsObj>)rowObj["c"]).ConvertAll(cell => cell["v"].ToString());
                Dictionary<string, object> rowDict = new Dictionary<string, object>();
                rowDict["id"] = row[0];
                rowDict["text"] = row[1];
                list.Add(rowDict);
            }
            ActionResult result;
            try {
                result = this.Json(list);
            }
            catch {
                return this.ErrorResult("Error generating JSON");
            }
            return result;
        }

        /// <summary>
        /// Export options are parsed before the query; once the statement is built, the DataSet
        /// goes straight to ExportDatasetTo, and EmptyResult keeps MVC from writing anything after
        /// what the exporter put into the response.
        /// </summary>
        [HttpPost]
        public ActionResult ExportToFile(string queryJson, string optionsJson) {

            ExportOptions exportOptions = new ExportOptions();
            exportOptions.LoadFromDictionary(optionsJson.ToDictionary());
            string statement;

            try {
                statement = GetSqlByQueryJson(queryJson);
            }
            catch {
                return this.ErrorResult("Error getting query");
            }

            DataSet dataSet = GetDataSetBySql(statement);
            ExportDatasetTo(dataSet, this.Response, exportOptions);
            return new EmptyResult();
        }

        /// <summary>
        /// The default clears the response and returns false, so nothing is sent; subclasses
        /// override it to write the file.
        /// </summary>
        protected virtual bool ExportDatasetTo(DataSet dataset, HttpResponseBase response, ExportOptions exportOptions) {
            response.Clear();
            return false;
        }

       
    }

    /// <summary>
    /// LoadFromDictionary reads only the exportType and fileName keys and ignores any others;
    /// ContentType is never set by it, and a null dictionary leaves every property unchanged.
    /// </summary>
    public class ExportOptions {
        public string ExportType { get; set; }
        public string FileName { get; set; }

        public string ContentType { get; set; }
            
        public void LoadFromDictionary(IDictionary<string, object> dict) {
            if (dict != null) {
                foreach(var item in dict) {
                    switch (item.Key) {
                        case "exportType": ExportType = item.Value.ToString(); break;
                        case "fileName": FileName = item.Value.ToString(); break;
                    }
                }
            }
        }
    }

}
