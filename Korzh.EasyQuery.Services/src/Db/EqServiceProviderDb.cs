/*
 * Serves an EasyQuery front end from a database. It gets and caches the data model, and it
 * creates, loads, saves and lists queries as XML files under DataPath. It builds queries into SQL
 * or LINQ, runs them, and turns the result into Google Charts style column and row dictionaries.
 * GetModel and GetQuery fill the shared fields _lastModel and _lastQuery, which later calls read:
 * DatasetToDictionaryGoogle takes column metadata from _lastQuery and GetDataSetBySql counts
 * records with it, so a query should be fetched before its results are converted. Most steps go
 * through replaceable delegates whose defaults are the Default* methods, and a session is reached
 * only through SessionGetter and SessionSetter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;

using Korzh.EasyQuery.Db;
using System.Reflection;
using Path = System.IO.Path;

namespace Korzh.EasyQuery.Services.Db
{
    public class EqServiceProviderDb
    {
        /// <summary>
        /// Model returned by the last GetModel call. GetModel hands it back with no session or
        /// loader work while the requested id equals its ID, and GetContext and ExecuteSql read it.
        /// </summary>
        private DbModel _lastModel;
        /// <summary>
        /// Context object for LINQ queries. GetUserContext fills it lazily from ContextType, and
        /// GetContext and GetDataSetByQuery overwrite it. When ContextGetter is null, a non-null
        /// value here makes the default QueryBuilder take the LINQ path instead of SQL.
        /// </summary>
        private object _context;
        /// <summary>
        /// Query set by GetQuery, GetDefaultQuery and GetQueryFromSession.
        /// DatasetToDictionaryGoogle matches its columns to result columns by position and
        /// GetDataSetBySql counts its records, so it must be the query whose results are being
        /// handled.
        /// </summary>
        private DbQuery _lastQuery;

        /// <summary>
        /// When true, GetModel reads and writes the model under ModelSessionId through the session
        /// delegates; the constructor turns it on.
        /// </summary>
        public bool StoreModelInSession { get; set; }

        /// <summary>
        /// Lets DefaultModelLoader fill a model that is still empty after the XML file step from
        /// the database schema over Connection.
        /// </summary>
        public bool LoadModelFromConnection { get; set; }

        /// <summary>
        /// When true, GetQuery and GetDefaultQuery keep the query under QuerySessionId and
        /// GetQueryFromSession is allowed; with it off GetQueryFromSession throws.
        /// </summary>
        public bool StoreQueryInSession { get; set; }

        /// <summary>
        /// With paging on and no record count column in the result, GetDataSetBySql runs an extra
        /// COUNT(*) query over _lastQuery to fill Paging.TotalRecords only if this is true.
        /// </summary>
        public bool QueryRecordCount { get; set; }

        public string ModelSessionId { get; set; }
        public string QuerySessionId { get; set; }

        public string UserId { get; set; }
        
        /// <summary>
        /// Root folder: models are read from DataPath/&lt;id&gt;.xml and queries kept under
        /// DataPath/Queries, with a subfolder per UserId when one is set. An empty value resolves
        /// against the current directory.
        /// </summary>
        public string DataPath { get; set; }

        /// <summary>
        /// Called by GetModel when the session holds no model; the result then goes to ModelLoader,
        /// so it may return an empty model.
        /// </summary>
        public Func<DbModel> ModelCreator { get; set; }
        
        /// <summary>
        /// Fills a model given the model id, or DefaultModelId when the request has none; GetModel
        /// calls it only for a model that is empty or carries another ID.
        /// </summary>
        public Action<DbModel, string> ModelLoader { get; set; }

        /// <summary>
        /// GetQuery and GetDefaultQuery attach the model to whatever this returns, so it need not
        /// set one.
        /// </summary>
        public Func<DbQuery> QueryCreator { get; set; }

        /// <summary>
        /// Called by GetQuery only for a non-empty query id, after the query already has its model.
        /// </summary>
        public Action<DbQuery, string> QueryLoader { get; set; }

        /// <summary>
        /// Receives the query and its ID; SaveQuery returns false when it is null, and
        /// SaveQueryDict then skips the save.
        /// </summary>
        public Action<DbQuery, string> QuerySaver { get; set; }

        /// <summary>
        /// Called by SyncQuery; the default keeps the query in the session when StoreQueryInSession
        /// is on.
        /// </summary>
        public Action<DbQuery> QuerySynchronizer { get; set; }

        /// <summary>
        /// Called first by SaveQueryDict with the raw dictionary and the new name, before the query
        /// is loaded.
        /// </summary>
        [Obsolete]
        public Action<IDictionary<string, object>, string> QuerySaverDict { get; set; }

        /// <summary>
        /// Called first by SyncQueryDict with the raw dictionary, before LoadQueryDict runs.
        /// </summary>
        [Obsolete]
        public Action<IDictionary<string, object>> QuerySynchronizerDict { get; set; }
        
        /// <summary>
        /// Turns a query and an options dictionary into a built IQueryBuilder, or null when the
        /// query cannot be built; BuildQuery then returns an empty string and GetRecordCount zero.
        /// </summary>
        public Func<Query, IDictionary<string, object>, IQueryBuilder> QueryBuilder { get; set; }

        /// <summary>
        /// Maps a model id to the saved queries; GetQueryList returns null when this is null.
        /// </summary>
        public Func<string, IEnumerable<QueryListItem>> QueryListResolver { get; set; }

        /// <summary>
        /// Deletes by query id; RemoveQuery returns false when this is null.
        /// </summary>
        public Action<string> QueryRemover { get; set; }

        /// <summary>
        /// Last step of GetList, for names that do not start with LOOKUP: and are not served by a
        /// SQL list editor; the default gives an empty list.
        /// </summary>
        public Func<string, IEnumerable<ListItem>> CustomListResolver { get; set; }

        /// <summary>
        /// Sees every command before it runs: in PrepareCommand after the parameters are bound, and
        /// in GetListBySql.
        /// </summary>
        public Action<DbCommand> SqlCommandPreExecute { get; set; }

        /// <summary>
        /// When set, models load from this type instead of files or Connection, and GetUserContext
        /// creates one instance of it through its parameterless constructor to serve as the query
        /// context.
        /// </summary>
        public Type ContextType { get; set; }
        
        /// <summary>
        /// GetValueFromSession returns null when this is unset, so session storage does nothing
        /// unless both session delegates are given.
        /// </summary>
        public Func<string, object> SessionGetter { get; set; }

        public Action<string, object> SessionSetter { get; set; }

        public EqServiceProviderDb() : this("EQ_MODEL", "EQ_QUERY")
        {
        }

        public EqServiceProviderDb(string modelSessionId, string querySessionId)
        {
            // Defaults: the model is kept in the session and the query is not. An empty model is
            // loaded from the connection schema, record counts are fetched, formats follow MS SQL
            // and pages hold 20 rows.
            StoreModelInSession = true;
            StoreQueryInSession = false;

            LoadModelFromConnection = true;
            QueryRecordCount = true;

            ModelSessionId = modelSessionId;
            QuerySessionId = querySessionId;
            UserId = null;

            Formats = new DbQueryFormats();
            Formats.SetDefaultFormats(FormatType.MsSql);

            Paging = new PagingSettings(20);

            DataPath = "";

            ModelCreator = () => new DbModel();
            ModelLoader = DefaultModelLoader;
            QueryCreator = CreateQuery;
            QueryLoader = DefaultQueryLoader;
            QuerySaver = DefaultQuerySaver;
            QuerySynchronizer = (query) =>
            {
                if (StoreQueryInSession) StoreValueInSession(QuerySessionId, query);
            };

            QueryListResolver = DefaultQueryListResolver;
            QueryRemover = DefaultQueryRemover;

            // With no context object from GetUserContext this builds SQL with SqlQueryBuilder;
            // otherwise it builds LINQ against the context with LinqQueryBuilder. Each path
            // returns null when CanBuild is false.
            QueryBuilder = (query, options) =>
            {
                object context = GetUserContext();

                if (context == null)
                {
                    // The SQL path casts the query to DbQuery, so any other Query type fails here
                    // with an InvalidCastException.
                    var builderOld = new SqlQueryBuilder((DbQuery)query);
                    if (options != null)
                    {
                        object subOptions;
                        // An sqlOptions entry wins, and the formats entry is read only when
                        // sqlOptions is absent. Each entry must hold a dictionary, or the cast
                        // throws.
                        if (options.TryGetValue("sqlOptions", out subOptions))
                        {
                            builderOld.Options.LoadFromDictionary((IDictionary<string, object>)subOptions);
                        }
                        else if (options.TryGetValue("formats", out subOptions))
                        {
                            builderOld.Formats.LoadFromDictionary((IDictionary<string, object>)subOptions);
                        }
                    }

                    builderOld.Formats.CopyFrom(Formats);

                    if (builderOld.CanBuild)
                    {
                        builderOld.BuildSQL();
                        return builderOld;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    var builder = new LinqQueryBuilder(query, options);
                    if (builder.CanBuild)
                    {
                        builder.Build(context);
                        return builder;
                    }
                    else
                    {
                        return null;
                    }
                }
            };

            CustomListResolver = (listName) => { return Enumerable.Empty<ListItem>(); };
        }

        /// <summary>
        /// Builds DataPath/Queries, or DataPath/Queries/&lt;UserId&gt; when UserId is set, so each
        /// user's queries live apart. CreateDirectory does nothing for a folder that already
        /// exists.
        /// </summary>
        private string GetQueriesFolderPath()
        {
            var path = Path.Combine(DataPath, "Queries");
            if (UserId != null)
            {
                path = Path.Combine(path, UserId);
            }
            Directory.CreateDirectory(path);
            return path;
        }

        private string GetQueryFilePathById(string queryId)
        {
            var folderPath = GetQueriesFolderPath();
            // The id becomes a file name, so it passes through CombineWithinFolder to keep the
            // result inside the queries folder.
            return CombineWithinFolder(folderPath, queryId + ".xml");
        }

        /// <summary>
        /// Resolves both paths in full and requires the result to start with the folder plus a
        /// separator, compared without regard to case. With folder Data and name ../x.xml the full
        /// path leaves Data and the method throws, while sub.xml passes and Data combined with
        /// sub.xml is returned. The returned path keeps the folder as given, not its full form.
        /// </summary>
        private static string CombineWithinFolder(string folderPath, string fileName)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            var sep = Path.DirectorySeparatorChar.ToString();
            // The trailing separator stops a sibling folder such as DataX from passing as inside
            // Data.
            var basePrefix = basePath.EndsWith(sep) ? basePath : basePath + sep;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new EqServiceProviderError("Invalid file name: " + fileName);
            return Path.Combine(folderPath, fileName);
        }

        /// <summary>
        /// Virtual so a subclass can reach a session store without the delegates; null means
        /// nothing is stored.
        /// </summary>
        protected virtual object GetValueFromSession(string key)
        {
            if (SessionGetter == null) return null;
            return SessionGetter(key);
        }

        protected virtual void StoreValueInSession(string key, object value)
        {
            if (SessionSetter != null) SessionSetter(key, value);
        }

        [Obsolete("Use DefaultModelId instead")]
        public string DefaultModelName { get=> DefaultModelId; set => DefaultModelId = value; }

        public string DefaultModelId { get; set; }


        /// <summary>
        /// Static, so it is shared by every instance; it guards only the session write, not the
        /// read before it.
        /// </summary>
        static object _modelLockObject = new object();
        /// <summary>
        /// Returns a model for the id from the first source that has one: the cached _lastModel if
        /// its ID matches, then the session copy, then a new model from ModelCreator that is put in
        /// the session right away. A model that is empty or carries another ID is then filled by
        /// ModelLoader, with DefaultModelId standing in for an empty modelId.
        /// </summary>
        public DbModel GetModel(string modelId)
        {
            if (_lastModel != null && _lastModel.ID == modelId)
                return _lastModel;

            //first trying to get it from session
            DbModel result = null;
            if (StoreModelInSession)
                result = GetValueFromSession(ModelSessionId) as DbModel;

            if (result == null)
            {
                result = ModelCreator();
                if (StoreModelInSession)
                {
                    lock (_modelLockObject)
                    {
                        StoreValueInSession(ModelSessionId, result);
                    }
                }
            }

            // A session model with ID A that is asked for as B is reloaded in place with B.
            if (result.IsEmpty || result.ID != modelId)
            {
                if (string.IsNullOrEmpty(modelId))
                    modelId = DefaultModelId;
                ModelLoader(result, modelId);
            }

            _lastModel = result;
            return result;
        }

        public Func<object> ContextGetter { get; set; }

        /// <summary>
        /// With no ContextType, a non-empty name loads DataPath/&lt;name&gt;.xml if the file
        /// exists. A model still empty after that is read from the database schema when
        /// LoadModelFromConnection is on and Connection is set. With ContextType set, the model is
        /// cleared first and rebuilt from that type.
        /// </summary>
        public virtual void DefaultModelLoader(DbModel model, string modelName)
        {
            if (ContextType == null)
            {
                if (!string.IsNullOrEmpty(modelName))
                {
                    string modelPath = CombineWithinFolder(DataPath, modelName + ".xml");
                    if (File.Exists(modelPath))
                    {
                        model.LoadFromFile(modelPath);
                    }
                }
                // CheckConnection opens a closed connection before the schema is read.
                if (model.IsEmpty && LoadModelFromConnection && Connection != null)
                {
                    CheckConnection();
                    model.LoadFromConnection(Connection);
                }
            }
            else
            {
                model.Clear();
                model.LoadFromContext(ContextType);
            }
        }

        /// <summary>
        /// A missing file or an empty id leaves the query as it is, so the caller gets a blank
        /// query with its model rather than an error.
        /// </summary>
        public virtual void DefaultQueryLoader(DbQuery query, string queryId)
        {
            if (!string.IsNullOrEmpty(queryId))
            {
                var queryPath = GetQueryFilePathById(queryId);
                if (File.Exists(queryPath))
                {
                    query.LoadFromFile(queryPath);
                }
            }
        }

        /// <summary>
        /// Writes Queries/&lt;id&gt;.xml under the user folder; an empty id saves nothing and
        /// raises no error.
        /// </summary>
        public virtual void DefaultQuerySaver(DbQuery query, string queryId)
        {
            if (!string.IsNullOrEmpty(queryId))
            {
                query.SaveToFile(GetQueryFilePathById(queryId));
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so removing an unknown id passes quietly.
        /// A name that resolves outside the queries folder throws from CombineWithinFolder.
        /// </summary>
        public virtual void DefaultQueryRemover(string queryId)
        {
            var path = GetQueryFilePathById(queryId);
            File.Delete(path);
        }

        /// <summary>
        /// Reads every .xml file in the query folder into one reused DbQuery bound to the model,
        /// skipping the schema and SQL parts, and keeps only each file's ID and name.
        /// </summary>
        public virtual IEnumerable<QueryListItem> DefaultQueryListResolver(string modelId)
        {
            var model = GetModel(modelId);

            var dir = GetQueriesFolderPath();
            Directory.CreateDirectory(dir);
            var fileNames = Directory.GetFiles(dir, "*.xml");

            var query = new DbQuery();
            query.Model = model;

            var result = new List<QueryListItem>();
            foreach (var fileName in fileNames)
            {
                query.LoadFromFile(fileName, Query.RWOptions.WithoutSchema | Query.RWOptions.WithoutSQL);
                result.Add(new QueryListItem(query.ID, query.QueryName));
            }
            return result;
        }

        /// <summary>
        /// Resolves the context for LINQ execution: the user context first, then the context object
        /// held by the last model. Throws when neither gives one, and keeps the result in _context.
        /// </summary>
        private object GetContext()
        {
            _context = GetUserContext();
            if (_context == null && _lastModel != null)
                _context = _lastModel.ContextObject;
            if (_context == null)
                throw new EqServiceProviderError("The Context was not specified. Please use ContextGetter or ContextType properties");
            return _context;
        }

        /// <summary>
        /// A ContextGetter is called on every request and its result is not stored here. Otherwise
        /// one instance of ContextType is created on first use and reused from _context. Returns
        /// null when neither delegate nor type is set and nothing was stored before.
        /// </summary>
        private object GetUserContext()
        {
            if (ContextGetter != null)
            {
                return ContextGetter();
            }
            if (_context == null && ContextType != null)
            {
                _context = Activator.CreateInstance(ContextType);
            }
            return _context;
        }
        
        /// <summary>
        /// Returns null when QueryBuilder has been cleared, which BuildQuery turns into an empty
        /// string.
        /// </summary>
        public IQueryBuilder GetQueryBuilder(Query query, IDictionary<string, object> optionsDict = null)
        {
            if (QueryBuilder == null) return null;

            return QueryBuilder(query, optionsDict);
        }

        /// <summary>
        /// Takes the session query when StoreQueryInSession is on, or else a new one from
        /// QueryCreator with the model for modelId. It then loads the saved query for a non-empty
        /// queryId into it. A session query keeps its earlier model, and modelId is used only when
        /// a new query is made.
        /// </summary>
        public virtual DbQuery GetQuery(string modelId, string queryId)
        {
            DbQuery result = null;
            if (StoreQueryInSession)
                result = GetValueFromSession(QuerySessionId) as DbQuery;

            if (result == null)
            {
                result = QueryCreator();
                result.Model = GetModel(modelId);

                //Store it into session for use it later
                if (StoreQueryInSession) {
                    StoreValueInSession(QuerySessionId, result);
                }
            }

            if (!string.IsNullOrEmpty(queryId))
                QueryLoader(result, queryId);

            _lastQuery = result;
            return result;
        }

        /// <summary>
        /// Always starts a new query and replaces any session copy with it, so it serves as a
        /// reset.
        /// </summary>
        public virtual DbQuery GetDefaultQuery(string modelId)
        {
            var query = QueryCreator();
            query.Model = GetModel(modelId);
            //store it in session for future use
            if (StoreQueryInSession)
            {
                StoreValueInSession(QuerySessionId, query);
            }
            _lastQuery = query;
            return query;
        }

        /// <summary>
        /// Returns null when the session holds no query, and _lastQuery is set to that result
        /// either way.
        /// </summary>
        public virtual DbQuery GetQueryFromSession()
        {
            DbQuery result = null;
            if (StoreQueryInSession)
            {
                result = GetValueFromSession(QuerySessionId) as DbQuery;
                _lastQuery = result;
            }
            else
                throw new EqServiceProviderError("StoreQueryInSession must be turned on to use GetQueryFromSession");
            return result;
        }

        /// <summary>
        /// Runs the dictionary hook, loads the dictionary into the query from GetQuery, then passes
        /// the result to QuerySynchronizer.
        /// </summary>
        public virtual DbQuery SyncQueryDict(IDictionary<string, object> queryDict)
        {
            if (QuerySynchronizerDict != null) QuerySynchronizerDict(queryDict);
            var query = LoadQueryDict(queryDict);
            
            SyncQuery(query);

            return query;
        }

        public virtual void SyncQuery(DbQuery query)
        {
            if (QuerySynchronizer != null) QuerySynchronizer(query);
        }

        [Obsolete("Use LoadQueryById instead")]
        protected virtual void LoadQueryByName(DbQuery query, string queryName)
        {
            var path = GetQueryFilePathById(queryName);
            query.LoadFromFile(path);
        }

        /// <summary>
        /// Unlike the default QueryLoader, this does not check that the file exists before loading
        /// it.
        /// </summary>
        protected virtual void LoadQueryById(DbQuery query, string queryId)
        {
            var path = GetQueryFilePathById(queryId);
            query.LoadFromFile(path);
        }

        protected virtual DbQuery CreateQuery()
        {
            var result = new DbQuery();
            return result;
        }

        public virtual IEnumerable<QueryListItem> GetQueryList(string modelName)
        {
            if (QueryListResolver == null) return null;
            return QueryListResolver(modelName);
        }

        /// <summary>
        /// Reads modelId and id from the dictionary, with an empty string for a missing key. Empty
        /// ids later mean the default model and no saved query.
        /// </summary>
        private void GetNamesByDict(IDictionary<string, object> queryDict, out string modelId, out string queryId)
        {
            object objValue;
            if (queryDict.TryGetValue("modelId", out objValue))
            {
                modelId = objValue.ToString();
            }
            else
            {
                modelId = "";
            }
            if (queryDict.TryGetValue("id", out objValue))
            {
                queryId = objValue.ToString();
            }
            else
            {
                queryId = "";
            }
        }

        /// <summary>
        /// The saved query is loaded first, and the dictionary is then applied on top of it.
        /// </summary>
        public virtual DbQuery LoadQueryDict(IDictionary<string, object> queryDict)
        {
            string modelId;
            string queryId;

            GetNamesByDict(queryDict, out modelId, out queryId);
            var query = GetQuery(modelId, queryId);
            query.LoadFromDictionary(queryDict);
            return query;
        }

        /// <summary>
        /// Applies the dictionary as LoadQueryDict does and saves the result. A new name that
        /// differs from the current one gives the query a fresh GUID id, so the rename is written
        /// to a new file and the old one stays. The same name, or an empty one, keeps the id and
        /// saves to the same file.
        /// </summary>
        public virtual DbQuery SaveQueryDict(IDictionary<string, object> queryDict, string newQueryName)
        {
            if (QuerySaverDict != null) QuerySaverDict(queryDict, newQueryName);

            string modelId;
            string queryId;

            GetNamesByDict(queryDict, out modelId, out queryId);
            var query = GetQuery(modelId, queryId);
            query.LoadFromDictionary(queryDict);


            if (!string.IsNullOrEmpty(newQueryName) && newQueryName != query.QueryName)
            {
                query.ID = GenerateQueryId(newQueryName);
                query.QueryName = newQueryName;
            }
            if (QuerySaver != null)
            {
                QuerySaver(query, query.ID);
            }
            return query;
        }

        public string GenerateQueryId(string name)
        {
            return Guid.NewGuid().ToString();
        }

        public virtual bool SaveQuery(DbQuery query)
        {
            if (QuerySaver != null)
            {
                QuerySaver(query, query.ID);
                return true;
            }
            return false;
        }

        public virtual bool RemoveQuery(string queryId)
        {
            if (QueryRemover != null)
            {
                QueryRemover(queryId);
                return true;
            }
            return false;
        }

        public virtual string BuildQueryDict(IDictionary<string, object> queryDict, IDictionary<string, object> optionsDict = null)
        {
            var query = LoadQueryDict(queryDict);
            return BuildQuery(query, optionsDict, false);
        }

        /// <summary>
        /// Builds the query text through GetQueryBuilder. For a SQL statement with paging on, the
        /// page window is set before the text is made: PageSize 20 and PageIndex 3 give Offset 40
        /// and Limit 20. Returns an empty string when no builder is made.
        /// </summary>
        public virtual string BuildQuery(DbQuery query, IDictionary<string, object> optionsDict = null, bool addPaging = false)
        {
            var builder = GetQueryBuilder(query, optionsDict);
            if (builder != null)
            {
                if (builder.ResultObject is SqlStatement)
                {
                    var sqlStatement = (SqlStatement)builder.ResultObject;

                    if (Paging.Enabled)
                    {
                        //Here, at this moment we add the paging settings
                        sqlStatement.Portion.Offset = Paging.PageSize * (Paging.PageIndex - 1);
                        sqlStatement.Portion.Limit = Paging.PageSize;
                    }
                }
                
                return builder?.ToString();
            }
            return "";
        }

        /// <summary>
        /// Models built from a context run through LINQ via GetContext. Others build SQL and run it
        /// with the query parameters. Returns null when the SQL comes out empty.
        /// </summary>
        public DataSet ExecuteQuery(DbQuery query, IDictionary<string, object> optionsDict = null)
        {
            var model = query.Model;
            if (model.IsLoadedFromContext)
            {
                var context = GetContext();
                return GetDataSetByQuery(query, context, null, optionsDict);
            }
            var sql = BuildQuery(query, optionsDict, Paging.Enabled);
            if (!string.IsNullOrEmpty(sql))
            {
                return GetDataSetBySql(sql, query.Params);
            }
            return null;
        }

        /// <summary>
        /// Same loading steps as LoadQueryDict, then runs the query through LINQ with the given
        /// context.
        /// </summary>
        public DataSet GetDataSetByQueryDict(IDictionary<string, object> queryDict, object context)
        {
            string modelId;
            string queryId;

            GetNamesByDict(queryDict, out modelId, out queryId);
            
            var query = GetQuery(modelId, queryId);
            query.LoadFromDictionary(queryDict);
            return GetDataSetByQuery(query, context);
        }

        /// <summary>
        /// Runs a query through LINQ and copies the result into table Result of a new DataSet.
        /// Storing the given context in _context makes the default QueryBuilder take the LINQ path
        /// when ContextGetter is unset. Without a builder result, a context that is itself an
        /// IQueryable is used as is, but only with an explicit resultType; any other case throws.
        /// </summary>
        public DataSet GetDataSetByQuery(Query query, object context, Type resultType = null, IDictionary<string, object> optionsDict = null)
        {
            var ds = new DataSet("myDataSet");
            var table = new DataTable("Result");

            _context = context;

            var builder = GetQueryBuilder(query, optionsDict) as LinqQueryBuilder;

            IQueryable dataResult;

            if (builder != null && builder.ResultObject != null)
            {
                dataResult = builder.ResultObject as IQueryable;
                if (resultType == null)
                {
                    resultType = builder.ResultType;
                }
            }
            else if (context is IQueryable && resultType != null)
            {
                dataResult = context as IQueryable;
            }
            else
            {
                throw new EqServiceProviderError("Wrong context object or result type");
            }

            // Only properties of simple types give values, taken in the order GetProperties
            // returns them.
            var resultProperties = resultType.GetProperties().
                                    Where(pi => Utils.IsSimpleType(pi.PropertyType));

            // Query columns, when there are any, set the captions and types. Otherwise each simple
            // property becomes a column named after it, with a Nullable type unwrapped, because a
            // DataColumn does not accept Nullable<T>.
            if (query.Columns.Count > 0)
            {
                foreach (var column in query.Columns)
                {
                    table.Columns.Add(new DataColumn(column.Caption, column.SystemType));
                }
            } 
            else
            {
                foreach (var pi in resultProperties)
                {
                    Type t;
                    if (IsNullable(pi.PropertyType))
                    {
                        t = pi.PropertyType.GetGenericArguments()[0];
                    }
                    else {
                        t = pi.PropertyType;
                    }

                    table.Columns.Add(new DataColumn(pi.Name, t));
                }
            }

            ds.Tables.Add(table);

            foreach (var resultObj in dataResult)
            {
                var row = table.NewRow();
                int columnIndex = 0;
                // Values are placed by position: the n-th simple property goes into the n-th
                // column.
                foreach (var pi in resultProperties)
                {
                    // A value that cannot be read or stored is skipped, leaving that cell DBNull,
                    // and the next value still goes into its own column.
                    try
                    {
                        row[columnIndex] = pi.GetValue(resultObj, null);
                    }
                    catch
                    {
                    }

                    columnIndex++;
                }
                table.Rows.Add(row);
            }

            return ds;
        }

        private static bool IsNullable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        public virtual Dictionary<string, object> DataSetToDictionary(DataSet dataSet, IDictionary<string, object> optionsDict)
        {
            var options = new EqRequestOptions();
            options.LoadFromDictionary(optionsDict);

            return DataSetToDictionary(dataSet, options);
        }

        /// <summary>
        /// Returns an empty dictionary for a null data set; otherwise fills cols and rows from its
        /// first table.
        /// </summary>
        public virtual Dictionary<string, object> DataSetToDictionary(DataSet dataSet, EqRequestOptions options, IPaging paging = null)
        {
            var result = new Dictionary<string, object>();

            if (dataSet != null)
            {
                DatasetToDictionaryGoogle(dataSet, result);
            }

            return result;
        }

        /// <summary>
        /// 
        /// 	cols: [{id: 'taskid', label: 'Task ID', type: 'string'},
        ///				{id: 'startDate', label: 'Start Date', type: 'date'},
        ///				{id: 'endDate', label: 'End Date', type: 'date'},
        ///				{id: 'completed', label: '% Complete', type: 'number'}],
        ///	 rows: [{c:[{v:'TaskA'}, {v: new Date(2007, 9, 2)}, {v: new Date(2007, 9, 9)}, {v: 100.0}]},
	    ///		     {c:[{v:'Task B'}, {v: new Date(2007, 9, 10)}, {v: new Date(2007, 9, 14)}, {v: 50.0}]},
	    ///		     {c:[{v:'Task 3'}, {v: new Date(2007, 9, 8)}, {v: new Date(2007, 9, 10)}, {v: null}]},
	    ///		     {c:[{v:'Task 4'}, {v: null}, {v: new Date(2007, 9, 20)}, {v: 34.0}]}]
        ///	    
        /// </summary>
        protected virtual void DatasetToDictionaryGoogle(DataSet dataSet, Dictionary<string, object> dict)
        {
            // Fills dict with cols and rows from the first table, in the Google Charts layout
            // shown above. Column metadata in p comes from _lastQuery matched by position, so the
            // table columns must follow that query's column order.
            var query = _lastQuery;
            var table = dataSet.Tables[0];


            //iterating through columns
            var colArray = new List<JsObj>();
            int columnIndex = 0;
            foreach (DataColumn column in table.Columns)
            {
                var jsCol = new JsObj();
                jsCol.Add("id", column.ColumnName);
                jsCol.Add("label", column.Caption);
                jsCol.Add("type", GetGoogleTypeBySystemType(column.DataType));

                // p carries the .NET type name, plus the matching query column's aggregate flag
                // and, for a database attribute, the first table's SQL name and the field
                // expression.
                var pProperties = new Hashtable();
                pProperties.Add("dataType", column.DataType.Name);
                if (query != null)
                {
                    Column queryColumn = null;
                    DbEntityAttr dbAttr = null;

                    // A result with more columns than the query leaves the extra columns without
                    // query metadata.
                    if (query.Columns.Count > columnIndex)
                    {
                        queryColumn = query.Columns[columnIndex];
                        dbAttr = queryColumn.BaseAttr as DbEntityAttr;
                    }

                    if (queryColumn != null) pProperties["isAggregate"] = queryColumn.IsAggregate;

                    if (pProperties["table"] == null && dbAttr != null && dbAttr.Tables.Count > 0)
                        pProperties["table"] = dbAttr.Tables[0].GetSqlName(DbQueryFormats.Default);
                    if (pProperties["field"] == null && dbAttr != null)
                        pProperties["field"] = dbAttr.Expr;
                }

                jsCol.Add("p", pProperties);
                colArray.Add(jsCol);
                columnIndex++;
            }
            dict["cols"] = colArray;

            //iterating through rows
            var rowsArray = new List<JsObj>();
            foreach (DataRow row in table.Rows)
            {
                var rowObject = new JsObj();
                var cellArray = new List<JsObj>();
                columnIndex = 0;

                foreach (DataColumn column in table.Columns)
                {
                    var v = row[column];
                    DateTime dtObj;
                    TimeSpan tsObj;

                    // DateTime and DateTimeOffset values become Date(...) strings with a
                    // zero-based month, as JavaScript dates count them. March 5 of year Y at
                    // 14:30:00 becomes Date(Y, 2, 5, 14, 30, 0) in a datetime column and Date(Y,
                    // 2, 5) in a date column.
                    if (IsDateTime(v, out dtObj))
                    {
                        string googleType = (string)colArray[columnIndex]["type"];

                        // The first value carrying a time turns the column type to datetime, and
                        // the rows after it use that type.
                        if (googleType == "date" && ContainsTime(dtObj))
                        {
                            googleType = "datetime";
                            colArray[columnIndex]["type"] = googleType;
                        }
                        string format;
                        if (googleType == "datetime")
                            format = String.Format("{0}, {1}, {2}, {3}, {4}, {5}", dtObj.Year, dtObj.Month - 1, dtObj.Day, dtObj.Hour, dtObj.Minute, dtObj.Second);
                        else
                            format = String.Format("{0}, {1}, {2}", dtObj.Year, dtObj.Month - 1, dtObj.Day);
                        v = "Date(" + format + ")";
                    }
                    else if ((string)colArray[columnIndex]["type"] == "timeofday" && v is TimeSpan)
                    {
                        tsObj = (TimeSpan)v;
                        v = new ArrayList { tsObj.Hours, tsObj.Minutes, tsObj.Seconds, tsObj.Milliseconds };
                    }

                    cellArray.Add(new JsObj("v", v));
                    columnIndex++;
                }
                rowObject.Add("c", cellArray);
                rowsArray.Add(rowObject);
            }
            dict["rows"] = rowsArray;
        }

        /// <summary>
        /// DateTimeOffset values keep their clock time and drop the offset. When false is returned,
        /// dtValue carries no meaning.
        /// </summary>
        private bool IsDateTime(object obj, out DateTime dtValue)
        {
            if (obj is System.DateTime) {
                dtValue = (DateTime)obj;
                return true;
            }
            else if (obj is System.DateTimeOffset) {
                dtValue = ((DateTimeOffset)obj).DateTime;
                return true;
            } 
            else {
                dtValue = DateTime.Now;
                return false;
            }
        }

        /// <summary>
        /// Maps .NET types to the Google column types boolean, date, timeofday, number and string;
        /// types not listed, such as byte, char or Guid, fall to string.
        /// </summary>
        protected string GetGoogleTypeBySystemType(Type systemType)
        {
            if (systemType == typeof(Boolean) || systemType == typeof(Nullable<Boolean>))
                return "boolean";
            if (systemType == typeof(DateTime) || systemType == typeof(Nullable<DateTime>) || systemType == typeof(DateTimeOffset) || systemType == typeof(Nullable<DateTimeOffset>))
                return "date";
            if (systemType == typeof(TimeSpan) || systemType == typeof(Nullable<TimeSpan>))
                return "timeofday";
            if (systemType == typeof(int) || systemType == typeof(Nullable<int>)
            || systemType == typeof(decimal) || systemType == typeof(Nullable<decimal>)
            || systemType == typeof(double) || systemType == typeof(float) || systemType == typeof(float) || systemType == typeof(Nullable<double>) || systemType == typeof(Nullable<float>) || systemType == typeof(Nullable<float>)
            || systemType == typeof(short) || systemType == typeof(ushort) || systemType == typeof(Nullable<short>) || systemType == typeof(Nullable<ushort>)
            || systemType == typeof(int) || systemType == typeof(uint) || systemType == typeof(Nullable<int>) || systemType == typeof(Nullable<uint>)
            || systemType == typeof(long) || systemType == typeof(ulong) || systemType == typeof(Nullable<long>) || systemType == typeof(Nullable<ulong>))
                return "number";
            else
            {
                return "string";
            }
        }

        /// <summary>
        /// Only a nonzero minute or second, or an hour other than 0 and 12, counts as a time. So
        /// midnight and 12:00:00 count as dates only, while 12:00:01 and 13:00:00 do not.
        /// </summary>
        protected bool ContainsTime(DateTime dt)
        {
            return dt.Minute > 0 || dt.Second > 0 ||
                    dt.Hour != 0 && dt.Hour != 12;
        }

        public Dictionary<string, object> GetDictionaryBySql(string sql, IDictionary<string, object> optionsDict)
        {
            var options = new EqRequestOptions();
            options.LoadFromDictionary(optionsDict);

            return GetDictionaryBySql(sql, options);
        }

        /// <summary>
        /// Runs the SQL without parameters and converts its first table.
        /// </summary>
        public Dictionary<string, object> GetDictionaryBySql(string sql, EqRequestOptions options)
        {
            var ds = GetDataSetBySql(sql);
            return DataSetToDictionary(ds, options);
        }

        /// <summary>
        /// Passes a null source, so lookup lists read their collection from the context.
        /// </summary>
        public IEnumerable<ListItem> GetList(ListRequestOptions options) {
            return GetList<object>(options, null);
        }

        /// <summary>
        /// Each row gives an item with column 0 as the id and column 1 as the text, or the id again
        /// when only one column comes back. The command and reader are disposed when the method
        /// ends, and SqlCommandPreExecute runs before execution.
        /// </summary>
        public IEnumerable<ListItem> GetListBySql(string sql)
        {
            var result = new List<ListItem>();
                
            CheckConnection();

            using var listCommand = Connection.CreateCommand();
            listCommand.CommandText = sql;
            listCommand.CommandType = CommandType.Text;

            if (SqlCommandPreExecute != null) SqlCommandPreExecute(listCommand);

            using var dataReader = listCommand.ExecuteReader(CommandBehavior.SequentialAccess);
            while (dataReader.Read())
            {
                var id = dataReader.GetValue(0).ToString();
                string text;
                if (dataReader.FieldCount > 1)
                {
                    text = dataReader.GetValue(1).ToString();
                }
                else
                {
                    text = id;
                }
                result.Add(new ListItem(id, text));
            }

            return result;
        }

        /// <summary>
        /// Items match when both id and text match; GetList uses this to drop repeated lookup
        /// values.
        /// </summary>
        private class ListItemComparer : IEqualityComparer<ListItem>
        {
            public bool Equals(ListItem x, ListItem y)
            {
                return x.id == y.id && x.text == y.text;
            }

            public int GetHashCode(ListItem obj)
            {
                return obj.id.GetHashCode() ^ obj.text.GetHashCode();
            }
        }

        /// <summary>
        /// Returns list items by the first rule that applies. A SQL list editor named by editorId
        /// runs its SQL; an empty list name gives an empty list; a LOOKUP: name selects the
        /// distinct values of an attribute through LINQ; any other name goes to CustomListResolver.
        /// </summary>
        public IEnumerable<ListItem> GetList<T>(ListRequestOptions options, IQueryable<T> dbSet)
        {
            var modelId = options.modelId;
            var model = GetModel(modelId);

            var editorId = options.editorId;

            if (!String.IsNullOrEmpty(editorId))
            {
                var editor = model.Editors.FindByID(editorId) as SqlListValueEditor;
                if (editor != null)
                {
                    return GetListBySql(editor.SQL);
                }
            }

            var listName = options.listName;
            if (String.IsNullOrEmpty(listName))
            {
                return new List<ListItem>();
            }

            if (listName.StartsWith("LOOKUP:"))
            {
                var query = new DbQuery();
                // Seven characters is the length of LOOKUP:, so LOOKUP:Customer.City gives the
                // attribute id Customer.City.
                var lookupName = listName.Substring(7);
                query.Model = model;
                var lookupAttr = model.EntityRoot.FindAttribute(EntityAttrProp.ID, lookupName);

                var entityType = typeof(T);
                // GetList<object> supplies no entity type, so the type is taken from the
                // attribute's object info.
                if (entityType == typeof(object))
                {
                    entityType = lookupAttr.ObjInfo.BaseType;
                }
                
                var expressionParam = Expression.Parameter(entityType, entityType.Name.ToLower());
                
                //final selector expression
                var items = lookupAttr.ID.Split('.');
                // The first part of the id names the entity and is skipped, and the rest forms a
                // property chain, so Order.Customer.City reads order.Customer.City.
                MemberExpression selPropInfo = Expression.Property(expressionParam, items[1]);
                for(int i = 2; i <items.Length; i++)
                {
                    selPropInfo = Expression.Property(selPropInfo, items[i]);
                }
                // Without a given source, the context property named by the model's collection
                // name for the entity type is read as the queryable.
                IQueryable dbSetQ = dbSet;
                if (dbSetQ == null)
                {
                    var context = GetContext();
                    var dbSetProp = model.GetCollectionName(entityType);
                    dbSetQ = context.GetType().GetProperty(dbSetProp).GetValue(context, null) as IQueryable;
                }
                var returnType = ((PropertyInfo)selPropInfo.Member).PropertyType;

                var selector = Expression.Lambda(selPropInfo, new ParameterExpression[] { expressionParam });

                // Builds and runs Queryable.Select(source, selector) through the source's
                // provider, because the element and result types are known only at run time.
                var resultSet = dbSetQ.Provider.CreateQuery(
                        Expression.Call(typeof(System.Linq.Queryable), "Select",
                            new Type[] { entityType, returnType },
                            dbSetQ.Expression, selector
                        )
                    );

                var itemList = new List<ListItem>();
                
                foreach (var item in resultSet)
                {
                    // A null value becomes an empty string, as in GetListBySql.
                    itemList.Add(new ListItem(item?.ToString() ?? ""));
                }

                // Distinct keeps the first of equal items and the result is sorted by text; the
                // sorting happens only when the caller enumerates it.
                return itemList.Distinct(new ListItemComparer()).OrderBy(l => l.text);
            }

            if (CustomListResolver != null)
            {
                return CustomListResolver(listName);
            }
            return new List<ListItem>();
        }

        /// <summary>
        /// Runs SQL for a list and returns each row as an id and text pair, after checking that the
        /// last model, or the default model when none was loaded, holds an editor with exactly this
        /// SQL. Column 0 gives the id and column 1 the text, or the id again for a single-column
        /// result. Returns null when the result has no columns.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteSql(string sql, IDictionary<string, object> optionsDict)
        {
            // Only the SQL of one of the model's SQL lists is run.
            if ((_lastModel ?? GetModel(DefaultModelId)).Editors.FindBySql(sql) == null)
                throw new EqServiceProviderError("Not the SQL of a list of the model");

            var ds = GetDictionaryBySql(sql, optionsDict);

            var captions = (List<JsObj>)ds["cols"];
            var n = captions.Count;
            if (n < 1) return null;

            var rows = (List<JsObj>)ds["rows"];

            var result = new List<Dictionary<string, object>>();
            foreach (var rowObj in rows)
            {
                // Every cell is turned into text, so numbers and Date(...) strings all arrive as
                // strings.
                var row = ((List<JsObj>)rowObj["c"]).ConvertAll(cell => cell["v"].ToString());
                var item = new Dictionary<string, object>();
                item["id"] = row[0];
                if (n > 1)
                    item["text"] = row[1];
                else
                    item["text"] = row[0];
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Used by every SQL path. CheckConnection opens it when it is not open and throws when it
        /// is null.
        /// </summary>
        public DbConnection Connection { get; set; }

        [Obsolete]
        public FormatType FormatType { get => Formats.FormatType; set => Formats.SetDefaultFormats(value); }

        public DbQueryFormats Formats { get; set; }

        protected void CheckConnection()
        {
            if (Connection != null)
            {
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }
            }
            else
                throw new EqServiceProviderError("Connection is not specified");
        }

        /// <summary>
        /// Runs SQL into table Result of a new DataSet. With paging on but a SQL format that cannot
        /// page, every row is read, only the page window is kept, and the total is the number of
        /// rows read. Otherwise the total comes from a record count column, or failing that from
        /// GetRecordCount when QueryRecordCount is on. An empty SQL gives an empty table.
        /// </summary>
        public DataSet GetDataSetBySql(string sql, QueryParamList queryParams = null)
        {
            CheckConnection();

            var ds = new DataSet("myDataSet");
            var table = new DataTable("Result");
            ds.Tables.Add(table);

            if (!string.IsNullOrEmpty(sql))
            {
                var listCommand = PrepareCommand(sql, queryParams);

                //find out if we should select portions and split each query into parts
                bool SplitQuery = Paging.Enabled && !Formats.SupportPaging;

                var countExists = false;

                var totalSet = false;

                var recordCount = 0L;

                var dataReader = listCommand.ExecuteReader(CommandBehavior.SequentialAccess);
                try
                {
                    long fromRow = 0;
                    long toRow = Int64.MaxValue;
                    if (SplitQuery)
                    {
                        // PageSize 20 and PageIndex 3 keep rows 40 to 59, counting from zero.
                        fromRow = Paging.PageSize * (Paging.PageIndex - 1);
                        toRow = fromRow + Paging.PageSize - 1;
                    }

                    // Columns are built before the rows are read, so an empty result, or a page past the end, has them too.
                    DataTable schemaTable = null;
                    try
                    {
                        // Some providers give no schema table; the columns then get no table or
                        // field properties.
                        schemaTable = dataReader.GetSchemaTable();
                    }
                    catch
                    { }
                    //we do these things to protect against duplicate column names
                    for (var i = 0; i < dataReader.FieldCount; i++)
                    {
                        var columnName = dataReader.GetName(i);
                        // The record count column, matched by Formats.RecordCountAlias, gets no
                        // table column; its value is read from the reader's last field on the
                        // first kept row.
                        if (Utils.TextEq(columnName, Formats.RecordCountAlias))
                        {
                            countExists = true;
                        }
                        else
                        {
                            // we have to create table columns with the proper type first
                            var column = new DataColumn(columnName, dataReader.GetFieldType(i));
                            // Repeated names get a number: a second Name becomes Name2 and a third
                            // becomes Name3.
                            var j = 1;
                            while (table.Columns.Contains(column.ColumnName))
                            {
                                j++;
                                column.ColumnName = columnName + j;
                            }

                            // trying to find extended properties (as some providers can provide it, ex: SqlClient)
                            if (schemaTable != null)
                            {
                                // BaseTableName and BaseColumnName from the schema row become the
                                // table and field extended properties that the chart output can
                                // show.
                                var schemaRow = schemaTable.Rows[i];
                                for (var j1 = 0; j1 < schemaTable.Columns.Count; j1++)
                                {
                                    var fieldName = schemaTable.Columns[j1].ColumnName;
                                    var fieldVal = schemaRow[j1];
                                    if (fieldName == "BaseTableName")
                                    {
                                        column.ExtendedProperties.Add("table", fieldVal);
                                    }
                                    else if (fieldName == "BaseColumnName")
                                    {
                                        column.ExtendedProperties.Add("field", fieldVal);
                                    }
                                }
                            }
                            table.Columns.Add(column);
                        }
                    }

                    while (dataReader.Read())
                    {
                        if (recordCount >= fromRow && recordCount <= toRow)
                        {
                            var row = table.NewRow();
                            for (var i = 0; i < table.Columns.Count; i++)
                            {
                                // Values are copied by index, so each table column takes the
                                // reader field at the same position.
                                row[i] = dataReader.GetValue(i);
                            }
                            if (countExists && !totalSet)
                            {
                                Paging.TotalRecords = dataReader.GetInt32(dataReader.FieldCount - 1);
                                totalSet = true;
                            }


                            table.Rows.Add(row);
                        }

                        recordCount++;
                    }
                }
                finally
                {
                    // Disposing in finally closes the reader even when reading fails, before
                    // GetRecordCount may run a second command on the same connection.
                    dataReader.Dispose();
                }

                if (Paging.Enabled)
                {
                    if (SplitQuery)
                    {
                        Paging.TotalRecords = recordCount;
                    }
                    else if (!totalSet && QueryRecordCount)
                    {
                        Paging.TotalRecords = GetRecordCount(_lastQuery);
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// Binds each query parameter by its ID, with a DbType from its data type and its value.
        /// SqlCommandPreExecute runs last, so the hook sees the bound parameters.
        /// </summary>
        protected DbCommand PrepareCommand(string sql, QueryParamList queryParams = null)
        {
            CheckConnection();

            var command = Connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            if (queryParams != null)
            {
                foreach (var queryParam in queryParams)
                {
                    var param = command.CreateParameter();
                    param.ParameterName = queryParam.ID;
                    param.DbType = DbUtils.DataTypeToDbType(queryParam.DataType);
                    param.Value = queryParam.ValueAsObject;
                    command.Parameters.Add(param);
                }
            }

            if (SqlCommandPreExecute != null) SqlCommandPreExecute(command);

            return command;
        }

        /// <summary>
        /// Executes the given DbQuery with aggregate functions on it and calculates number of records in query
        /// </summary>        
        public long GetRecordCount(Query query)
        {
            // Without a query, or with one that cannot be built, there is nothing to count.
            var builder = query != null ? GetQueryBuilder(query) : null;
            if (builder?.ResultObject is SqlStatement)
            {
                var sqlStat = (SqlStatement)builder.ResultObject;
                // Limit is set to 0 before the SQL text is read, and the statement is wrapped as a
                // subquery so COUNT(*) counts its rows.
                sqlStat.Portion.Limit = 0;
                var sql = "SELECT COUNT(*) FROM (\n" + sqlStat.SQL + "\n) as __countTable";
                var cmd = PrepareCommand(sql, query.Params);
                var temp = cmd.ExecuteScalar();
                return (temp != null ? Convert.ToUInt32(temp) : 0);
            }
            return 0;
        }
        
        /// <summary>
        /// Loads the dictionary into the query as LoadQueryDict does and returns its built text,
        /// paged when Paging is on.
        /// </summary>
        public string GetSqlByQueryDict(IDictionary<string, object> queryDict, IDictionary<string, object> optionsDict = null)
        {
            string modelId;
            string queryId;

            GetNamesByDict(queryDict, out modelId, out queryId);
            var query = GetQuery(modelId, queryId);
            if (query == null)
                throw new EqServiceProviderError("Error while getting the query: " + queryId);

            query.LoadFromDictionary(queryDict);
            return BuildQuery(query, optionsDict);
        }

        /// <summary>
        /// PageIndex counts from 1; both the SQL offset and the kept row window start at PageSize
        /// times (PageIndex - 1).
        /// </summary>
        public PagingSettings Paging { get; private set; }

        /// <summary>
        /// Only the page key is read, and other keys are ignored. Its value must be a boxed int, or
        /// the cast throws.
        /// </summary>
        public void LoadOptionsDict(IDictionary<string, object> optionsDict)
        {
            foreach (var item in optionsDict)
            {
                if (Utils.TextEq(item.Key, "page"))
                {
                    Paging.PageIndex = (int)item.Value;
                }
            }
        }
    }
}
