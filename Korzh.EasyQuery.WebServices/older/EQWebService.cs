/*
 * Exposes a script-callable web service that answers each call by writing text, mostly JSON,
 * straight to the HTTP response instead of returning a value. Each web method first calls
 * CheckModel, which gets the data model from the GainModel hook on first use and keeps it in
 * _model. Query methods then get a Query from CreateQuery, attach the model and load it from the
 * posted JSON. The protected virtual hooks return null, return empty or do nothing here, so a
 * subclass must supply the model, queries, storage, statement text and list contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web.Script.Serialization;
using Korzh.EasyQuery;

namespace Korzh.EasyQuery.WebServices
{
    [ScriptService]
    public class EQWebService : WebService
    {
        /// <summary>
        /// Filled lazily by CheckModel and reused by later calls on the same service instance.
        /// </summary>
        protected DataModel _model;

        public EQWebService()
        {
        }

        #region Protected methods

        protected void CheckModel()
        {
            // GainModel is asked only while _model is null, so a null result makes the next call
            // ask again.
            if (_model == null)
                _model = GainModel();
        }

        protected virtual DataModel GainModel()
        {
            return null;
        }

        protected virtual Query CreateQuery()
        {
            return null;
        }

        protected virtual void LoadModelByName(DataModel model, string modelName)
        {

        }

        protected virtual void LoadQueryByName(Query query, string queryName)
        {

        }

        protected virtual void SaveQueryByName(Query query, string queryName)
        {

        }
        #endregion

        #region Internal methods

        public static string JSONError(string msg)
        {
            // Wraps the message as a one-field JSON object and puts a backslash before each double
            // quote, so the message a"b yields {"error": "a\"b"}.
            return "{\"error\": \"" + msg.Replace("\"", "\\\"") + "\"}";
        }

        protected void FlushToResponse(string s)
        {
            // The web methods return void, so this write to the current response is how every
            // result reaches the caller.
            HttpContext.Current.Response.Write(s);
        }

        #endregion

        #region webservice Methods

        [WebMethod()]
        public void BuildQuery(string queryJson, string optionsJson)
        {
            CheckModel();

            Query query = this.CreateQuery();
            // A null query from the hook is reported as an error, and the method stops before the
            // model is attached.
            if (query == null)
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }
            query.Model = _model;

            try
            {
                // Any failure while parsing the JSON or loading it into the query is caught
                // without its message and reported under the same text as a missing query.
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }

            string stmt = "";
            try
            {
                // Unlike the load step, this step appends the exception message, giving "Error
                // building Query:" followed by that message.
                stmt = GenerateQueryStatement(query);
            }
            catch (Exception e)
            {
                FlushToResponse(JSONError("Error building Query:" + e.Message));
                return;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string resjs = "";
            try
            {
                // The result object always holds the statement under "statement", and
                // AddExtraStatements may add more keys to it before it is serialized.
                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("statement", stmt);
                AddExtraStatements(query, d);

                resjs = serializer.Serialize(d);
            }
            catch
            {
                FlushToResponse(JSONError("Error generating JSON"));
                return;
            }
         
            FlushToResponse(resjs);
        }

        protected virtual void AddExtraStatements(Query q, Dictionary<string, object> d)
        {

        }
        protected virtual string GenerateQueryStatement(Query query)
        {
            return string.Empty;
        }

        [WebMethod]
        public void GetModel(string modelName)
        {
            CheckModel();
            LoadModelByName(_model, modelName);

            // LoadModelByName fills the cached model in place, and its dictionary form is then
            // turned into JSON by the ToJson helper.
            string json = _model.SaveToDictionary().ToJson();

            FlushToResponse(json);
        }

        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        [WebMethod]
        public void GetQuery(string queryName)
        {
            CheckModel();

            Query query = this.CreateQuery();
            query.Model = _model;

            LoadQueryByName(query, queryName);

            FlushToResponse(query.SaveToDictionary().ToJson());
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public void SaveQuery(string queryJson, string queryName)
        {
            CheckModel();

            Query query = this.CreateQuery();
            if (query == null)
            {
                FlushToResponse(JSONError("Error creating query"));
                return;
            }
            query.Model = _model;

            try
            {
                IDictionary<string, object> queryDict = queryJson.ToDictionary();
                query.LoadFromDictionary(queryDict); 
            }
            catch
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }

            // Saving happens only after a successful load, and success is reported with the plain
            // text OK rather than JSON.
            SaveQueryByName(query, queryName);

            FlushToResponse("OK");
        }

        protected virtual List<ListItem> CoreGetList(ListRequestOptions options)
        {
            return null;
        }

        private void InternalGetList(ListRequestOptions options)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Whatever CoreGetList returns is serialized as it is, so the base hook's null is
            // written as the JSON literal null.
            FlushToResponse(serializer.Serialize(CoreGetList(options)));
        }

        /// <summary>
        /// Writes the list with the specified name to the response as JSON.
        /// The optional "sql" request value is passed on together with the list name.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        [WebMethod]
        public void GetList(string listName)
        {
            // The sql value is read from the request values rather than from a method parameter,
            // and is null when the request has none.
            string sql = Context.Request["sql"];

            InternalGetList(new ListRequestOptions(listName, sql));
        }

        #endregion
    }

    /// <summary>
    /// Shape of each entry written by GetList, where the lower-case property names become the JSON
    /// keys id and text.
    /// </summary>
    public class ListItem
    {
        public string id { get; set; }
        public string text { get; set; }

        public ListItem(string id, string text)
        {
            this.id = id;
            this.text = text;
        }

        /// <summary>
        /// Uses one string for both fields, so "Red" gives id "Red" and text "Red".
        /// </summary>
        public ListItem(string idAndText) : this(idAndText, idAndText)
        { }
    }

    /// <summary>
    /// A dictionary that can be created already holding one entry, so new JsObj("a", 1) starts with
    /// a = 1.
    /// </summary>
    public class JsObj : Dictionary<string, object>
    {
        public JsObj(string firstKey, object firstValue)
        {
            Add(firstKey, firstValue);
        }
        public JsObj() { }
    }
        
    public class EqRequestOptions
    {
        public int ResultFormat { get; set; } 
        
        public bool ReturnStatement { get; set; }

        public EqRequestOptions()
        { 
            // These defaults hold until LoadFromDictionary finds the matching key.
            ResultFormat = 0;
            ReturnStatement = true;
        }

        /// <summary>
        /// Unknown keys are skipped and values are parsed from their string form, so "2" sets
        /// ResultFormat to 2 and "true" sets ReturnStatement to true, while text that does not
        /// parse throws.
        /// </summary>
        public void LoadFromDictionary(IDictionary<string, object> dict)
        {
            if (dict != null)
            {
                foreach (KeyValuePair<string, object> kv in dict)
                {
                    if (kv.Key == "resultFormat")
                        ResultFormat = int.Parse(kv.Value.ToString());
                    else if(kv.Key == "returnStatement")
                        ReturnStatement = bool.Parse(kv.Value.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Carries the list name and the optional sql request value from GetList to CoreGetList.
    /// </summary>
    public class ListRequestOptions
    {
        public string listName { get; set; }
        public string sql { get; set; }

        public ListRequestOptions(string listName, string sql)
        {
            this.listName = listName;
            this.sql = sql;
        }
    }

    public static class Extensions
    {
        public static string ToJson(this IDictionary<string, object> data)
        {
            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Deserializes a JSON object into a dictionary, and BuildQuery and SaveQuery catch any
        /// failure it raises.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this string json)
        {
            var serializer = new JavaScriptSerializer();

            return (IDictionary<string, object>)serializer.Deserialize<IDictionary<string, object>>(json);
        }
    }

}
