/*
 * Provides script web methods on a base class whose protected virtual hooks a subclass overrides
 * to supply the model, queries, storage, statement text and list contents. Each method writes its
 * answer directly to the HTTP response, as JSON for models, queries, lists and built statements,
 * as the plain text OK after a save, or as a JSON error object. CheckModel lazily loads the model
 * into _model before it is used, and query methods attach that model to a new Query before loading
 * the posted JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web.Script.Serialization;

namespace Korzh.EasyQuery.WebServices
{
    [ScriptService]
    public class EQWebService : WebService
    {
        protected DataModel _model;

        protected void CheckModel()
        {
            // GainModel runs only while _model is null, so the model is built once per service
            // instance unless the hook returns null.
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

        public static string JSONError(string msg)
        {
            // The message goes through the JSON serializer, which escapes quotes, backslashes and
            // control characters, so the message a"b gives {"error": "a\"b"}.
            return "{\"error\": " + new JavaScriptSerializer().Serialize(msg) + "}";
        }

        protected void FlushToResponse(string s)
        {
            HttpContext.Current.Response.Write(s);
        }

        /// <summary>
        /// Web method for getting the equivalent SQL statement to a Query
        /// </summary>
        /// <param name="queryJson">The query JS object serilaized as JSON string</param>
        /// <param name="optionsJson">Special options for getting list. Not used at the moment</param>
        [WebMethod]
        public void BuildQuery(string queryJson, string optionsJson)
        {  
            CheckModel();

            Query query = CreateQuery();
            // A null query from CreateQuery is reported as an error before the model is attached.
            if (query == null)
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }
            query.Model = _model;

            try
            {
                // Failures while parsing or loading are reported without their message, under the
                // same text as a missing query.
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }

            string statement = "";
            try
            {
                statement = GenerateQueryStatement(query);
            }
            catch (Exception e)
            {
                // The build error keeps the exception message after the colon, unlike the load
                // error.
                FlushToResponse(JSONError("Error building Query:" + e.Message));
                return;
            }

            var serializer = new JavaScriptSerializer();
            string s = "";
            try {
                var r = new Dictionary<string, object>();
                // The statement key is set first, and overrides of AddExtraStatements may add
                // further keys to the same object before it is serialized.
                r.Add("statement", statement);
                AddExtraStatements(query, r);
                s = serializer.Serialize(r);
            } catch {
                FlushToResponse(JSONError("Error generating JSON"));
                return;
            }

            FlushToResponse(s);
        }

        protected virtual void AddExtraStatements(Query q, Dictionary<string, object> d)
        {
        }
         
        protected virtual string GenerateQueryStatement(Query query) {
            return string.Empty;
        }

        [WebMethod]
        public void GetModel(string modelName)
        {
            CheckModel();

            LoadModelByName(_model, modelName);

            // LoadModelByName fills the cached model in place before its dictionary form is
            // serialized.
            var result = _model.SaveToDictionary().ToJson();
            FlushToResponse(result);
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public void GetQuery(string queryName)
        {
            CheckModel();

            Query query = CreateQuery();
            query.Model = _model;
            LoadQueryByName(query, queryName);
            FlushToResponse(query.SaveToDictionary().ToJson());
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public void SaveQuery(String queryJson, String queryName)
        {
            CheckModel();

            Query query = CreateQuery();
            
            if (query == null)
            {
                FlushToResponse(JSONError("Error creating query"));
                return;
            }

            query.Model = _model;

            try
            {
                var d = queryJson.ToDictionary();
                query.LoadFromDictionary(d);
            }
            catch
            {
                FlushToResponse(JSONError("Error getting query"));
                return;
            }

            SaveQueryByName(query, queryName);
            // OK is written as plain text, not JSON, unlike the error replies.
            FlushToResponse("OK");
        }

        protected virtual List<ListItem> CoreGetList(ListRequestOptions options)
        {
            return null;
        }

        private void InternalGetList(ListRequestOptions options)
        {
            var serializer = new JavaScriptSerializer();

            // The list is serialized as returned, so the base CoreGetList's null is written as
            // null.
            FlushToResponse(serializer.Serialize(CoreGetList(options)));
        }

        /// <summary>
        /// Web method for returning a list of values for given list
        /// </summary>
        /// <param name="listName">The name of list</param>
        /// <returns>The JSON serialized array of objects { id : "...", text : "..."} </returns>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public void GetList(String listName)
        {
            // sql comes from the request values rather than from a method parameter, and is null
            // when the request has none.
            String sql = Context.Request["sql"];  //--special for SQL listName
            InternalGetList(new ListRequestOptions(listName, sql));
        }
    }
}
