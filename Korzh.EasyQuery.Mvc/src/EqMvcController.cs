/*
 * A base MVC controller whose POST actions load, build and save queries and answer with JSON or a
 * plain-text error. Each action first calls CheckModel to fill the shared _model on demand. It
 * then creates a query through a virtual hook, attaches the model and hands the rest of the work
 * to further hooks. The base hooks return null or an empty string, or do nothing, so useful
 * results depend on what a derived controller supplies. Every JSON reply goes through the Json
 * override, which lifts the length limit.
 */
using System.Web.Mvc;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Mvc
{
    public class EqMvcController : Controller
    {
        protected DataModel _model;

        /// <summary>
        /// Fills _model once per controller instance; while GainModel returns null, every call
        /// tries again.
        /// </summary>
        protected void CheckModel() {
            if(_model == null) {
                _model = GainModel();
            }
        }

        protected virtual DataModel GainModel() {
            return null;
        }

        protected virtual Query CreateQuery() { 
            return null;
        }

        protected virtual void LoadQueryByName(Query query, string queryName) { 
        }

        protected virtual void SaveQueryByName(Query query, string queryName) { 
        }

        [HttpPost]
        public virtual ActionResult BuildQuery(string queryJson, string optionsJson) {
            CheckModel();
            Query query = CreateQuery();
            if (query == null) {
                return this.ErrorResult("Error getting query");
            }
            query.Model = _model;
            try {
                // A null queryJson throws here and is caught, so the client gets the 400 error
                // with the exception message.
                query.LoadFromDictionary(queryJson.ToString().ToDictionary());
            } catch (System.Exception ex) {
                return this.ErrorResult("Error getting query:\n " + ex.Message);
            }

            string statement;

            try {
                statement = GenerateQueryStatement(query);
            }
            catch (System.Exception e){
                return ErrorResult("Error building Query:" + e.Message);
            }

            ActionResult result;

            try {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("statement", statement);
                // Hooks may add more entries next to "statement"; the whole dictionary becomes one
                // JSON object, for example {"statement": "..."}.
                AddExtraStatements(query, d);
                result = this.Json(d);              
            }
            catch {
                return ErrorResult("Error generating JSON");
            }

            return result;

        }

        /// <summary>
        /// Sets status 400 and writes the message straight into the response body; the returned
        /// EmptyResult adds nothing, so the client sees only the text.
        /// </summary>
        protected ActionResult ErrorResult(string msg) {
            Response.StatusCode = 400;
            Response.Write(msg);
            return new EmptyResult();
        }

        /// <summary>
        /// The other Controller.Json overloads route through this one, so every JSON reply here
        /// gets the int.MaxValue limit instead of the serializer default.
        /// </summary>
        protected override JsonResult Json(object data, string contentType, System.Text.Encoding contentEncoding, JsonRequestBehavior behavior)
        {
            JsonResult jr = base.Json(data, contentType, contentEncoding, behavior);
            jr.MaxJsonLength = int.MaxValue;
            return jr;
        }

        protected virtual void AddExtraStatements(Query q, Dictionary<string, object> d) { 
        }

        protected virtual string GenerateQueryStatement(Query query) {
            return string.Empty;
        }

        [HttpPost]
        public ActionResult GetModel(string modelName)
        {
            CheckModel();
            LoadModelByName(_model, modelName);
            JsonResult result = this.Json(_model.SaveToDictionary());
            return result;
        }

        protected virtual void LoadModelByName(DataModel model, string modelName) {
        }

        protected virtual List<ListItem> CoreGetList(ListRequestOptions options) {
            return null;
        }

        /// <summary>
        /// Calls no CheckModel, so the list depends only on the bound options.
        /// </summary>
        [HttpPost]
        public ActionResult GetList(ListRequestOptions options)
        {
            ActionResult result = this.Json(CoreGetList(options));
            return result;
        }

        [HttpPost]
        public ActionResult GetQuery(string queryName) {
            CheckModel();
            Query query = CreateQuery();
            query.Model = _model;
            LoadQueryByName(query, queryName);
            JsonResult result = this.Json(query.SaveToDictionary());
            return result;
        }

        [HttpPost]
        public ActionResult SaveQuery(string queryJson, string queryName) {
            CheckModel();
            Query query = CreateQuery();
            if (query == null) {
                return this.ErrorResult("Error getting query");
            }
            query.Model = _model;
            try {
                // Unlike BuildQuery, any parse failure is reported without its exception message.
                query.LoadFromDictionary(queryJson.ToDictionary());
            } catch {
                return this.ErrorResult("Error getting query");
            }
            SaveQueryByName(query, queryName);
            Dictionary<string, object> dict = new Dictionary<string,object>();
            // A successful save replies {"result":"OK"}.
            dict.Add("result", "OK");
            JsonResult result = this.Json(dict);
            return result;
        }
    }
}
