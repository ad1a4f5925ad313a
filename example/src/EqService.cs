/*
 * Hands each overridden hook of the web service to one service provider per instance. The provider
 * comes from MvcApplication.CreateProvider with no session getter or setter, so it does not keep
 * the model in a session. Dispose frees its connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.Services.Db;
using Korzh.EasyQuery.WebServices;

namespace EqExample
{
    /// <summary>
    /// The site's web service (EqService.asmx): the web methods come from EQDbWebService, the work goes to a per-request EqServiceProviderDb.
    /// </summary>
    public class EqService : EQDbWebService
    {
        /// <summary>
        /// The field initializer builds the connection string from MvcApplication.DataPath, so
        /// Application_Start must have set it before any instance is created.
        /// </summary>
        readonly EqServiceProviderDb _provider = MvcApplication.CreateProvider(null, null);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _provider.Connection.Dispose();
            base.Dispose(disposing);
        }

        protected override DataModel GainModel() => _provider.GetModel(MvcApplication.ModelId);

        protected override Query CreateQuery() => new DbQuery();

        protected override string GenerateQueryStatement(Query query) => _provider.BuildQuery((DbQuery)query);

        protected override DataSet GetDataSetBySql(string sql) => _provider.GetDataSetBySql(sql);

        protected override void LoadQueryByName(Query query, string queryName) => _provider.QueryLoader((DbQuery)query, queryName);

        protected override void SaveQueryByName(Query query, string queryName) => _provider.QuerySaver((DbQuery)query, queryName);

        /// <summary>
        /// The same name is passed as both the editor ID and the list name. Each item the provider
        /// returns becomes a ListItem of its id and text.
        /// </summary>
        protected override List<ListItem> CoreGetNamedList(string listName) =>
            _provider.GetList(new Korzh.EasyQuery.Services.ListRequestOptions { modelId = MvcApplication.ModelId, editorId = listName, listName = listName })
                .Select(item => new ListItem(item.id, item.text)).ToList();
    }
}
