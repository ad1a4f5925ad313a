/*
 * Runs a query built on the client and returns its rows as JSON, and also serves lookup lists from
 * model SQL. ExecuteQuery checks the model, creates a query, loads it from the posted JSON, turns
 * it into SQL, runs it through GetDataSetBySql and converts the first table with
 * DataSetToDictionary before wrapping it together with the statement. ExecuteSql runs only SQL
 * that one of the model's editors owns and reshapes its two columns into id/text pairs. In
 * ExecuteQuery the loading, SQL, execution and JSON stages each sit in their own try block, so a
 * failure there returns an error result naming that stage instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Mvc;

namespace Korzh.EasyQuery.Mvc
{

    public class EqDbMvcController : EqMvcController
    {

        /// <summary>
        /// Reads only the first table and builds {table: {captions: [...], rows: [[...], ...]}},
        /// where every cell is a string, so column types are lost; an empty table still yields both
        /// keys with empty lists.
        /// </summary>
        protected virtual Dictionary<string, object> DataSetToDictionary(DataSet dataSet)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            Dictionary<string, object> table = new Dictionary<string, object>();
            DataTable dt = dataSet.Tables[0];

            int rows = dt.Rows.Count;
            int cols = dt.Columns.Count;

            List<string> captions = new List<string>();

            for (int c = 0; c < cols; c++)
                captions.Add(dt.Columns[c].Caption);

            table["captions"] = captions;

            List<List<string>> drows = new List<List<string>>();

            for (int r = 0; r < rows; r++)
            {
                List<string> item = new List<string>();
                for (int c = 0; c < cols; c++)
                {
                    object obj = dt.Rows[r][c];

                    // DateTime cells get a fixed, culture-independent format with a 24-hour clock;
                    // other cells use ToString, which gives an empty string for DBNull.
                    if (obj is DateTime)
                        item.Add(((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss"));
                    else
                        item.Add(obj.ToString());
                }

                drows.Add(item);
            }

            table["rows"] = drows;
            result["table"] = table;

            return result;
        }

        private Dictionary<string, object> GetDictionaryBySql(string sql)
        {
            DataSet data = GetDataSetBySql(sql);
            return DataSetToDictionary(data);
        }


        /// <summary>
        /// Subclasses override this to run the SQL on their database; the conversion reads
        /// Tables[0] of whatever it returns.
        /// </summary>
        protected virtual DataSet GetDataSetBySql(String sql)
        {
            return null;
        }

        [HttpPost]
        public ActionResult ExecuteQuery(string queryJson)
        {
            CheckModel();

            var query = CreateQuery();

            if (query == null)
                return JSONError("Error getting query");

            query.Model = _model;

            try
            {
                // Any failure in parsing or loading the JSON yields the same message as a missing
                // query; the exception text is not passed on.
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                return JSONError("Error getting query");
            }

            string sql = "";

            try
            {
                sql = GenerateQueryStatement(query);
            }
            catch (Exception ex)
            {
                return JSONError("Error building SQL:" + ex.Message);
            }

            var resSet = new Dictionary<string, object>();

            try
            {
                resSet = GetDictionaryBySql(sql);
            }
            catch (Exception ex)
            {
                return JSONError("Error executing query: " + ex.Message);
            }

            ActionResult result;
            Dictionary<string, object> resData;

            try
            {
                resData = new Dictionary<string, object>();
                resData.Add("statement", sql);
                resData.Add("resultSet", resSet);

                result = Json(resData);
            }
            catch
            {
                return JSONError("Error generating JSON");
            }

            return result;
        }

        [HttpPost]
        public ActionResult ExecuteSql(string sql)
        {
            CheckModel();

            // Only SQL that matches one of the model's editors is run; anything else is rejected
            // before it reaches the database.
            if (_model.Editors.FindBySql(sql) == null)
                return Json("{\"error\": \"Error executing query: it is not the SQL of a list of the model\"}");

            Dictionary<string, object> res;
            try
            {
                res = GetDictionaryBySql(sql);
            }
            catch (Exception e)
            {
                return Json("{\"error\": \"Error executing query:" + e.Message.Replace("\"", "\\\"") + "\"}");
            }

            var table = (Dictionary<string, object>)res["table"];
            var captions = (List<string>)table["captions"];

            // The lookup needs exactly two columns, the first becoming id and the second text, so
            // a one- or three-column result is refused.
            if (captions.Count != 2)
                return Json("{\"error\": \"Invalid query result\"}");

            var rows = (List<List<string>>)table["rows"];
            var resRows = new List<Dictionary<string, object>>();

            Dictionary<string, object> item;
            foreach (var row in rows)
            {
                item = new Dictionary<string, object>();
                item["id"] = row[0];
                item["text"] = row[1];

                resRows.Add(item);
            }

            try
            {
                return Json(resRows);
            }
            catch
            {
                return Json("{\"error\": \"Error generating JSON\"}");
            }
        }
    }
}
