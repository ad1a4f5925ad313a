using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Xml.Serialization;
using System.IO.Compression;

#if NET35
using Korzh.EasyQuery;
#endif


namespace Korzh.EasyQuery.Mvc {
    public class EqMvcController : Controller
    {
        protected DataModel _model;

        protected void CheckModel()
        {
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

        protected virtual void LoadQueryByName(Query query, string queryName)
        {
        }

        protected virtual void SaveQueryByName(Query query, string queryName)
        {
        }

        protected ActionResult JSONError(string msg)
        {
            var r = new Dictionary<string, object>();
            r.Add("error", msg);

            return Json(r);
        }

        [HttpPost]
        public virtual ActionResult BuildQuery(string queryJson, string extraParams)
        {
            CheckModel();

            var query = CreateQuery();

            if (query == null)
                return JSONError("Error getting query");

            query.Model = _model;

            try
            {
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                return JSONError("Error getting query");
            }

            var sql = "";
            try
            {
                sql = GenerateQueryStatement(query);
            }
            catch(Exception ex)
            {
                return JSONError("Error building Query:" + ex.Message);
            }

            ActionResult result;
            Dictionary<string, object> resData;

            try
            {
                resData = new Dictionary<string, object>();
                resData.Add("statement", sql);

                //Add some extra customized data
                AddExtraStatements(query, resData);

                result = Json(resData);
            }
            catch
            {
                return JSONError("Error generating JSON");
            }

            return result;

        }


        protected virtual void AddExtraStatements(Query q, Dictionary<string, object> d)
        {
        }

        protected virtual string GenerateQueryStatement(Query query)
        {
            return String.Empty;
        }

        [HttpPost]
        public ActionResult GetModel(string modelName)
        {
            CheckModel();

            return Json(_model.SaveToDictionary());
        }

        [HttpPost]
        public ActionResult GetQuery(string queryName)
        {
            CheckModel();

            var query = CreateQuery();
            query.Model = _model;

            LoadQueryByName(query, queryName);

            return Json(query.SaveToDictionary());
        }


        [HttpPost]
        public ActionResult SaveQuery(string queryJson, string queryName)
        {
            CheckModel();

            var query = CreateQuery();

            if (query == null)
                return JSONError("Error getting query");

            query.Model = _model;

            try
            {
                query.LoadFromDictionary(queryJson.ToDictionary());
            }
            catch
            {
                return JSONError("Error getting query");
            }

            SaveQueryByName(query, queryName);

            return Json("OK");
        }

    }

}
