/*
 * Turns SQL results into JSON web responses: ExecuteQuery builds SQL from a client query, while
 * ExecuteSql and CoreGetList run SQL only after matching it against the model's list editors. All
 * three get a DataSet from the overridable GetDataSetBySql, and the two web methods flatten it
 * through DataSetToDictionary into captions and string rows before serializing it with
 * JavaScriptSerializer. Each stage of a web method catches its own failure, writes a JSONError
 * message through FlushToResponse and returns at once, so later stages never run. Named lists that
 * are not SQL-backed are passed to CoreGetNamedList.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;

namespace Korzh.EasyQuery.WebServices
{
    public class EQDbWebService : EQWebService
    {
        /// <summary>
        /// Only the first table of the DataSet is read, and any further tables are ignored. The
        /// result has the shape {table: {captions, cols, rows}}, and every cell is stored as a
        /// string.
        /// </summary>
        protected Dictionary<string, object> DataSetToDictionary(DataSet dataSet)
        { 
            var resultDict = new Dictionary<string, object>();

            var tableDict = new Dictionary<string, object>();
            DataTable sourceTable = dataSet.Tables[0];
            int rowCount = sourceTable.Rows.Count;
            int colCount = sourceTable.Columns.Count;

            //Compile caption array
            var captionsList = new List<string>();
            for (int j = 0; j < colCount; j++)
                captionsList.Add(sourceTable.Columns[j].Caption);

            tableDict["captions"] = captionsList;
            // Both keys hold the same list instance, so a change made through one key shows
            // through the other.
            tableDict["cols"] = captionsList;

            //Compile the rows array
            List<List<string>> rowsList = new List<List<string>>();
            for (int i = 0; i < rowCount; i++)
            {
                var rowList = new List<string>();
                for (int j = 0; j < colCount; j++)
                {
                    // DateTime values get a fixed year-month-day hour:minute:second pattern.
                    // Everything else uses ToString, which turns a DBNull cell into an empty
                    // string.
                    if (sourceTable.Rows[i][j] is DateTime)
                    {
                        var dt = (DateTime)sourceTable.Rows[i][j];
                        rowList.Add(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
                        rowList.Add(sourceTable.Rows[i][j].ToString());
                    }
                }

                rowsList.Add(rowList);
            }
            tableDict["rows"] = rowsList;

            resultDict["table"] = tableDict;

            return resultDict;
        }

        /// <summary>
        /// Runs the SQL through the overridable GetDataSetBySql and reshapes the result, so both
        /// web methods share one conversion path.
        /// </summary>
        private Dictionary<string, object> GetDictionaryBySql(String sql)
        {
            var dataSet = GetDataSetBySql(sql);
            return DataSetToDictionary(dataSet);
        }

        /// <summary>
        /// Callers read Tables from this result, so a derived class must return a DataSet with at
        /// least one table; the base returns null.
        /// </summary>
        protected virtual DataSet GetDataSetBySql(string sql)
        {
            return null;
        }

        /// <summary>
        /// WebMethod for executing a generated or given by user SQL statement
        /// </summary>
        /// <param name="queryJson">The query JS object serilaized as JSON string</param>
        /// <param name="optionsJson">the JS object with special execution options serilaized as JSON string</param>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public void ExecuteQuery(string queryJson, string optionsJson)
        {
            CheckModel();

            Query query = CreateQuery();
            if (query == null)
            {
                FlushToResponse(EQWebService.JSONError("Error getting query"));
                return;
            }
            query.Model = _model;

            try
            {
                // Malformed JSON or any load failure gets the same message as a missing query, so
                // the client cannot tell these cases apart.
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                FlushToResponse(EQWebService.JSONError("Error getting query"));
                return;
            }

            string sql;
            try
            {
                sql  = GenerateQueryStatement(query);
            }
            catch (Exception e)
            {
                FlushToResponse(EQWebService.JSONError("Error building SQL:" + e.Message));
                return;
            }

            Dictionary<String, object> dataSetDict;

            try
            {
                dataSetDict = GetDictionaryBySql(sql);
            }
            catch (Exception e)
            {
                FlushToResponse(EQWebService.JSONError("Error executing query: " + e.Message));
                return;
            }
            
            var jsonSerializer = new JavaScriptSerializer();
            string r = "";
            try
            {
                // The response carries both the generated SQL text under statement and the
                // flattened table under resultSet.
                var resultDict = new Dictionary<String, Object>();

                resultDict.Add("statement", sql);
                resultDict.Add("resultSet", dataSetDict);

                r = jsonSerializer.Serialize(resultDict);

            } catch {
                FlushToResponse(EQWebService.JSONError("Error generating JSON"));
                return;
            }
            FlushToResponse(r);
        }

        /// <summary>
        /// WebMethod for executing the SQL statement of one of the model's SQL lists
        /// </summary>
        [WebMethod]
        public void ExecuteSql(string sql)
        {
            CheckModel();

            // Only SQL that FindBySql locates among the model's list editors is executed. Anything
            // else is rejected before GetDictionaryBySql is called.
            if (_model.Editors.FindBySql(sql) == null)
            {
                FlushToResponse(EQWebService.JSONError("Error executing query: it is not the SQL of a list of the model"));
                return;
            }

            Dictionary<String, object> dataSetDict;

            try
            {
                dataSetDict = GetDictionaryBySql(sql);
            }
            catch (Exception e)
            {
                FlushToResponse(EQWebService.JSONError("Error executing query: " + e.Message));
                return;
            }
            
            var  tableDict = (Dictionary<String, object>)dataSetDict["table"];
            var  captions = (List<String>) tableDict["captions"];
            // A list needs exactly two columns, id and then text. A result with one or three
            // columns is refused, not truncated.
            if (captions.Count != 2)
            {
                FlushToResponse(EQWebService.JSONError("Invalid query result"));
                return;
            }

            List<List<String>> rows = (List<List<String>>) tableDict["rows"];

            ArrayList itemList = new ArrayList();
            // Each row becomes an {id, text} object. For example, a row holding 7 and Red
            // serializes as {"id":"7","text":"Red"}, since the cells are already strings.
            foreach( List<string> row in rows )
            {
                var item = new Dictionary<string, object>();
                item["id"] = row[0];
                item["text"] = row[1];
                itemList.Add(item);
            }

            String resultString = "";

            try {
                var serializer = new JavaScriptSerializer();
                resultString = serializer.Serialize(itemList);
            } catch {
                FlushToResponse(EQWebService.JSONError("Error generating JSON"));
                return;
            }

            FlushToResponse(resultString);
        }

        protected override List<ListItem> CoreGetList(ListRequestOptions options)
        {
            // This branch repeats the editor check, but unlike ExecuteSql it accepts two or more
            // columns and ignores any column after the second. Each failing check returns null
            // instead of an error message.
            if (options.listName == "SQL")  //special listName for getting list's values from SQL (the SQL of one of the model's SQL lists)
            {
                CheckModel();
                if (_model.Editors.FindBySql(options.sql) == null)
                    return null;
                var dataSet = GetDataSetBySql(options.sql);
                if (dataSet.Tables.Count == 0)
                    return null;
                var dataTable = dataSet.Tables[0];
                if (dataTable.Columns.Count < 2)
                    return null;
                var resultList = new List<ListItem>();
                foreach(DataRow r in dataTable.Rows)
                    resultList.Add(new ListItem(r[0].ToString(), r[1].ToString()));
                return resultList;
            }

            // Every other list name goes to CoreGetNamedList, which returns null in the base
            // class.
            return CoreGetNamedList(options.listName);
        }

        protected virtual List<ListItem> CoreGetNamedList(string listName)
        {
            return null;
        }
    }
}
