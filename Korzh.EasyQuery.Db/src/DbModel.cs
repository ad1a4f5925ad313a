/*
 * Builds a data model over database tables: a table list, table links and entity links, table
 * categories and connection parameters, layered on the base DataModel's entity tree and operators.
 * The model can be filled from the columns of a DataTable, from a live connection through a
 * DbGate, from a DBML file or from an EDMX document, and each source produces tables, entities
 * with attributes and links. It is saved to and loaded from the model's own XML, where DB
 * parameters, tables and links are written before the base nodes, and tables must be read before
 * links because links refer to tables by alias. Breadth-first searches find join routes between
 * tables or between entities, AutoLinking guesses links from same-named fields, and two scanners
 * pick table-qualified names out of expressions.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;

namespace Korzh.EasyQuery.Db {
    /// <summary>
    /// Класс, представляющий модель данных, основанную на таблицах БД.
    /// </summary>
    [Serializable()]
    [ToolboxBitmap(typeof(Query))]
    public class DbModel : DataModel {
        /// <summary>
        /// Backs Tables. The constructor sets it to a TableStore bound to this model, and every
        /// loader adds to it.
        /// </summary>
        private TableList tables;
        /// <summary>
        /// Connection settings. LoadDbParamsFromXmlReader fills them, and SaveDbParamsNode writes
        /// them when StoreDbParams is true.
        /// </summary>
        private DbParameters dbParams;
        /// <summary>
        /// Пространство имён концептуальной схемы, для моделей, загруженных из EDMX
        /// </summary>
        private string conceptualSchemaNamespace;
        /// <summary>
        /// Псевдоним, под которым пространство имён концептуальной схемы приводится в EDMX
        /// </summary>
        private string conceptualSchemaAlias;

        /// <summary>
        /// Only stored and returned through IsLoadedFromDbContext. Nothing in this class reads it.
        /// </summary>
        private bool isLoadedFromDbContext;


        /// <summary>
        /// Содержит описание таблиц, на основе которых строится модель данных.
        /// </summary>
        [Browsable(false)]
        public TableList Tables {
            // Browsable(false) hides the list from property grids. The live store is returned, so
            // a caller's adds and removes change the model directly.
            get { return tables; }
        }

        /// <summary>
        ///  Список категорий таблиц.
        /// </summary>
        public TableCategoryList TableCategories {
            // Shared list. SetTableCategory and OnModelLoaded both look categories up here by name
            // and add missing ones, so tables with the same category name end up sharing one
            // TableCategory object.
            get { return tableCategories; }
        }

        /// <summary>
        /// Присваивает таблице (Table) категорию
        /// </summary>
        /// <param name="table">
        ///  Таблица
        /// </param>
        /// <param name="categoryName">
        ///   Имя категории
        ///  </param>
        /// <returns>
        /// 'True', если при вызове этого метода была добавлена новая категория.
        /// </returns>
        public bool SetTableCategory(Table table, string categoryName)
        {
            // Example: the first call with "Sales" finds nothing, so it creates and adds the
            // category and returns true. A later call with "Sales" for another table reuses that
            // object and returns false.
            bool result = false;
            if (!String.IsNullOrEmpty(categoryName)) {
                TableCategory category = tableCategories.FindByName(categoryName);
                if (category == null) {
                    category = new TableCategory(categoryName);
                    tableCategories.Add(category);
                    result = true;
                }
                table.Category = category;
            }
            else {
                // A null or empty name detaches the table from any category and returns false. The
                // category itself stays in the list.
                table.Category = null; 
            }
            return result;
        }
        /// <summary>
        /// Извлекает таблицы, имеющие поля, использованные в выражении
        /// </summary>
        /// <param name="expr">Выражение, из которого извлекаются таблицы.</param>
        /// <param name="tableList">Список, в который заносятся извлечённые таблицы.</param>
        public void ExtractTablesByExpr(string expr, TableList tableList) {
            // Any token directly before a "." is taken as a table qualifier. For "Orders.Total >
            // Customers.Id", "Orders" and "Customers" are looked up when their dots are reached.
            // Each table found is appended once, in order of appearance. Tables already in
            // tableList are not added again, so repeated calls accumulate tables across several
            // expressions.
            StringTokenizer tok = new StringTokenizer(expr);
            string prev = "";
            Table curTable = null;
            string curTokenStr = tok.FirstToken();
            while (curTokenStr != null) {

                if (curTokenStr == ".") {
                    // The alias is tried before the name. A token that matches neither is ignored.
                    curTable = Tables.FindByAlias(prev);
                    if (curTable == null) {
                        curTable = Tables.FindByName(prev);
                    }
                    if (curTable != null && !tableList.Contains(curTable)) {
                        tableList.Add(curTable);
                    }
                }
                // prev is updated on every token, so only the token directly before a dot counts
                // as a qualifier.
                prev = curTokenStr;
                curTokenStr = tok.NextToken();
            }
        }
        /// <summary>
        /// After loading, each table carries only its categoryName string. This step turns those
        /// strings into shared TableCategory objects and creates any that are missing. Tables with
        /// an empty category name keep whatever Category they already had.
        /// </summary>
        protected override void OnModelLoaded() {
            foreach (Table table in Tables) {
                if (!String.IsNullOrEmpty(table.categoryName))
                {
                    TableCategory category = TableCategories.FindByName(table.categoryName);
                    if (category == null)
                    {
                        category = new TableCategory(table.categoryName);
                        TableCategories.Add(category);
                    }
                    table.Category = category;
                }
            }
        }

        /// <summary>
        /// Описывает параметры соединения с БД
        /// </summary>
        [Browsable(false)]
        public DbParameters DbParams {
            get { return dbParams; }
        }

        /// <summary>
        /// DefaultValue(true) matches the field initializer, so designers treat true as the
        /// unchanged state. When the value is false, SaveNodes leaves out the DBParams element.
        /// </summary>
        [DefaultValue(true)]
        public bool StoreDbParams
        {
            get { return storeDbParams; }
            set { storeDbParams = value; }
        }
        private TableCategoryList tableCategories = new TableCategoryList();
        private bool storeDbParams = true;
        /// <summary>
        /// Table links. readonly fixes only the reference. The LinkStore is filled by the DBML,
        /// EDMX, DbGate and XML loaders and by AutoLinking, and emptied by Clear.
        /// </summary>
        public readonly LinkStore Links = new LinkStore();

        /// <summary>
        /// Entity-level links built by LoadFromEdmx. They are exposed through EntityLinks and
        /// searched by FindLinkByEntities.
        /// </summary>
        private List<EntityLink> entityLinks = new List<EntityLink>();
        /// <summary>
        /// The table store is created here, after base() returns, and is bound to this model
        /// instance. The parameter object is created fresh in the same step.
        /// </summary>
        public DbModel() : base() {
            this.tables = new TableStore(this);
            this.dbParams = new DbParameters();
        }

        /// <summary>
        /// Сохраненные связи сущностей
        /// </summary>
        public ICollection<EntityLink> EntityLinks
        {
            // The underlying list is returned, so adding through ICollection changes the model's
            // links.
            get { return entityLinks; }
        }

        /// <summary>
        /// Makes the root of the entity tree a database-aware root bound to this model.
        /// </summary>
        public override Entity CreateRootEntity() {
            return new DbRootEntity(this);
        }

        protected override void OnModelChanged() {
            base.OnModelChanged();
            Boolean hasEntityContainerName = !String.IsNullOrEmpty(entityContainerName);
            // The base handling runs first. The IN LIST and NOT IN LIST operators are replaced
            // only when a container name is set. LoadFromEdmx sets it, and InitModelLoading and
            // ResetEntityContainer clear it. Null and empty both count as no container.
            if (hasEntityContainerName)
            {
                //Перегружаем операторы IN LIST (редактор селекта в этом случае требует подгрузки сущностей из БД)
                AddUpdateOperator("InList", "is in list", "{expr1} in {{expr2}}", "{expr1} [[is in list]] {expr2}", DataKind.List, DataModel.CommonOperatorGroup);
                AddUpdateOperator("NotInList", "is not in list", "NOT ({expr1} in {{expr2}})", "{expr1} [[is not in list]] {expr2}", DataKind.List, DataModel.CommonOperatorGroup);
            }
        }

        /// <summary>
        /// Заполняет модель на основе заранее заполненного DataTable
        /// </summary>
        /// <param name="dataTable">
        /// DataTable c отсутсвующими данными
        /// </param>
        /// <param name="createEntity">
        /// Создать сущность по таблице
        /// </param>
        public void FillByDataTable(DataTable dataTable, bool createEntity) {
            // An existing table with the same name is reused, so repeated calls for one DataTable
            // share one table. The cast requires that table to be a DbTable and throws
            // InvalidCastException otherwise.
            DbTable table = (DbTable)Tables.FindByName(dataTable.TableName);
            if (table == null) {
                table = new DbTable();
                table.Name = dataTable.TableName;
                Tables.Add(table);
            }
            Entity dataTableEntity;
            // With createEntity, each call adds a new sub-entity named after the table. Without
            // it, the columns become attributes directly on the root entity.
            if (createEntity) {
                dataTableEntity = new Entity();
                dataTableEntity.Name = table.Name;
                this.EntityRoot.SubEntities.Add(dataTableEntity);
            }
            else {
                dataTableEntity = this.EntityRoot;
            }
            // One attribute is built per column. Caption and expression are the column name, and
            // the data type is mapped from the column's system type. Size copies
            // DataColumn.MaxLength, which is -1 for columns with no length limit.
            foreach (DataColumn column in dataTable.Columns) {
                DbEntityAttr dataTableAttr = new DbEntityAttr();
                dataTableAttr.Caption = column.ColumnName;
                dataTableAttr.Tables.Add(table);
                dataTableAttr.Expr = column.ColumnName;
                dataTableAttr.DataType = Utils.GetDataTypeBySystemType(column.DataType);
                dataTableAttr.Size = column.MaxLength;
                dataTableAttr.FillOperatorsWithDefaults(this);
                // The ID is derived from the attribute's SQL expression, so it is assigned only
                // after the attribute is filled in.
                AssignEntityAttrID(dataTableAttr);
                dataTableEntity.Attributes.Add(dataTableAttr);
            }
        }
        /// <summary>
        /// Назначает ID атрибуту сущности
        /// </summary>
        public override void AssignEntityAttrID(EntityAttr attr) {

            // Braces are set for both quote pairs, so the ID is always built from the expression
            // in one fixed quoting, whatever the real SQL dialect is.
            DbQueryFormats queryFormats = new DbQueryFormats();
            queryFormats.SqlQuote1 = '{';
            queryFormats.SqlQuote2 = '}';
            queryFormats.IdentQuote1 = '{';
            queryFormats.IdentQuote2 = '}';

            string id = "";
            // Default attributes take their ID from their expression, made unique across the whole
            // entity tree. Example: if base ID "X" is taken, the loop tries "X2", then "X3".
            // Because i starts at 1 and is incremented before use, no "1" suffix is ever produced.
            // The cast requires a DbEntityAttr.
            if (attr.Kind == EntAttrKind.Default) {
                string baseID = ((DbEntityAttr)attr).GetSqlExpr(queryFormats);
                id = baseID;
                int i = 1;
                while (this.EntityRoot.FindAttribute(EntityAttrProp.ID, id) != null) {
                    i++;
                    id = baseID + i.ToString();
                }
            }
            else {
                // Attributes of any other kind get "VEA_" followed by the base model's next
                // counter value.
                id = "VEA_" + GetNextEntityAttrID().ToString();
            }
            attr.ID = id;
        }
        /// <summary>
        /// Построение пути (неориентированого маршрута) от одной таблицы к другой 
        /// </summary>
        /// <param name="table1"></param>
        /// <param name="table2"></param>
        /// <returns></returns>
        public Path CalcPath(Table table1, Table table2) {
            // Breadth-first search over undirected table links. paths holds the current set of
            // equal-length paths, and stepForOnePath collects their one-step extensions.
            // passedTables is shared by all paths, so no table is expanded twice and the route
            // found has the fewest hops. Example with links A–B and B–C: round one extends [A] to
            // [A,B], and round two finds C next to B and returns [A,B,C].
            PathList paths = new PathList();
            PathList stepForOnePath = new PathList();
            TableList passedTables = new TableList();
            bool found = false;
            //стартоваю точку добавляем в пути, с которым будем работать.
            Table prevTable = table1;
            Table endTable = table2;
            Path path = new Path();
            path.Add(prevTable);
            paths.Add(path);
            passedTables.Add(prevTable);
            //обрабатываем пути пока не будет найден путь до нужной таблицы или пока не кончатся новые пути.
            while (!found) {
                stepForOnePath.Clear();
                // The first path in list order that reaches the target wins, so among equally
                // short routes the earliest one built is returned.
                foreach (Path curPath in paths) {
                    found = CheckPath(curPath, endTable, stepForOnePath, passedTables);
                    if (found) {
                        // CheckPath only signals the hit. The target table is appended here to
                        // complete the route.
                        curPath.Add(endTable);
                        path = curPath;
                        break;
                    }
                }
                // The old paths are discarded, and the next round works only on the extensions
                // built in this round.
                paths.Clear();
                if (!found) {
                    if (stepForOnePath.Count == 0) {
                        return null;
                    }
                    foreach (Path newPath in stepForOnePath) {
                        paths.Add(newPath);
                    }
                }
            }
            return path;
        }
        /// <summary>
        /// Проверка пути метода CalcPath
        /// </summary>
        /// <returns>
        /// true если путь до нужного table найден.
        /// иначе формируем список новых путей для анализа, если они возможны.
        /// </returns>
        private bool CheckPath(Path path, Table destTable, PathList nextStep, TableList passedTables) {
            // Takes the other end of each link of the path's last table. The destination test runs
            // before the visited test, so the target is reported even if it was passed before. A
            // neighbour already in this path or visited by any path is skipped. Every other
            // neighbour is marked visited, and a copy of the path extended by it is queued, so
            // sibling paths never share a list.
            Table prevTable = path.EndPoint;
            foreach (TableLink link in prevTable.Links) {

                Table currentTable = null;
                if (link.Table1 == prevTable) {
                    currentTable = link.Table2;
                }
                else {
                    currentTable = link.Table1;
                }
                if (currentTable == destTable) {
                    // Clearing the queued extensions is harmless, because the caller stops
                    // searching on a true result.
                    nextStep.Clear();
                    return true;
                }
                if (path.IndexOf(currentTable) >= 0 || passedTables.IndexOf(currentTable) >= 0) {
                    continue;
                }

                passedTables.Add(currentTable);
                Path cPath = new Path();
                cPath.AddRange(path);
                cPath.Add(currentTable);
                nextStep.Add(cPath);
            }
            return false;
        }
        /// <summary>
        /// Построение пути между сущностями (неориентированого маршрута) 
        /// </summary>
        /// <param name="entity1"></param>
        /// <param name="entity2"></param>
        /// <returns></returns>
        public List<Entity> CalcEntityPath(Entity entity1, Entity entity2) {
            // Same breadth-first scheme as CalcPath, run over entity links instead of table links.
            // It returns the entities from entity1 to entity2 inclusive, or null when no chain of
            // links connects them.
            List<List<Entity>> paths = new List<List<Entity>>();
            List<List<Entity>> stepForOnePath = new List<List<Entity>>();
            List<Entity> passedEntities = new List<Entity>();
            bool found = false;
            //стартоваю точку добавляем в пути, с которым будем работать.
            Entity prevEntity = entity1;
            Entity endEntity = entity2;
            List<Entity> path = new List<Entity>();
            path.Add(prevEntity);
            paths.Add(path);
            passedEntities.Add(prevEntity);
            //обрабатываем пути пока не будет найден путь до нужной таблицы или пока не кончатся новые пути.
            while (!found) {
                stepForOnePath.Clear();
                foreach (List<Entity> curPath in paths) {
                    found = CheckEntityPath(curPath, endEntity, stepForOnePath, passedEntities);
                    if (found) {
                        curPath.Add(endEntity);
                        path = curPath;
                        break;
                    }
                }
                paths.Clear();
                if (!found) {
                    if (stepForOnePath.Count == 0) {
                        return null;
                    }
                    foreach (List<Entity> newPath in stepForOnePath) {
                        paths.Add(newPath);
                    }
                }
            }
            return path;
        }
        /// <summary>
        /// Поиск сущности связи по сущностям
        /// </summary>
        public EntityLink FindLinkByEntities(Entity entity1, Entity entity2) {
            // Either orientation matches, so (A,B) finds a link stored with Entity1=B and
            // Entity2=A. The first match in list order is returned, or null if there is none.
            foreach (EntityLink link in this.EntityLinks)
            {
                if ((link.Entity1 == entity1 && link.Entity2 == entity2) || (link.Entity1 == entity2 && link.Entity2 == entity1))
                {
                    return link;
                }
            }
            return null;
        }
        /// <summary>
        /// Проверка пути метода CalcEntityPath
        /// </summary>
        /// <returns>
        /// true если путь до нужного table найден.
        /// иначе формируем список новых путей для анализа, если они возможны.
        /// </returns>
        private bool CheckEntityPath(List<Entity> path, Entity destEntity, List<List<Entity>> nextStep, List<Entity> passedEntities) {
            // The last entity of the path must be a DbEntity, because EntityLinks is read from
            // that type. The cast throws InvalidCastException otherwise.
            DbEntity prevEntity = (DbEntity)path[path.Count - 1];
            foreach (EntityLink link in prevEntity.EntityLinks) {
                Entity currentEntity = null;
                if (link.Entity1 == prevEntity) {
                    currentEntity = link.Entity2;
                }
                else {
                    currentEntity = link.Entity1;
                }
                if (currentEntity == destEntity) {
                    nextStep.Clear();
                    return true;
                }
                if (path.IndexOf(currentEntity) >= 0 || passedEntities.IndexOf(currentEntity) >= 0) {
                    continue;
                }

                passedEntities.Add(currentEntity);
                List<Entity> cPath = new List<Entity>();
                cPath.AddRange(path);
                cPath.Add(currentEntity);
                nextStep.Add(cPath);
            }
            return false;
        }

        #region Read/Write

        /// <summary>
        /// Runs at the start of loading, so a model read without an EntityContainerName element
        /// does not keep the previous container name and its IN LIST operators.
        /// </summary>
        protected override void InitModelLoading()
        {
            entityContainerName = string.Empty;
        }

        /// <summary>
        /// The base class handles its own nodes first, and then the current element name is checked
        /// here. DB parameters are read only when the options include ROOptCon, and tables and
        /// links only with ROOptTables. The container name is read regardless of the options.
        /// </summary>
        protected override void LoadNode(XmlReader reader, RWOptions rwOptions) {
            base.LoadNode(reader, rwOptions);
            if (Utils.TextEq(reader.Name, "DBParams") && (rwOptions & RWOptions.ROOptCon) == RWOptions.ROOptCon) {
                LoadDbParamsFromXmlReader(reader);
                return;
            }
            if (Utils.TextEq(reader.Name, "tables") && (rwOptions & RWOptions.ROOptTables) == RWOptions.ROOptTables) {
                LoadTablesFromXmlReader(reader);
                return;
            }
            if (Utils.TextEq(reader.Name, "links") && (rwOptions & RWOptions.ROOptTables) == RWOptions.ROOptTables) { 
                LoadLinksFromXmlReader(reader);
                return;
            }
            if (Utils.TextEq(reader.Name, "EntityContainerName")) {
                entityContainerName = Utils.GetElementContentAsString(reader);
                return;
            }
        }

        #region EQD Model save/load
        /// <summary>
        /// Reads the primaryTable attribute written by SaveAttributes, after the base class has
        /// handled its own attributes.
        /// </summary>
        protected override void LoadOneModelAtrributeFromXmlReader(XmlReader reader) {
            base.LoadOneModelAtrributeFromXmlReader(reader);
            if (Utils.TextEq(reader.Name, "primaryTable")) {
                PrimaryTableName = reader.Value;
            }
        }
        #endregion
        #region DBML model save/load
        /// <summary>
        /// Загружает модель из DBML (LinqToSQL model)
        /// </summary>
        /// <param name="dbmlFile">Путь к .dbml файлу</param>
        public void LoadFromDbml(string dbmlFile) {
            // Replaces the whole model: it is cleared and the default operators are restored
            // before reading. Two passes follow, because associations refer to types and members
            // that must all be mapped first.
            Clear();
            AddDefaultOperators();

            var document = XDocument.Load(dbmlFile);
            var dbmlElement = document.Root;

            // Maps a DBML type name to the table created for it. The association pass looks up
            // both maps and throws KeyNotFoundException for any type or member not recorded here.
            var tableMap = new Dictionary<string, DbTable>();
            // Associations name their keys by member; this gives the column of "Type.Member".
            var columnMap = new Dictionary<string, string>();

            foreach (var tableElement in dbmlElement.ElementsLocal("Table")) {
                var typeElement = tableElement.ElementLocal("Type");
                var dbTable = new DbTable();
                var tableName = tableElement.Attribute("Name").Value;
                // Splits the qualified table name at the last dot. "dbo.Orders" gives schema "dbo"
                // and name "Orders". For "Orders" the position is -1, so Math.Max yields an empty
                // schema and Substring(0) keeps the whole name.
                var dotPos = tableName.LastIndexOf('.');
                dbTable.SchemaName = tableName.Substring(0, Math.Max(dotPos, 0));
                dbTable.Name = tableName.Substring(dotPos + 1);
                Tables.Add(dbTable);

                // The entity is named after the DBML type, not the table, which is why tableMap is
                // keyed by type name.
                var entity = CreateEntity();
                entity.Name = typeElement.Attribute("Name").Value;
                tableMap[entity.Name] = dbTable;

                EntityRoot.SubEntities.Add(entity);

                foreach (var columnElement in typeElement.ElementsLocal("Column")) {
                    var dbAttr = CreateEntityAttr() as DbEntityAttr;
                    var memberAttr = columnElement.Attribute("Member");
                    // Member, when present, is the property name. Otherwise the column Name is
                    // used. The expression is always the column Name.
                    var propertyName = (memberAttr == null ? columnElement.Attribute("Name").Value : memberAttr.Value );
                    // The ID joins the qualified table name and the property name with no
                    // separator. For example, "dbo.Orders" and "Total" give "dbo.OrdersTotal".
                    dbAttr.ID = tableName + propertyName;
                    dbAttr.Caption = propertyName;
                    dbAttr.Expr = columnElement.Attribute("Name").Value;
                    columnMap[entity.Name + "." + propertyName] = dbAttr.Expr;
                    // The Type attribute is resolved with Type.GetType. Any exception during that
                    // resolution is swallowed, and the attribute keeps the data type it was
                    // created with.
                    try {
                        dbAttr.DataType = Utils.GetDataTypeBySystemType(Type.GetType(columnElement.Attribute("Type").Value));
                    } catch {}
                    dbAttr.FillOperatorsWithDefaults(this);
                    
                    dbAttr.Tables.Add(dbTable);

                    entity.Attributes.Add(dbAttr);
                }
            }

            // Tracks association names already handled. Each name produces one link, built from
            // the first table element that lists it, so the link's direction follows that element.
            var assocNames = new List<string>();

            foreach (var tableElement in dbmlElement.ElementsLocal("Table")) {
                foreach (var assocElement in tableElement.ElementLocal("Type").ElementsLocal("Association")) {
                    var name = assocElement.Attribute("Name").Value;
                    if (!assocNames.Contains(name)) {
                        assocNames.Add(name);
                        // ThisKey and OtherKey are comma-separated member lists paired by position
                        // and translated to column names through columnMap, so their counts must
                        // match. Example: ThisKey "CustomerID" on Order with OtherKey "ID" on
                        // Customer gives column(Order.CustomerID) = column(Customer.ID).
                        var thisKeyString = assocElement.Attribute("ThisKey").Value;
                        var otherKeyString = assocElement.Attribute("OtherKey").Value;
                        var otherTypeName = assocElement.Attribute("Type").Value;
                        var thisTypeName = tableElement.ElementLocal("Type").Attribute("Name").Value;

                        var link = new TableLink();
                        // Every DBML association becomes an inner link.
                        link.LnkType = TableLink.LinkType.Inner;
                        link.Table1 = tableMap[thisTypeName];
                        link.Table2 = tableMap[otherTypeName];
                        var thisKeyFields = thisKeyString.Split(',');
                        var otherKeyFields = otherKeyString.Split(',');
                        for (int i = 0; i < thisKeyFields.Length; i++) {
                            var condition = new TableLink.Condition(link);
                            condition.Operator = "=";
                            condition.Expr1 = columnMap[thisTypeName + "." + thisKeyFields[i]];
                            condition.Expr2 = columnMap[otherTypeName + "." + otherKeyFields[i]];
                            link.Conditions.Add(condition);
                        }
                        Links.Add(link);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the keys recorded by LoadFromEdmx. An entity type with no Key element has no
        /// entry, and the lookup throws KeyNotFoundException.
        /// </summary>
        bool IsPrimaryKey(string entityType, string property) {
            return this.primaryKeys[entityType].Contains(property);
        }

        #region EDMX header
        /// <summary>
        /// Maps an entity type name to the names of its key properties. Each value is kept as the
        /// deferred LINQ query built in LoadFromEdmx.
        /// </summary>
        Dictionary<String, IEnumerable<String>> primaryKeys = new Dictionary<string,IEnumerable<string>>();
        /// <summary>
        /// Maps a derived entity type name to the last dot-separated segment of its BaseType.
        /// </summary>
        private Dictionary<string, string> baseType = new Dictionary<string, string>();
        /// <summary>
        /// For EDMX models this holds the container name followed by a dot, e.g. "ShopEntities.".
        /// Empty or null means no container, which turns off both the IN LIST operators and the
        /// saved EntityContainerName element.
        /// </summary>
        private string entityContainerName = string.Empty;
        /// <summary>
        /// Filled by LoadEntitiesFromEdmxReader, with entity type short names as keys and entity
        /// set names as values. Add throws on a repeated key.
        /// </summary>
        internal Dictionary<string, string> EntitySetNameType = new Dictionary<string, string>();
        /// <summary>
        /// Replaces the model from an EDMX document whose Runtime section holds conceptual and
        /// storage schemas, each with an entity container. Storage entity sets become tables, and
        /// conceptual entity sets become entities whose attributes come from EntityTypeMapping
        /// elements. Storage associations become table links and conceptual associations become
        /// entity links. Entity links are finally mirrored as table links wherever the two tables
        /// have none.
        /// </summary>
        public void LoadFromEdmx(XDocument doc) {
            Clear();
            AddDefaultOperators();
            var edmx = doc.Root;
            var runtimeElement = edmx.ElementLocal("Runtime");
            var conceptualModelElement = runtimeElement.ElementLocal("ConceptualModels").ElementLocal("Schema");
            var storageModelElement = runtimeElement.ElementLocal("StorageModels").ElementLocal("Schema");


            conceptualSchemaNamespace = conceptualModelElement.Attribute("Namespace").Value;
            conceptualSchemaAlias = conceptualModelElement.Attribute("Alias").Value;


            var conceptualEntityContainerElement = runtimeElement.ElementLocal("ConceptualModels").ElementLocal("Schema").ElementLocal("EntityContainer");
            entityContainerName = conceptualEntityContainerElement.Attribute("Name").Value + ".";
            var storageEntityContainerElement = runtimeElement.ElementLocal("StorageModels").ElementLocal("Schema").ElementLocal("EntityContainer");

            // Save primary keys
            foreach (var entity in conceptualModelElement.ElementsLocal("EntityType")) {
                // Key names and base types are stored under the bare entity type name, not the
                // namespace-qualified one.
                var entityType = entity.Attribute("Name").Value;
                var baseEntityType = entity.Attribute("BaseType");
                if (baseEntityType != null)
                {
                    string baseEntityTypeName = baseEntityType.Value.Split('.').Last();
                    baseType[entityType] = baseEntityTypeName;
                }
                var keys = entity.ElementLocal("Key");
                if (keys != null) {
                    var names = keys.ElementsLocal("PropertyRef").Select(c => c.Attribute("Name").Value);
                    primaryKeys[entityType] = names;
                }
            }

            // Each storage entity set becomes a table, named by its Table attribute when present
            // and by the set name otherwise. Its alias is the last segment of the storage entity
            // type. Mapping fragments and storage association roles are later matched against
            // these aliases.
            foreach (var entitySet in storageEntityContainerElement.ElementsLocal("EntitySet")) {
                var entitySetName = entitySet.Attribute("Name").Value;
                var itemTable = entitySet.Attribute("Table");
                var itemSchema = entitySet.Attribute("Schema");
                var tableName = itemTable != null ? itemTable.Value : entitySetName;
                string itemEntityType = entitySet.Attribute("EntityType").Value;
                var entityTypeName = itemEntityType.Split('.').Last();
                itemSchema = entitySet.Attribute("Schema");
                var schemaName = itemSchema != null ? itemSchema.Value : "";
                var dbTable = new DbTable() {
                    Name = tableName, SchemaName = schemaName, Alias = entityTypeName
                };

                Tables.Add(dbTable);
            }

            foreach (var entitySet in conceptualEntityContainerElement.ElementsLocal("EntitySet")) {
                var entity = CreateEntity();
                // The entity type may be written with the schema alias. Replacing the alias with
                // the namespace gives the form used in mapping TypeName values. Example: with
                // alias "Self" and namespace "ShopModel", "Self.Order" becomes "ShopModel.Order",
                // and its last segment "Order" names the entity.
                string entitySetFullType = entitySet.Attribute("EntityType").Value.Replace(conceptualSchemaAlias + ".", conceptualSchemaNamespace + ".");
                var entitySetType = entitySetFullType.Split('.').Last();
                var entitySetName = entitySet.Attribute("Name").Value;
                
                entity.Name = entitySetType;
                entity.ObjInfo.ID = entitySetType;
                entity.ObjInfo.PropertyName = entitySetType;
                entity.ObjInfo.DbSetName = entitySetName;

                EntityRoot.SubEntities.Add(entity);

                // Searches the whole document for EntityTypeMapping elements whose TypeName is the
                // full type or IsTypeOf of it. It then takes their child elements, each of which
                // names a StoreEntitySet and holds the property mappings.
                var mappings = doc.Descendants()
                    .Where(e => e.Name.LocalName == "EntityTypeMapping" && (e.Attribute("TypeName").Value == entitySetFullType || e.Attribute("TypeName").Value == string.Format("IsTypeOf({0})", entitySetFullType)))
                    .Elements();

                foreach (var mapping in mappings) {
                    if (mapping != null) {
                        var itemStoreEntitySet = mapping.Attribute("StoreEntitySet").Value;
                        // The StoreEntitySet value is matched against the table aliases set from
                        // the storage entity types.
                        var table = Tables.FindByAlias(itemStoreEntitySet);

                        // Scalar mappings become attributes of the entity, and complex mappings
                        // become nested sub-entities. ProcessScalarProperty skips IDs already
                        // present, so a property covered by both the plain and the IsTypeOf
                        // mapping is added once.
                        var scalarProperties = mapping.Elements().Where(e => e.Name.LocalName == "ScalarProperty");
                        foreach (var property in scalarProperties)
                        {
                            ProcessScalarProperty(property, table, conceptualModelElement, storageModelElement, entitySetType, entity);
                        }

                        var complexProperties = mapping.Elements().Where(e => e.Name.LocalName == "ComplexProperty");
                        foreach (var complextProperty in complexProperties)
                        {
                            ProcessComplexProperty(complextProperty, table, conceptualModelElement, storageModelElement, entitySetType, entity);
                        }
                    }

                }

            }
            #region links
            // Builds table links from storage associations. Any exception while reading one
            // association discards just that association. The roles of the two ends are matched
            // against table aliases, and the association is skipped when either end has no table.
            var editStorageAssociations = storageModelElement.ElementsLocal("Association");
            foreach (var association in editStorageAssociations)
            {
                try
                {
                    TableLink link = new TableLink();
                    var assocEnds = association.ElementsLocal("End");
                    var assocFirstEnd = assocEnds.First();
                    var assocLastEnd = assocEnds.Last();
                    String firstRole = assocFirstEnd.Attribute("Role").Value.Split('.').Last();
                    String lastRole = assocLastEnd.Attribute("Role").Value.Split('.').Last();

                    var firstMultiplicity = assocFirstEnd.Attribute("Multiplicity").Value;
                    var lastMultiplicity = assocLastEnd.Attribute("Multiplicity").Value;

                    var referentialConstraint = association.ElementLocal("ReferentialConstraint");
                    var principal = referentialConstraint.ElementLocal("Principal");
                    var dependent = referentialConstraint.ElementLocal("Dependent");

                    var table1 = Tables.FindByAlias(firstRole);
                    var table2 = Tables.FindByAlias(lastRole);
                    if (table1 == null || table2 == null)
                    {
                        continue;
                    }
                    link.Table1 = table1;
                    link.Table2 = table2;


                    var principals = principal.ElementsLocal("PropertyRef").ToArray();
                    var dependents = dependent.ElementsLocal("PropertyRef").ToArray();

                    // Principal and dependent keys are paired by position. Expr1 always belongs to
                    // Table1, so the sides are swapped when the principal is the second end.
                    var principalFirst = principal.Attribute("Role").Value == firstRole;
                    for (int i = 0; i < principals.Length; i++)
                    {
                        var cond = new TableLink.Condition(link);
                        cond.Operator = "=";
                        cond.Expr1 = (principalFirst ? principals : dependents)[i].Attribute("Name").Value;
                        cond.Expr2 = (principalFirst ? dependents : principals)[i].Attribute("Name").Value;
                        link.Conditions.Add(cond);
                    }

                    // Both ends "*" give CrossApply, and any other pair gives Inner.
                    link.LnkType = GetLinkType(firstMultiplicity, lastMultiplicity);
                    Links.Add(link);
                }
                catch
                {
                }
            }
            #endregion
            #region entity links
            // Entity links from conceptual associations are built in up to two passes.
            // Associations with a ReferentialConstraint, or with both ends "*", are linked right
            // away. The rest are kept in conceptAssociationMap by name and linked later from the
            // navigation properties that refer to them.
            var conceptAssociations = conceptualModelElement.ElementsLocal("Association");
            var conceptAssociationMap = new Dictionary<string, XElement>();

            //fill Associations
            foreach (var conceptAssociation in conceptAssociations)
            {
                try
                {
                    //Сущности, свзанные с ассоциацией
                    DbEntity firstEntity = null;
                    DbEntity lastEntity = null;

                    var assocEnds = conceptAssociation.ElementsLocal("End");
                    var assocFirstEnd = assocEnds.First();
                    var assocLastEnd = assocEnds.Last();
                    String firstRole = assocFirstEnd.Attribute("Role").Value.Split('.').Last();
                    String lastRole = assocLastEnd.Attribute("Role").Value.Split('.').Last();

                    String endType1 = assocFirstEnd.Attribute("Type").Value.Split('.').Last();
                    String endType2 = assocLastEnd.Attribute("Type").Value.Split('.').Last();
                    var firstMultiplicity = assocFirstEnd.Attribute("Multiplicity").Value;
                    var lastMultiplicity = assocLastEnd.Attribute("Multiplicity").Value;
                    var linkType = GetLinkType(firstMultiplicity, lastMultiplicity);

                    // Each end is resolved with FindSubEntity by the last segment of its Type. The
                    // association is skipped if either end is not found.
                    firstEntity = this.entityRoot.FindSubEntity(endType1) as DbEntity;
                    lastEntity = this.entityRoot.FindSubEntity(endType2) as DbEntity;
                    if (firstEntity == null || lastEntity == null)
                    {
                        continue;
                    }

                    var link = new EntityLink();
                    link.Entity1 = firstEntity;
                    link.Entity2 = lastEntity;
                    link.LnkType = linkType;

                    var cons = conceptAssociation.ElementLocal("ReferentialConstraint");
                    // With a constraint, principal and dependent property names are paired by
                    // position. The sides are swapped so that Expr1 always names the property on
                    // Entity1. The link is registered on both entities and in the model's list.
                    if (cons != null) // В случае Apply в ассоциации EF DbContext отсутствует констрейнт
                    {
                        var princ = cons.ElementLocal("Principal");
                        var princRole = princ.Attribute("Role").Value;
                        var depen = cons.ElementLocal("Dependent");
                        var prcps = princ.ElementsLocal("PropertyRef").ToArray();
                        var dpnts = depen.ElementsLocal("PropertyRef").ToArray();
                        for (int i = 0; i < prcps.Length; i++)
                        {
                            var cond = new EntityLink.Condition(link);
                            cond.Operator = "=";
                            var princAttr = prcps[i].Attribute("Name").Value;
                            var depenAttr = dpnts[i].Attribute("Name").Value;
                            if (princRole == firstRole)
                            {
                                cond.Expr1 = princAttr;
                                cond.Expr2 = depenAttr;
                            }
                            else
                            {
                                cond.Expr2 = princAttr;
                                cond.Expr1 = depenAttr;
                            }
                            link.Conditions.Add(cond);
                        }
                        firstEntity.EntityLinks.Add(link);
                        lastEntity.EntityLinks.Add(link);
                        EntityLinks.Add(link);
                    }
                    else if (linkType == TableLink.LinkType.CrossApply)
                    {
                        // Это CrossApply в EF (Query 3.1) - создаём условие по Expr1 и Expr2 
                        var relationship = conceptAssociation.Attribute("Name").Value;
                        // For a many-to-many association, the condition pairs the navigation
                        // property names that each end's type declares for this relationship.
                        // First throws when either is missing, and the surrounding catch then
                        // drops the association.
                        var linkExprName = conceptualModelElement.ElementsLocal("EntityType").First(e => e.Attribute("Name").Value == endType1).ElementsLocal("NavigationProperty").First(e=>e.Attribute("Relationship").Value.Split('.').Last() == relationship).Attribute("Name").Value;
                        var linkPropertyName = conceptualModelElement.ElementsLocal("EntityType").First(e => e.Attribute("Name").Value == endType2).ElementsLocal("NavigationProperty").First(e => e.Attribute("Relationship").Value.Split('.').Last() == relationship).Attribute("Name").Value;
                        var cond = new EntityLink.Condition(link);
                        cond.Operator = "=";

                        cond.Expr1 = linkExprName;
                        cond.Expr2 = linkPropertyName;

                        link.Conditions.Add(cond);
                        firstEntity.EntityLinks.Add(link);
                        lastEntity.EntityLinks.Add(link);
                        EntityLinks.Add(link);
                    }
                    else
                    {
                        //Для случая предварительной связи, когда в AssociationSetMapping 
                        //может быть несколько Association, связанных с этой ассоциацией
                        var associationName = conceptAssociation.Attribute("Name").Value;
                        // Kept for the navigation-property pass below, keyed by the association
                        // name as it appears after the last dot of each Relationship value.
                        conceptAssociationMap[associationName] = conceptAssociation;
                    }
                }
                catch
                {
                }
            }

            //Подготавливаем обратную 
            //завариант для загрузки ассоциаций Where есть для всех таблиц, которые является родительскими
            //они добавляются в отдельный список
            foreach (var conceptEntity in conceptualModelElement.ElementsLocal("EntityType"))
            {
                //Имя базового класса
                var baseEntityType = conceptEntity.Attribute("BaseType");
                

                //Сущности, свзанные с ассоциацией
                DbEntity firstEntity = null;
                DbEntity lastEntity = null;

                // Each navigation property whose relationship is in the map produces its own link,
                // so an association navigable from both ends yields two links with the same ends.
                // Unlike the first pass, errors here are not caught.
                foreach (var assocNav in conceptEntity.ElementsLocal("NavigationProperty"))
                {
                    var relationship = assocNav.Attribute("Relationship").Value.Split('.').Last();
                    if (conceptAssociationMap.ContainsKey(relationship))
                    {
                        var link = new EntityLink();
                        var association = conceptAssociationMap[relationship];
                        var assocEnds = association.ElementsLocal("End");
                        var assocFirstEnd = assocEnds.First();
                        var assocLastEnd = assocEnds.Last();
                        String firstRole = assocFirstEnd.Attribute("Role").Value.Split('.').Last();
                        String lastRole = assocLastEnd.Attribute("Role").Value.Split('.').Last();

                        String endType1 = assocFirstEnd.Attribute("Type").Value.Split('.').Last();
                        String endType2 = assocLastEnd.Attribute("Type").Value.Split('.').Last();
                        var firstMultiplicity = assocFirstEnd.Attribute("Multiplicity").Value;
                        var lastMultiplicity = assocLastEnd.Attribute("Multiplicity").Value;

                        firstEntity = this.entityRoot.FindSubEntity(endType1) as DbEntity;
                        lastEntity = this.entityRoot.FindSubEntity(endType2) as DbEntity;
                        if (firstEntity != null && lastEntity != null)
                        {
                            // The new link is registered on both entities as soon as both are
                            // found. Its type, ends and condition are then filled in on the same
                            // object.
                            firstEntity.EntityLinks.Add(link);
                            lastEntity.EntityLinks.Add(link);
                            link.LnkType = GetLinkType(firstMultiplicity, lastMultiplicity);
                            link.Entity1 = firstEntity;
                            link.Entity2 = lastEntity;

                            var cond = new EntityLink.Condition(link);
                            cond.Operator = "=";

                            if (link.LnkType == TableLink.LinkType.CrossApply)
                            {
                                // Это CrossApply в EF (Query 3.1) - создаём условие по Expr1 и Expr2 
                                var linkExprName = conceptualModelElement.ElementsLocal("EntityType").First(e => e.Attribute("Name").Value == endType1).ElementsLocal("NavigationProperty").First(e => e.Attribute("Relationship").Value.Split(',').Last() == relationship).Attribute("Name").Value;
                                var linkPropertyName = conceptualModelElement.ElementsLocal("EntityType").First(e => e.Attribute("Name").Value == endType2).ElementsLocal("NavigationProperty").First(e => e.Attribute("Relationship").Value.Split(',').Last() == relationship).Attribute("Name").Value;

                                cond.Expr1 = linkExprName;
                                cond.Expr2 = linkPropertyName;
                            }
                            else
                            {
                                // Это условие для связей, когда одна незаполненная сслыка на сущность. Например Customer, и связь по CustomerID
                                // Заполняется выражением присоединения этой сущности
                                var joinExpr = assocNav.Attribute("Name").Value;
                                cond.Expr1 = joinExpr;
                                cond.Expr2 = "";
                            }

                            link.Conditions.Add(cond);
                            EntityLinks.Add(link);
                        }
                    }
                }
            }
            

            // Every entity link from either pass is mirrored as a table link when the two
            // entities' tables have none yet.
            foreach (var entityLink in entityLinks)
            {
                CheckTableLinkByEntityLink(entityLink);
            }
            #endregion
        }
        /// <summary>
        /// Tables are looked up by each entity's TableName. When both exist and no table link
        /// connects them, a new link copies each entity condition's expressions, type and operator.
        /// An existing table link is left unchanged, and the new link's type is not set here.
        /// </summary>
        private void CheckTableLinkByEntityLink(EntityLink entityLink)
        {
            Table t1 = Tables.FindByName(entityLink.Entity1.TableName);
            Table t2 = Tables.FindByName(entityLink.Entity2.TableName);
            if (t1 != null && t2 != null)
            {
                TableLink tableLink = Links.FindByTables(t1, t2);
                if (tableLink == null)
                {
                    tableLink = new TableLink();
                    tableLink.Table1 = t1;
                    tableLink.Table2 = t2;
                    foreach (EntityLink.Condition condition in entityLink.Conditions)
                    {
                        TableLink.Condition cond = new TableLink.Condition(tableLink);
                        cond.Expr1 = condition.Expr1;
                        cond.Expr2 = condition.Expr2;
                        cond.CondType = condition.CondType;
                        cond.Operator = condition.Operator;
                        tableLink.Conditions.Add(cond);
                    }
                    Links.Add(tableLink);
                }
            }
        }

        /// <summary>
        /// Example: multiplicities "*" and "*" give CrossApply, while "1" and "*", or "0..1" and
        /// "*", give Inner.
        /// </summary>
        private static TableLink.LinkType GetLinkType(String multiplicity1, String multiplicity2)
        {
            //курица однозначно имеет много яиц но нужно проверять что это действительно так, считаем что так.
            if (multiplicity1 == "*" && multiplicity2 == "*")
            {
                return TableLink.LinkType.CrossApply;
            }
            return TableLink.LinkType.Inner;
        }

        /// <summary>
        /// Builds one attribute for a mapped scalar property. Its ID and property path are composed
        /// with Utils.ComposeKey from the parent's ID and property path, and an ID already present
        /// on the parent is skipped. The data type comes from the Property of the same name on the
        /// entity or complex type named entitySetType. If no such Property is found, the type stays
        /// as created.
        /// </summary>
        private void ProcessScalarProperty(XElement scalarPropertyMapping, Table table, XElement conceptualSchema, XElement storageSchema, String entitySetType, Entity parent)
        {
            var propertyName = scalarPropertyMapping.Attribute("Name").Value;
            var itemStoreEntitySet = scalarPropertyMapping.Attribute("ColumnName").Value;

            var attr = CreateEntityAttr() as DbEntityAttr;
            attr.ID = Utils.ComposeKey(parent.ObjInfo.ID, propertyName);
            // Returning before the attribute is filled in means the first mapping of a property
            // wins.
            if (parent.Attributes.Any(a => a.ID == attr.ID))
            {
                return;
            }
            attr.Caption = propertyName;
            attr.ObjInfo.PropertyName = Utils.ComposeKey(parent.ObjInfo.PropertyName, propertyName);
            attr.Expr = itemStoreEntitySet;
            attr.Tables.Add(table);


            var property = conceptualSchema.Elements().Where(e => (e.Name.LocalName == "EntityType" || e.Name.LocalName == "ComplexType") && e.Attribute("Name").Value == entitySetType).
                Elements().Where(e => e.Name.LocalName == "Property" && e.Attribute("Name").Value == propertyName).FirstOrDefault();
            if (property != null) {
                var itemAttrType = property.Attribute("Type").Value;
                attr.DataType = DbUtils.EdmxTypeToDataType(itemAttrType);
            }
            attr.FillOperatorsWithDefaults(this);
            parent.Attributes.Add(attr);

        }
        /// <summary>
        /// Turns a complex property mapping into a sub-entity. The property's Type is reduced to
        /// its short complex type name after the schema alias is replaced. That name becomes the
        /// lookup type for the nested scalar and complex mappings, which are processed recursively.
        /// A property with no definition on the owning type throws ArgumentNullException carrying
        /// its name.
        /// </summary>
        private void ProcessComplexProperty(XElement complextProperty, Table table, XElement conceptualSchema, XElement storageSchema, String setType, Entity parent) {
            var entityName = complextProperty.Attribute("Name").Value;
            var entityType = conceptualSchema.Elements().Where(e => (e.Name.LocalName == "EntityType" || e.Name.LocalName == "ComplexType") && e.Attribute("Name").Value == setType).
                Elements().Where(e => e.Name.LocalName == "Property" && e.Attribute("Name").Value == entityName).FirstOrDefault();
            if (entityType == null) {
                throw new ArgumentNullException("Can't find definition for attribute " + entityName);
            }
            var t = entityType.Attribute("Type").Value.Replace(conceptualSchemaAlias + ".", conceptualSchemaNamespace + ".").Split('.').Last();
            
            var entity = this.CreateEntity();
            entity.Name=entityName;
            entity.ObjInfo.DbSetName = parent.ObjInfo.DbSetName;
            // The sub-entity shares the parent's entity set and extends its property path and ID.
            // When the parent has no property path, the path starts at this property's name.
            entity.ObjInfo.PropertyName = (parent.ObjInfo.PropertyName != null) ? Utils.ComposeKey(parent.ObjInfo.PropertyName, entityName) : entityName;
            entity.ObjInfo.ID = Utils.ComposeKey(parent.ObjInfo.ID, entityName);
            foreach (var scalarPropertyMapping in complextProperty.ElementsLocal("ScalarProperty")) {
                ProcessScalarProperty(scalarPropertyMapping, table, conceptualSchema, storageSchema, t, entity);
            }

            foreach (var complexPropertyMapping in complextProperty.ElementsLocal("ComplexProperty")) {
                ProcessComplexProperty(complexPropertyMapping, table, conceptualSchema, storageSchema, t, entity);
            }
            // The sub-entity is added to the parent only after its own attributes and nested
            // sub-entities are built.
            parent.SubEntities.Add(entity);
        }


        /// <summary>
        /// Loads the file with XDocument.Load and hands the document to the overload above.
        /// </summary>
        public void LoadFromEdmx(string edmxFile) {
            LoadFromEdmx(XDocument.Load(edmxFile));
        }
        /// <summary>
        /// Streams through an EDMX file, reacting to EntityType, EntityContainer, EntitySet and
        /// Association elements by name, and returns at the end of edmx:ConceptualModels. An
        /// Association's roles are resolved through its End types to entity set names and then to
        /// tables by name. EntitySet elements must therefore come before the associations that use
        /// them, or the dictionary lookups throw KeyNotFoundException.
        /// </summary>
        private void LoadEntitiesFromEdmxReader(XmlReader reader) {
            while (reader.Read()) {
                if (Utils.TextEq(reader.Name, "EntityType")) {
                    Entity entity = CreateEntity();
                    this.entityRoot.SubEntities.Add(entity);
                    entity.LoadFromXmlReader(reader);
                }
                else if (Utils.TextEq(reader.Name, "EntityContainer")) {
                    // Reads the container's attributes. The name is stored with a trailing dot, as
                    // in LoadFromEdmx.
                    while (reader.MoveToNextAttribute()) {
                        if (Utils.TextEq(reader.Name, "Name")) {
                            entityContainerName = reader.Value + ".";
                        }
                    }
                }
                else if (Utils.TextEq(reader.Name, "EntitySet")) {
                    DbTable table = new DbTable();
                    string entitySetName = string.Empty;
                    string entityType = string.Empty;
                    while (reader.MoveToNextAttribute()) {
                        if (Utils.TextEq(reader.Name, "Name")) {
                            table.Name = reader.Value;
                            entitySetName = reader.Value;
                        }
                        else if (Utils.TextEq(reader.Name, "EntityType")) {
                            var propertyNames = reader.Value.Split('.');
                            entityType = propertyNames[propertyNames.Length - 1];
                        }
                    }
                    // The key is the last segment of the entity type and the value is the set
                    // name. The table itself is named after the set.
                    EntitySetNameType.Add(entityType, entitySetName);
                    tables.Add(table);
                }
                else if (Utils.TextEq(reader.Name, "Association")) {
                    // Maps each End role to the last segment of its type. A repeated role throws
                    // on Add.
                    Dictionary<string, string> end = new Dictionary<string, string>();
                    TableLink link = new TableLink();
                    // Only one condition is built per association. Each PropertyRef overwrites
                    // Expr1 or Expr2, so with several key properties only the last pair remains.
                    TableLink.Condition cond = new TableLink.Condition(link);
                    while (reader.Read()) {
                        if (Utils.TextEq(reader.Name, "End")) {
                            string role = string.Empty;
                            string type = string.Empty;
                            while (reader.MoveToNextAttribute()) {
                                if (Utils.TextEq(reader.Name, "Role")) {
                                    role = reader.Value;
                                }
                                else if (Utils.TextEq(reader.Name, "Type")) {
                                    var temp = reader.Value.Split('.');
                                    type = temp[temp.Length - 1];
                                }
                            }
                            end.Add(role, type);
                        }
                        else if (Utils.TextEq(reader.Name, "Principal")) {
                            while (reader.MoveToNextAttribute()) {
                                if (Utils.TextEq(reader.Name, "Role")) {
                                    string roleName = end[reader.Value];
                                    string tblName = EntitySetNameType[roleName];
                                    link.Table1 = Tables.FindByName(tblName);
                                }
                            }
                            while (reader.Read()) {
                                if (Utils.TextEq(reader.Name, "PropertyRef")) {
                                    while (reader.MoveToNextAttribute()) {
                                        if (Utils.TextEq(reader.Name, "Name")) {
                                            cond.Expr1 = reader.Value;
                                        }
                                    }
                                }
                                else if (Utils.TextEq(reader.Name, "Principal") && reader.NodeType == XmlNodeType.EndElement) {
                                    break;
                                }
                            }
                        }
                        else if (Utils.TextEq(reader.Name, "Dependent")) {
                            while (reader.MoveToNextAttribute()) {
                                if (Utils.TextEq(reader.Name, "Role")) {
                                    string roleName = end[reader.Value];
                                    string tblName = EntitySetNameType[roleName];
                                    link.Table2 = Tables.FindByName(tblName);
                                }
                            }
                            while (reader.Read()) {
                                if (Utils.TextEq(reader.Name, "PropertyRef")) {
                                    while (reader.MoveToNextAttribute()) {
                                        if (Utils.TextEq(reader.Name, "Name")) {
                                            cond.Expr2 = reader.Value;
                                        }
                                    }
                                }
                                else if (Utils.TextEq(reader.Name, "Dependent") && reader.NodeType == XmlNodeType.EndElement) {
                                    break;
                                }
                            }
                        }
                        else if (Utils.TextEq(reader.Name, "Association") && reader.NodeType == XmlNodeType.EndElement) {
                            break;
                        }
                    }
                    // Every association read this way becomes an inner link with one equality
                    // condition.
                    cond.Operator = "=";
                    link.Conditions.Add(cond);
                    link.LnkType = TableLink.LinkType.Inner;
                    Links.Add(link);
                }
                else if (Utils.TextEq(reader.Name, "edmx:ConceptualModels") && reader.NodeType == XmlNodeType.EndElement) {
                    return;
                }
            }
        }

        /// <summary>
        /// An empty DBParams element has no children to read. Otherwise child elements are read
        /// until the first end element is met, which ends the section.
        /// </summary>
        private void LoadDbParamsFromXmlReader(XmlReader reader) {
            if (reader.IsEmptyElement)
                return;
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    if (Utils.TextEq(reader.Name, "ConnectionString")) {
                        DbParams.ConnectionString = Utils.GetElementContentAsString(reader);
                    }
                    else if (Utils.TextEq(reader.Name, "LoginPrompt")) {
                        // The value is true only when the text matches "true" under Utils.TextEq;
                        // any other text gives false.
                        DbParams.LoginPrompt = (Utils.TextEq(Utils.GetElementContentAsString(reader), "true"));
                    }
                    else if (Utils.TextEq(reader.Name, "GateClass")) {
                        DbParams.GateClass = Utils.GetElementContentAsString(reader);
                    }
                    else if (Utils.TextEq(reader.Name, "SqlDialect")) {
                        // The SqlDialect value is kept under its own key, alongside SqlSyntax.
                        DbParams["SqlDialect"] = Utils.GetElementContentAsString(reader); //Backward mode ver 2.1
                    }
                    else if (Utils.TextEq(reader.Name, "SqlSyntax")) {
                        DbParams["SqlSyntax"] = Utils.GetElementContentAsString(reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    return;
            }
        }
        /// <summary>
        /// Returns on the first end element it sees. Each Table load must therefore leave the
        /// reader past that table's own end tag, or the loop stops before the next table.
        /// </summary>
        private void LoadTablesFromXmlReader(XmlReader reader) {
            if (reader.IsEmptyElement)
                return;

            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    if (Utils.TextEq(reader.Name, "Table")) {
                        LoadTableFromXmlReader(reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    return;
            }
        }
        private void LoadTableFromXmlReader(XmlReader reader) {
            // The class attribute picks the concrete Table subtype through Table.CreateByClass
            // before the table reads its own content.
            string className = reader.GetAttribute("class");
            Table table = Table.CreateByClass(className);
            table.LoadFromXmlReader(reader);
            Tables.Add(table);
        }
        private void LoadLinksFromXmlReader(XmlReader reader) {
            if (reader.IsEmptyElement)
                return;

            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    if (Utils.TextEq(reader.Name, "link")) {
                        LoadLinkFromXmlReader(reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    return;
            }
        }
        /// <summary>
        /// Reads one link element. table1 and table2 are resolved by alias, so all tables must be
        /// loaded first, and an unknown alias throws DataModel.Error. QF is parsed with
        /// Boolean.Parse, which accepts "True" or "False" in any case and throws on other text.
        /// Both condExpr and conditionExpr set the condition expression.
        /// </summary>
        private void LoadLinkFromXmlReader(XmlReader reader) {
            var link = new TableLink();
            while (reader.MoveToNextAttribute()) {
                if (Utils.TextEq(reader.Name, "table1")) {
                    link.Table1 = Tables.FindByAlias(reader.Value);
                    if (link.Table1 == null) {
                        throw new DataModel.Error("Can't find table: " + reader.Value);
                    }
                }
                else if (Utils.TextEq(reader.Name, "table2")) {
                    link.Table2 = Tables.FindByAlias(reader.Value);
                    if (link.Table2 == null) {
                        throw new DataModel.Error("Can't find table: " + reader.Value);
                    }
                }
                else if (Utils.TextEq(reader.Name, "type")) {
                    link.LnkType = TableLink.StrToLinkType(reader.Value);
                }
                else if (Utils.TextEq(reader.Name, "QF")) {
                    link.QuoteFields = Boolean.Parse(reader.Value);
                }
                else if (Utils.TextEq(reader.Name, "condExpr") || // Backward mode ver 2.1
                    Utils.TextEq(reader.Name, "conditionExpr")) {
                    link.ConditionExpr = reader.Value;
                }
            }
            // Reading attributes leaves the reader on an attribute node. It must move back to the
            // element before IsEmptyElement gives a meaningful answer.
            reader.MoveToElement();
            if (!reader.IsEmptyElement) {
                // Condition children are read until the link's end element. Each Condition's
                // attributes set its type, both expressions and its operator.
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        if (Utils.TextEq(reader.Name, "Condition")) {
                            TableLink.Condition cond = new TableLink.Condition(link);
                            while (reader.MoveToNextAttribute()) {
                                if (Utils.TextEq(reader.Name, "type")) {
                                    cond.CondType = TableLink.Condition.StrToLinkCondType(reader.Value);
                                }
                                else if (Utils.TextEq(reader.Name, "expr1")) {
                                    cond.Expr1 = reader.Value;
                                }
                                else if (Utils.TextEq(reader.Name, "expr2")) {
                                    cond.Expr2 = reader.Value;
                                }
                                else if (Utils.TextEq(reader.Name, "op")) {
                                    cond.Operator = reader.Value;
                                }
                            }
                            link.Conditions.Add(cond);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
            this.Links.Add(link);
        }

        #endregion
        #endregion
        #region Create...
        /// <summary>
        /// These factory overrides make the base model create DB-specific operators, entities and
        /// attributes.
        /// </summary>
        public override Operator CreateOperator() {
            return new DbOperator(this);
        }
        public override EntityAttr CreateEntityAttr() {
            return new DbEntityAttr();
        }
        public override Entity CreateEntity() {
            return new DbEntity();
        }
        /// <summary>
        /// The caption and format come from the model's localized texts under the given keys.
        /// </summary>
        public override Operator CreateNullOperator() {
            return this.CreateOperator("NullOperator", base.Texts.Get("opNullOperatorCaption"), "{expr1} unrecognized {expr2}", base.Texts.Get("opNullOperatorFormat"));
        }
        public override Operator CreateOperator(string id, string caption, string expr, string format) {
            return new DbOperator(this, id, caption, expr, format);
        }
        #endregion

        #region Save to XML
        /// <summary>
        /// Written only when set. LoadOneModelAtrributeFromXmlReader reads it back.
        /// </summary>
        protected override void SaveAttributes(XmlWriter writer, DataModel.RWOptions options) {
            base.SaveAttributes(writer, options);
            if (!String.IsNullOrEmpty(PrimaryTableName)) {
                writer.WriteAttributeString("primaryTable", PrimaryTableName);
            }
        }

        /// <summary>
        /// Each parameter is written as an element named after the parameter, so parameter names
        /// must be valid XML element names.
        /// </summary>
        protected void SaveDbParamsNode(XmlWriter writer) {
            writer.WriteStartElement("DBParams");
            foreach (DbParam param in DbParams) {
                writer.WriteElementString(param.Name, param.Value);
            }
            writer.WriteEndElement();
        }
        protected void SaveTablesNode(XmlWriter writer) {
            writer.WriteStartElement("Tables");
            foreach (Table table in Tables) {
                table.SaveToXmlWriter(writer);
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Tables are written by alias and QF with bool.ToString, the forms LoadLinkFromXmlReader
        /// reads back. The condition expression goes under condExpr, which the loader also accepts.
        /// Each condition's type uses LinkCondTypeToStr, the counterpart of StrToLinkCondType.
        /// </summary>
        protected void SaveLinksNode(XmlWriter writer) {
            writer.WriteStartElement("Links");
            foreach (TableLink link in Links) {
                writer.WriteStartElement("Link");
                writer.WriteAttributeString("table1", link.Table1.Alias);
                writer.WriteAttributeString("table2", link.Table2.Alias);
                writer.WriteAttributeString("type", link.LnkType.ToString());
                writer.WriteAttributeString("QF", link.QuoteFields.ToString());
                if (!String.IsNullOrEmpty(link.ConditionExpr)) {
                    writer.WriteAttributeString("condExpr", link.ConditionExpr);
                }
                foreach (TableLink.Condition cond in link.Conditions) {
                    writer.WriteStartElement("Condition");
                    writer.WriteAttributeString("type", TableLink.Condition.LinkCondTypeToStr(cond.CondType));
                    writer.WriteAttributeString("expr1", cond.Expr1);
                    writer.WriteAttributeString("expr2", cond.Expr2);
                    writer.WriteAttributeString("op", cond.Operator);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// The order matters for loading: Tables come before Links because links refer to tables by
        /// alias. The base nodes follow, and the container name is written last, only when it is
        /// set.
        /// </summary>
        protected override void SaveNodes(XmlWriter writer, DataModel.RWOptions options) {
            if (StoreDbParams) {
                SaveDbParamsNode(writer);
            }
            SaveTablesNode(writer);
            SaveLinksNode(writer);
            base.SaveNodes(writer, options);

            if (!String.IsNullOrEmpty(entityContainerName)) {
                writer.WriteElementString("EntityContainerName", entityContainerName);
            }
        }
        /// <summary>
        /// Resets tables, table links and entity links after the base reset. Table categories and
        /// DB parameters are not touched here.
        /// </summary>
        public override void Clear() {
            base.Clear();
            Tables.Clear();
            Links.Clear();
            entityLinks.Clear();
        }
        #endregion
        #region fill model by DbGate
        /// <summary>
        /// Заполняет модель, загружая из DB.
        /// </summary>
        /// <param name="dbGate"></param>
        public void FillByDbGate(DbGate dbGate, FillModelOptions options) {
            // Collects the name of every table the gate reports for the connection's current
            // database and passes the whole list to the overload below.
            DbTableInfoList tabList = dbGate.GetTables(dbGate.Connection.Database, null);
            List<string> tableNames = new List<string>();
            foreach (DbTableInfo tabInfo in tabList) {
                tableNames.Add(tabInfo.Name);
            }
            FillByDbGate(dbGate, tableNames, options);
        }
        /// <summary>
        /// Заполняет модель, загружая из DB.
        /// </summary>
        /// <param name="dbGate"></param>
        public void FillByDbGate(DbGate dbGate, List<String> includeTables, FillModelOptions options) {
            // A null or empty list returns at once and leaves the model as it was, without
            // clearing it.
            if (includeTables == null || includeTables.Count == 0)
                return;
            try {
                // Only a connected gate is used: the model is cleared and the default operators
                // restored before filling. A disconnected gate throws with the localized
                // errDbGateConnection text.
                if (dbGate.IsConnected) {
                    Clear();
                    AddDefaultOperators();
                    DbTableInfoList tabList = dbGate.GetTables(dbGate.Connection.Database, String.Empty);
                    // Tables not named in includeTables are skipped. Each included table gets a
                    // DbTable and an entity of the same name, with one attribute per field. Each
                    // attribute's ID is assigned once the attribute is filled in.
                    foreach (DbTableInfo tabInfo in tabList) {
                        if (!includeTables.Contains(tabInfo.Name))
                            continue;
                        DbTable table = new DbTable();
                        table.DBName = tabInfo.DBName;
                        table.SchemaName = tabInfo.SchemaName;
                        table.Name = tabInfo.Name;
                        Tables.Add(table);

                        DbEntity entity = new DbEntity();
                        entity.Name = table.Name;
                        this.EntityRoot.SubEntities.Add(entity);

                        DbFieldInfoList fldList = dbGate.GetFields(dbGate.Connection.Database, String.Empty, table.Name);
                        foreach (DbFieldInfo fldInfo in fldList) {
                            DbEntityAttr dbEntityAttr = new DbEntityAttr();
                            dbEntityAttr.Caption = fldInfo.Name;
                            dbEntityAttr.Tables.Add(table);
                            dbEntityAttr.Expr = fldInfo.Name;
                            dbEntityAttr.DataType = fldInfo.FieldType;
                            dbEntityAttr.Size = fldInfo.Size;
                            dbEntityAttr.FillOperatorsWithDefaults(this);
                            AssignEntityAttrID(dbEntityAttr);
                            entity.Attributes.Add(dbEntityAttr);
                        }
                    }
                    DbLinkInfoList linkList = dbGate.GetLinks(dbGate.Connection.Database, String.Empty);
                    // Only links whose two tables are both included are kept. Each becomes an
                    // inner link with one equality condition on the reported field names, and its
                    // tables are found by name.
                    foreach (DbLinkInfo linkInfo in linkList) {
                        if (!includeTables.Contains(linkInfo.Table1Name) ||
                            !includeTables.Contains(linkInfo.Table2Name))
                            continue;

                        TableLink link = new TableLink();
                        link.Table1 = Tables.FindByName(linkInfo.Table1Name);
                        link.Table2 = Tables.FindByName(linkInfo.Table2Name);
                        link.LnkType = TableLink.LinkType.Inner;
                        TableLink.Condition cond = new TableLink.Condition(link);
                        cond.Expr1 = linkInfo.Field1Name;
                        cond.Expr2 = linkInfo.Field2Name;
                        cond.Operator = "=";
                        link.Conditions.Add(cond);
                        this.Links.Add(link);
                    }
                }
                else {
                    throw new Exception(base.Texts.Get("errDbGateConnection"));
                }
            }
            catch (Exception e) {
                // The catch rethrows with throw, so the original exception and its stack trace
                // reach the caller.
                string s = e.Message;
                throw;
            }
        }
        /// <summary>
        /// Загружает модель по соединению.
        /// </summary>
        /// <param name="connection">Соединение с DB, должно быть открытым.</param>
        public void LoadFromConnection(DbConnection connection, FillModelOptions options) {
            // The gate is chosen by the connection's runtime type. When no gate class matches,
            // DataModel.Error is raised naming that type.
            DbGate dbGate = FindDbGateByConnection(connection);
            if (dbGate != null) {
                this.FillByDbGate(dbGate, options);
            }
            else {
                throw new DataModel.Error("Can't find DbGate class for this type of connection: " + connection.GetType().ToString());
            }
        }
        /// <summary>
        /// Loads the model by connection with the default fill options (FillModelOptions.Default).
        /// </summary>
        public void LoadFromConnection(DbConnection connection) {
            // Same as the overload above, with FillModelOptions.Default.
            LoadFromConnection(connection, FillModelOptions.Default);
        }
        /// <summary>
        /// Scans every registered gate type for a public property named Connection whose type is
        /// exactly the connection's runtime type, so a base or interface type does not match. Each
        /// match creates a new gate, so when several types match, the last one is returned.
        /// Exceptions while inspecting or creating a gate type are swallowed, and that type is
        /// skipped.
        /// </summary>
        private DbGate FindDbGateByConnection(DbConnection connection) {
            DbGate dbGate = null;
            Type dbConnType = connection.GetType();
            foreach (Type dbGateType in DbGate.DbGateTypes) {
                try {
                    PropertyInfo[] properties = dbGateType.GetProperties();
                    foreach (PropertyInfo property in properties) {
                        if (property.Name.Equals("Connection") && property.PropertyType.Equals(dbConnType)) {
                            dbGate = (DbGate)Activator.CreateInstance(dbGateType);
                            dbGate.Connection = connection;
                        }
                    }
                }
                catch {
                }
            }
            return dbGate;
        }
        #endregion
        /// <summary>
        /// Walks the base-type chain upward comparing full names, so a type counts as inherited
        /// from itself. Example: for a class deriving from DbConnection,
        /// "System.Data.Common.DbConnection" gives true. A null type gives false.
        /// </summary>
        private bool IsInheritedFrom(Type type, string fullTypeName) {
            while (type != null)
            {
                if (type.FullName.Equals(fullTypeName))
                {
                    return true;
                }
                type = type.BaseType;
            }
            return false;
        }

        /// <summary>
        /// Null attributes are DB-specific too, so code that casts attributes to DbEntityAttr also
        /// works on them.
        /// </summary>
        protected override EntityAttr CreateNullAttribute() {
            return new DbEntityAttr();
        }

        /// <summary>
        /// Saved as the primaryTable attribute and read back by LoadOneModelAtrributeFromXmlReader.
        /// </summary>
        public string PrimaryTableName { get; set; }

        /// <summary>
        /// DbContext используемый для заполнения модели
        /// </summary>
        public object DbContext
        {
            // Another name for the base ContextObject; reads and writes pass straight through.
            get { return this.ContextObject; }
            set { this.ContextObject = value; }
        }
        
        /// <summary>
        /// Для загруженных из EDMX моделей содержит имя контейнера, например AdventureWorksEntities
        /// </summary>
        /// <remarks>
        /// Для создания условий в моделях EF (IN LIST для EF).
        /// </remarks>
        public String EntityContainerName
        {
            get { return entityContainerName; }
            set { entityContainerName = value; }
        }
     
        /// <summary>
        /// Сбрасывает имя контейнера сущностей
        /// </summary>
        internal void ResetEntityContainer()
        {
            // OnModelChanged and SaveNodes treat null and empty alike, as no container.
            entityContainerName = null;
        }

        public bool IsLoadedFromDbContext
        {
            get {return isLoadedFromDbContext;}
            set {isLoadedFromDbContext = value;}
        }

        /// <summary>
        /// Searches the entity tree from the root for the first attribute usable in conditions.
        /// </summary>
        public override EntityAttr GetDefaultUICAttribute() {
            return GetUICAttributeFromEntity(this.entityRoot);
        }

        /// <summary>
        /// Возвращает аттрибут, свойство UseInConditions = true
        /// </summary>
        /// <param name="entity">Точка входа</param>
        /// <returns></returns>
        private DbEntityAttr GetUICAttributeFromEntity(Entity entity) {
            // Searches depth-first, in pre-order: an entity's own attributes are checked before
            // its sub-entities, and sub-entities in list order. The foreach casts every attribute
            // to DbEntityAttr and throws InvalidCastException for any other type. Returns null
            // when no attribute in the tree is marked.
            foreach (DbEntityAttr attr in entity.Attributes)
            {
                if (attr.UseInConditions)
                {
                    return attr;
                }
            }
            foreach (Entity entitySub in entity.SubEntities)
            {
                DbEntityAttr attrFromSubEntity = GetUICAttributeFromEntity(entitySub);
                if (attrFromSubEntity != null)
                {
                    return attrFromSubEntity;
                }
            }
            return null;
        }

        #region AddWithoutDoubles
        /// <summary>
        /// Добавляет поле в лист только если его там нет.
        /// Регистр не учитывается.
        /// </summary>
        /// <remarks>
        /// Добавлен для метода ExcludeFieldsFromExpr, 
        /// чтобы поля внутри функции при повторении не вставлялись снова.
        /// Например IsNull(Address.City, Address.City)
        /// </remarks>
        /// <param name="list">Лист, в который добавляют</param>
        /// <param name="newItem">Строка, которую добавляют</param>
        private void AddIntoListUnique(List<String> list, String newItem) {
            // Linear scan with an invariant-culture, case-insensitive comparison, so
            // "Address.City" and "ADDRESS.CITY" count as the same. The spelling added first is
            // kept.
            foreach (String item in list) {
                if (String.Compare(item, newItem, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    return;
                }
            }
            list.Add(newItem);
        }
        #endregion
        /// <summary>
        /// Просматривает выражение и составляет список полей из таблиц,
        /// </summary>
        /// <param name="expr"></param>
        /// <returns>Список полей</returns>
        public List<String> ExcludeFieldsFromExpr(String expr) {
            // Returns the table-qualified field expressions found in expr, each once regardless of
            // case. Example "Orders.Total": "Orders" is held in _fieldExprTemp and _lastToken. At
            // the dot, if Orders is a table alias or name, _fieldExpr becomes "Orders." and the
            // holders are cleared. "Total" then completes "Orders.Total", which is added, and
            // _fieldExpr is cleared. If "Orders" matches no table, the dot adds nothing and no
            // field is recorded.
            List<String> result = new List<string>();
            result.Clear();
            //Два выражения которые постоянно дополняются 
            //пример: Employee.BirthDate.Year
            //Сначала считывается  Employee. И сохраняется в _fieldExpr
            //Второй проход Employee.BirthDate. Сохраняется в _fieldExpr
            //Третий проход Employee.BirthDate.Year сохраняется 

            StringBuilder _fieldExprTemp = new StringBuilder();
            StringBuilder _fieldExpr = new StringBuilder();
            StringBuilder _lastToken = new StringBuilder();


            StringTokenizer tok = new StringTokenizer(expr);
            //если не true, то названия в выражениях типа [тут название] распознаются в StringTokenizer как AIdent и записываются в одну строку
            //если true, то названия в выражениях типа [тут название] распознаются в StringTokenizer как SqIdent и разбиваются на отдельные части.
            tok.ProcessAIdents = true;
            Table prevTable = null;
            string curTokenStr = tok.FirstToken();
            while (curTokenStr != null) {
                StringTokenizer.TokenType curTokenType = tok.TokType;

                // A dot counts only after an identifier has been held. The table lookup uses the
                // plain token text, while the collected expression uses FullToken.
                if (curTokenStr == "." && _fieldExprTemp.Length > 0) {
                    //Проверяем что строка _fieldExprTemp не содержит вида Таблица.поле
                    //ищем Таблицы Если _fieldExprTemp равна Таблице добавляем Таблицу с выражением _fieldExpr в лист.
                    prevTable = Tables.FindByAlias(_fieldExprTemp.ToString());
                    if (prevTable == null) {
                        prevTable = this.tables.FindByName(_fieldExprTemp.ToString());
                    }
                    if (prevTable != null) {
                        _fieldExpr.Append(_lastToken + ".");
                        _fieldExprTemp.Length = 0;
                        _lastToken.Length = 0;
                    }
                }
                else if (curTokenType == StringTokenizer.TokenType.AIdent || //Обычный идентификатор, например customer
                    curTokenType == StringTokenizer.TokenType.DQIdent || //строка в двойных кавычках, например "customer"
                    curTokenType == StringTokenizer.TokenType.SqIdent) { // идентификатор внутри [], например [customer]
                    //может быть два варианта либо это продолжение выражения либо ошибка.
                    //если ошибка то все хранящиеся и выражении табилцы, если такие есть, удаляем.
                    // и можно начинать заново
                    if (_fieldExpr.Length > 0) {
                        //это продолжение выражения
                        _fieldExpr.Append(tok.FullToken);
                        AddIntoListUnique(result, _fieldExpr.ToString());
                        _fieldExpr.Length = 0;
                    }
                    else {
                        //чистим что накопилось и сохраняем текущие значения токена и его значения.
                        _fieldExprTemp.Length = 0;
                        _lastToken.Length = 0;
                        _fieldExprTemp.Append(curTokenStr);
                        _lastToken.Append(tok.FullToken);
                    }
                }
                else {
                    //когда это конструкция Entity.Attribute а потом знак, скобка или запятая.
                    if (curTokenType == StringTokenizer.TokenType.Special) {
                        // A special token ends any pending expression. Whatever is in _fieldExpr
                        // is added, and the held identifier and token are dropped either way.
                        // Other token types leave all three buffers as they are.
                        if (_fieldExpr.Length > 0) {
                            //все прекрасно сохраняем в лист табилцу
                            AddIntoListUnique(result, _fieldExpr.ToString());
                            //удаляем сохранённое выражение

                            _fieldExpr.Length = 0;
                        }
                        _fieldExprTemp.Length = 0;
                        //удаляем уже не нужный набор символов, потому что в в выражении или будет или не будет точка
                        //из StringTokenizer
                        _lastToken.Length = 0;
                    }
                }
                curTokenStr = tok.NextToken();
            }
            return result;
        }

        #region autolink

        /// <summary>
        /// Proposes links between pairs of DbTables that have none yet. It looks for a field in the
        /// earlier table and one in the later table with the same name, ignoring case, and similar
        /// types. At most one link, with a single field-to-field equality condition, is added per
        /// pair. The budget is n(n-1)/2 and is zero only with fewer than two tables, when the inner
        /// loop never runs, so progress never divides by zero.
        /// </summary>
        public virtual void AutoLinking(DbGate dbGate) {
            //максимальное количество итераций максимум - если каждая таблица свяжется со всеми остальными. 
            int iterationMax = (Tables.Count * (Tables.Count - 1) / 2);

            //текущее количество выполнений анализа полей таблиц - 
            //отличается от  iterationMax если связи уже есть.
            int iterationCur = 0;

            //событие
            SetProgressMinMax(0, 100);
            SetProgress(0);

            for (int i = 0; i < Tables.Count - 1; i++) {
                if ((Tables[i] is DbTable)) {
                    DbTable upperTable = (DbTable)Tables[i];
                    // The earlier table's fields are fetched once per outer table and reused for
                    // every later table.
                    DbFieldInfoList dbUpperFields = dbGate.GetFields(upperTable.DBName, upperTable.SchemaName,
                                                                       upperTable.Name);

                    for (int j = i + 1; j < Tables.Count; j++) {
                        //событие
                        iterationCur++;
                        // Progress is iterationCur over iterationMax scaled to 0..100. For 4
                        // tables there are 6 pairs against a budget of 6, so progress ends at
                        // 100.
                        SetProgress((int)((double)iterationCur / (double)iterationMax * 100d));

                        if ((Tables[j] is DbTable)) {
                            DbTable bottomTable = (DbTable)Tables[j];
                            // Pairs that Links already connects are skipped. The later table's
                            // fields are fetched only for pairs that still need a link.
                            TableLink link = Links.FindByTables(upperTable, bottomTable);

                            if (link == null) {
                                //если две таблицы не были соеденены какими либо полями 
                                bool found = false;
                                DbFieldInfoList dbBottomFields = dbGate.GetFields(bottomTable.DBName, bottomTable.SchemaName, bottomTable.Name);
                                foreach (DbFieldInfo upperField in dbUpperFields) {
                                    foreach (DbFieldInfo bottomField in dbBottomFields) {
                                        // Only the earlier table's field is checked for an allowed
                                        // type and a size under 40. The other field needs only a
                                        // similar type and the same name.
                                        if (CouldBeALinkingField(upperField) &&
                                           AreSimilarTypes(upperField.FieldType, bottomField.FieldType) &&
                                            string.Compare(upperField.Name, bottomField.Name, StringComparison.InvariantCultureIgnoreCase) == 0) {
                                            link = new TableLink();
                                            link.Table1 = upperTable;
                                            link.Table2 = bottomTable;
                                            link.AddCondition(LinkCondType.FieldField, upperField.Name, bottomField.Name, "=");
                                            this.Links.Add(link);
                                            found = true;
                                            // The first qualifying field pair ends both field
                                            // loops for this table pair.
                                            break;
                                        }
                                    }
                                    if (found) {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Types allowed for a candidate linking field, as checked by CouldBeALinkingField.
        /// </summary>
        private static DataTypeList LinkDataTypes =
            new DataTypeList(new DataType[] { DataType.String, DataType.Byte, DataType.Word, DataType.Int32, DataType.Int64, DataType.Float });
        /// <summary>
        /// Numeric types that AreSimilarTypes treats as interchangeable. Float is in the set, so a
        /// Float field and an Int32 field count as similar.
        /// </summary>
        private static DataTypeList IntDataTypes =
            new DataTypeList(new DataType[] { DataType.Byte, DataType.Word, DataType.Int32, DataType.Int64, DataType.Float });
        /// <summary>
        /// Example: a String field of size 20 qualifies. A String of size 50, or a field whose type
        /// is not in LinkDataTypes, does not.
        /// </summary>
        private bool CouldBeALinkingField(DbFieldInfo fld) {
            return LinkDataTypes.Contains(fld.FieldType) && fld.Size < 40;
        }
        /// <summary>
        /// Example: Int32 with Int64 is similar, and String with String is similar, but String with
        /// Int32 is not.
        /// </summary>
        private bool AreSimilarTypes(DataType dt1, DataType dt2) {
            return (dt1 == dt2) ||
                    IntDataTypes.Contains(dt1) && IntDataTypes.Contains(dt2);
        }
        /// <summary>
        /// Chains to the default constructor, so the table store and parameters exist before
        /// Deserialize fills the model.
        /// </summary>
        protected DbModel(SerializationInfo info, StreamingContext context) : this() {
            Deserialize(info, context);
        }
    }
}
