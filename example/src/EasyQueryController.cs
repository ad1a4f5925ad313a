using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Routing;

using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.Mvc;
using Korzh.EasyQuery.Services.Db;
using Korzh.Utils.Db;

namespace EqExample
{
    /// <summary>
    /// The site's controller: the actions come from EqDbMvcController, the work is handed to a per-request EqServiceProviderDb.
    /// </summary>
    public class EasyQueryController : EqDbMvcController
    {
        EqServiceProviderDb _provider;

        protected override void Initialize(RequestContext requestContext)
        {
            base.Initialize(requestContext);
            // Session is set only from here on, not in the constructor.
            _provider = MvcApplication.CreateProvider(key => Session[key], (key, value) => Session[key] = value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _provider != null)
                _provider.Connection.Dispose();
            base.Dispose(disposing);
        }

        protected override DataModel GainModel() => _provider.GetModel(MvcApplication.ModelId);

        protected override Query CreateQuery() => new DbQuery();

        protected override string GenerateQueryStatement(Query query) => _provider.BuildQuery((DbQuery)query);

        protected override DataSet GetDataSetBySql(string sql) => _provider.GetDataSetBySql(sql);

        protected override void LoadQueryByName(Query query, string queryName) => _provider.QueryLoader((DbQuery)query, queryName);

        protected override void SaveQueryByName(Query query, string queryName) => _provider.QuerySaver((DbQuery)query, queryName);

        // A named list is a list editor of the model (its ID), else what the provider's CustomListResolver gives.
        protected override List<ListItem> CoreGetNamedList(string listName) =>
            _provider.GetList(new Korzh.EasyQuery.Services.ListRequestOptions { modelId = MvcApplication.ModelId, editorId = listName, listName = listName })
                .Select(item => new ListItem(item.id, item.text)).ToList();

        protected override bool ExportDatasetTo(DataSet dataset, HttpResponseBase response, ExportOptions exportOptions)
        {
            response.Clear();
            response.ContentType = "text/csv";
            response.AddHeader("Content-Disposition", "attachment; filename=" + (exportOptions.FileName ?? "result") + ".csv");
            return DbExport.ExportToCsv(dataset.Tables[0], response.Output, CsvFormats.Default);
        }
    }
}
