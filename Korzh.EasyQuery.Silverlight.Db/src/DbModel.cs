/*
 * Extends the base data model with database tables, table links, entity links and connection
 * parameters, and fills them from three sources: the model's own XML, a DBML file or an EDMX
 * document. XML loading goes through LoadNode, which hands the DBParams, tables and links elements
 * to their readers, and SaveNodes writes the same elements back. EDMX loading runs in stages that
 * depend on each other: tables from the storage entity sets, then entities and attributes from the
 * conceptual sets and mappings, then table links and entity links from the associations, and last
 * a table link for each entity link whose tables have none yet. CalcPath and CalcEntityPath run
 * breadth-first searches over these links, and AutoLinking adds links between tables that share a
 * column name. LoadFromDbml and LoadFromEdmx call Clear first, while the XML path resets only the
 * container name in InitModelLoading.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.Linq;

namespace Korzh.EasyQuery.Silverlight.Db
{
    /// <summary>
    /// The factory overrides near the end make the base model create DbEntity, DbEntityAttr and
    /// DbOperator objects, and the casts to DbEntity and DbEntityAttr in this class rely on that.
    /// </summary>
    public class DbModel : DataModel 
    {
        /// <summary>
        /// Table-level links. The XML, DBML and EDMX loaders, CheckTableLinkByEntityLink and
        /// AutoLinking add to it, Clear empties it and SaveLinksNode writes it. The field is
        /// readonly, but its contents still change.
        /// </summary>
        public readonly LinkStore Links = new LinkStore();

        /// <summary>
        /// Entity-level links, built here only by LoadFromEdmx. Path searches do not read this
        /// list; they follow the EntityLinks list kept on each DbEntity, to which LoadFromEdmx adds
        /// the same link objects.
        /// </summary>
        private List<EntityLink> entityLinks = new List<EntityLink>();
        /// <summary>
        /// Categories are matched by name, so several tables that give the same category name share
        /// one TableCategory object; SetTableCategory and OnModelLoaded add to this list.
        /// </summary>
        private TableCategoryList tableCategories = new TableCategoryList();

        private TableList tables;
        private DbParameters dbParams;
        /// <summary>
        /// Maps an EDMX entity type name to its key property names. The values are deferred LINQ
        /// queries over the loaded document and are only evaluated when read, for example by
        /// IsPrimaryKey.
        /// </summary>
        private Dictionary<string, IEnumerable<string>> primaryKeys = new Dictionary<string, IEnumerable<string>>();
        /// <summary>
        /// The namespace and alias of the conceptual schema, kept so that "Alias.Type" references
        /// can be rewritten to "Namespace.Type" before they are compared with mapping TypeName
        /// values or complex property types.
        /// </summary>
        private string conceptualSchemaNamespace;
        private string conceptualSchemaAlias;
        /// <summary>
        /// Maps a derived EDMX entity type to the last dotted segment of its BaseType; for example
        /// "Shop.Person" is stored as "Person".
        /// </summary>
        private Dictionary<string, string> baseType = new Dictionary<string, string>();

        /// <summary>
        /// Maps an entity type name to its entity set name, which LoadEntitiesFromEdmxReader also
        /// uses as the table name; association roles are resolved to tables through it.
        /// Dictionary.Add throws if the same entity type is added twice.
        /// </summary>
        internal Dictionary<string, string> EntitySetNameType = new Dictionary<string, string>();
        private bool isLoadedFromDbContext = false;

        /// <summary>
        /// Starts as true, matching its DefaultValue attribute; SaveNodes writes the DBParams
        /// element only while it is true and the DbParams option is requested.
        /// </summary>
        private bool storeDbParams = true;
        
        /// <summary>
        /// Holds the EDMX container name with a trailing dot, such as "ShopEntities.". A non-empty
        /// value makes OnModelChanged add the list operators and makes SaveNodes write it out.
        /// InitModelLoading sets it to empty and ResetEntityContainer sets it to null; both count
        /// as empty for the checks in this class.
        /// </summary>
        string entityContainerName = string.Empty;

        /// <summary>
        /// Column types that CouldBeALinkingField accepts as link candidates in AutoLinking; the
        /// candidate must also have a size below 40.
        /// </summary>
        private static DataTypeList LinkDataTypes = new DataTypeList(
            new [] { DataType.String, DataType.Integer, DataType.Long, DataType.Float, DataType.WideString, DataType.Guid }
        );

        /// <summary>
        /// AreSimilarTypes treats any two types from this set as compatible; for example, a Long
        /// column and a Guid column count as similar.
        /// </summary>
        private static DataTypeList IntDataTypes = new DataTypeList(
            new [] { DataType.Integer, DataType.Long, DataType.Float, DataType.WideString, DataType.Guid }
        );
        
        /// <summary>
        /// The table list is a TableStore bound to this model, and the connection parameters start
        /// empty.
        /// </summary>
        public DbModel()
        {
            tables = new TableStore(this);
            dbParams = new DbParameters();
        }



        ///<summary>Describes database tables which are used by queries.</summary>
        [Browsable(false)]
        public TableList Tables
        {
            get { return tables; }
        }

        public TableCategoryList TableCategories
        {
            get { return tableCategories; }
        }

        /// <summary>
        /// Links the table to the category
        /// </summary>
        /// <param name="table">Database table</param>
        /// <param name="categoryName">TableCategory name</param>
        /// <returns>true if the model was changed and false if not.</returns>
        public bool SetTableCategory(Table table, string categoryName)
        {
            bool result = false;
            // A null or empty name detaches the table from its category. A new name creates and
            // registers a category, and that is the only case that returns true, so moving a table
            // to a category that already exists returns false even though table.Category changes.
            if (!string.IsNullOrEmpty(categoryName))
            {
                TableCategory cat = tableCategories.FindByName(categoryName);
                if (cat == null)
                {
                    cat = new TableCategory(categoryName);
                    tableCategories.Add(cat);
                    result = true;
                }
                table.Category = cat;
            }
            else
            {
                table.Category = null;
            }
 
            return result;
        }

        /// <summary>
        /// Extracts list of tables appeared in expression.
        /// </summary>
        /// <param name="expr">String expression</param>
        /// <param name="tableList">The resulting list of tables</param>
        public void ExtractTablesByExpr(string expr, TableList tableList)
        {
            // Each token that comes right before a "." is looked up, first as an alias and then as
            // a name. For example, "Orders.Total > Customers.Limit" adds Orders and Customers once
            // each, if both are tables of this model. Tokens that match neither are ignored, and
            // items already in tableList stay there.
            StringTokenizer tokenizer = new StringTokenizer(expr);
            string prevToken = "";
            Table table = null;
            string token = tokenizer.FirstToken();
            while (token != null)
            {
                if (token == ".")
                {
                    table = Tables.FindByAlias(prevToken);
                    if (table == null)
                    {
                        table = Tables.FindByName(prevToken);
                    }
                    if (table != null && !tableList.Contains(table))
                    {
                        tableList.Add(table);
                    }
                } 
                prevToken = token;
                token = tokenizer.NextToken();
            }
        }

        protected override void OnModelLoaded()
        {
            Table table;
            TableCategory category;
            // After loading, tables carry only a category name. This loop turns each name into a
            // shared TableCategory object and creates any category not found by name. Tables with
            // an empty name keep whatever Category they already had.
            foreach (var table1 in Tables)
            {
                table = table1;
                if (!string.IsNullOrEmpty(table.categoryName))
                {
                    category = TableCategories.FindByName(table.categoryName);
                    if (category == null)
                    {
                        category = new TableCategory(table.categoryName);
                        TableCategories.Add(category);
                    }
                    table.Category = category;
                }
            }
        }


        public ICollection<EntityLink> EntityLinks
        {
            get { return entityLinks; }
        }

        /// <summary>
        /// Describes parameters of database connection (server name, user name etc.).
        /// </summary>
        [Browsable(false)]
        public DbParameters DbParams
        {
            get { return dbParams; }
        }

        [DefaultValue(true)]
        public bool StoreDbParams
        {
            get { return storeDbParams; }
            set { storeDbParams = value; }
        }

        public override Entity CreateRootEntity()
        {
            // The root entity is a DbRootEntity that holds a reference back to this model.
            return new DbRootEntity(this);
        }

        protected override void OnModelChanged()
        {
            base.OnModelChanged();
            // The two list operators, which take an Array operand, are registered only when a
            // container name is set. That happens through EDMX loading, through the saved
            // EntityContainerName element or through the property setter.
            bool haveContextObject = !string.IsNullOrEmpty(entityContainerName);
            if (haveContextObject)
            {
                AddUpdateOperator("InList", "is in list", "{expr1} in {{expr2}}", "{expr1} [[is in list]] {expr2}", DataKind.Array, DataModel.CommonOperatorGroup);
                AddUpdateOperator("NotInList", "is not in list", "NOT ({expr1} in {{expr2}})", "{expr1} [[is not in list]] {expr2}", DataKind.Array, DataModel.CommonOperatorGroup);
            }
        }


        /// <summary>
        /// Creates unique (within the whole model) ID of an attribute
        /// </summary>
        /// <param name="attr">Entity attribute</param>

        public override void AssignEntityAttrID(EntityAttr attr)
        {
            DbQueryFormats fmt = new DbQueryFormats();
            fmt.SqlQuote1 = '{';
            fmt.SqlQuote2 = '}';
            fmt.IdentQuote1 = '{';
            fmt.IdentQuote2 = '}';

            string id = "";
            // Parameter attributes get their ID from their SQL expression, built with braces in
            // place of both the SQL and the identifier quote characters. When that ID is already
            // taken, a number is appended: if "X" exists, "X2" is tried, then "X3", and so on. All
            // other attributes get "VEA_" followed by the next number from GetNextEntityAttrID.
            if (attr.Kind == EntAttrKind.Parameter)
            {
                string prefExpr = ((DbEntityAttr)attr).GetSqlExpr(fmt);
                id = prefExpr;
                // The counter is incremented before use, so the first suffix tried is 2 and never
                // 1.
                int i = 1;
                while (EntityRoot.FindAttribute(EntityAttrProp.ID, id) != null)
                {
                    i++;
                    id = prefExpr + i.ToString();
                }
            }
            else
            {
                id = "VEA_" + GetNextEntityAttrID().ToString();
            }
            attr.ID = id;
        }
        


        public Path CalcPath(Table table1, Table table2)
        {
            // paths1 holds every path of the current length and paths2 collects their one-step
            // extensions. Each round replaces paths1 with paths2, so the first match found is a
            // path with the fewest links. passedTables stops any table from being queued twice,
            // even across different paths. For links A–B and B–C, a search from A to C queues
            // [A,B] in round one and returns [A,B,C] in round two.
            PathList paths1 = new PathList();
            PathList paths2 = new PathList();
            TableList passedTables = new TableList();
            bool found = false;
            Path result = new Path();
            Table t1 = table1;
            Table t2 = table2;
            result.Add(t1);
            paths1.Add(result);
            passedTables.Add(t1);
            while (!found)
            {
                paths2.Clear();
                foreach (Path path in paths1)
                {
                    found = CheckPath(path, t2, paths2, passedTables);
                    if (found)
                    {
                        // The matching path is extended in place with the destination and
                        // returned; CheckPath has already cleared paths2, so no other candidates
                        // remain.
                        path.Add(t2);
                        result = path;
                        break;
                    }
                }
                paths1.Clear();
                if (!found)
                {
                    // An empty frontier means every table reachable from table1 has been visited
                    // without reaching table2, so null is returned.
                    if (paths2.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        foreach (Path path in paths2)
                        {
                            paths1.Add(path);

                        }
                    }
                }
            }
            return result;
        }

        //Проверяет все связи из EndPoint - заполняет nextStep для следующих шагов - и возвращает true если нашлась destTable в link
        //если не нашлась - смотрит чтобы сейчас не попасть в пройденные и кладет их в passedTables
        private bool CheckPath(Path path, Table destTable, PathList nextStep, TableList passedTables)
        {
            // The search expands only from the last table of the path. Each link is stored once
            // but can be seen from either side, so the neighbour is whichever end is not t.
            Table t = path.EndPoint;
            foreach (TableLink link in t.Links)
            {
                Table t1 = null;
                if (link.Table1 == t)
                {
                    t1 = link.Table2;
                }
                else
                {
                    t1 = link.Table1;
                }
                if (t1 == destTable)
                {
                    nextStep.Clear();
                    return true;
                }
                // Each extension copies the whole path, so sibling branches never share one list;
                // this matters because the winning path is changed in place by CalcPath.
                if ((path.IndexOf(t1) < 0) && (passedTables.IndexOf(t1) < 0))
                {
                    passedTables.Add(t1);
                    Path p = new Path();
                    p.AddRange(path);
                    p.Add(t1);
                    nextStep.Add(p);
                }
            }
            return false;
        }



        public List<Entity> CalcEntityPath(Entity entity1, Entity entity2)
        {
            // Works like CalcPath but over entities, following the EntityLinks list of each
            // DbEntity; it returns the chain of entities from entity1 to entity2, or null when
            // they are not connected.
            System.Collections.Generic.List < System.Collections.Generic.List<Entity>> paths1 = new List<System.Collections.Generic.List<Entity>>();
            System.Collections.Generic.List<System.Collections.Generic.List<Entity>> paths2 = new System.Collections.Generic.List<System.Collections.Generic.List<Entity>>();
            List<Entity> passedEntities = new List<Entity>();
            bool found = false;
            System.Collections.Generic.List<Entity> result = new System.Collections.Generic.List<Entity>();
            Entity e1 = entity1;
            Entity e2 = entity2;
            result.Add(e1);
            paths1.Add(result);
            passedEntities.Add(e1);

          
            while (!found)
            {
                paths2.Clear();
                foreach (System.Collections.Generic.List<Entity> path in paths1)
                {
                    found = CheckEntityPath(path, e2, paths2, passedEntities);
                    if (found)
                    {
                        path.Add(e2);
                        result = path;
                        break;
                    }
                }
                paths1.Clear();
                if (!found)
                {
                    if (paths2.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        foreach (System.Collections.Generic.List<Entity> path in paths2)
                        {
                            paths1.Add(path);

                        }
                    }
                }
            }
            return result;
        }

        public EntityLink FindLinkByEntities(Entity entity1, Entity entity2)
        {
            // The order of the two entities does not matter, and the first matching link in
            // EntityLinks is returned; null means no direct link exists.
            foreach (EntityLink link in this.EntityLinks)
            {
                if ((link.Entity1 == entity1 && link.Entity2 == entity2) ||
                    (link.Entity1 == entity2 && link.Entity2 == entity1))
                {
                    return link;
                }

            }
            return null;
        }

        //Проверяет все связи из EndPoint - заполняет nextStep для следующих шагов - и возвращает true если нашлась destTable в link
        //если не нашлась - смотрит чтобы сейчас не попасть в пройденные и кладет их в passedTables
        private bool CheckEntityPath(System.Collections.Generic.List<Entity> path, Entity destEntity, System.Collections.Generic.List<System.Collections.Generic.List<Entity>> nextStep,System.Collections.Generic.List<Entity> passedEntities)
        {
            // The cast requires every entity on a path to be a DbEntity, which holds for entities
            // made by CreateEntity.
            DbEntity t = (DbEntity)path[path.Count - 1];
            foreach (EntityLink link in t.EntityLinks)
            {
                Entity t1 = null;
               
                
                if (link.Entity1 == t)
                {
                    t1 = link.Entity2;
                }
                else
                {
                    t1 = link.Entity1;
                }
                if (t1 == destEntity)
                {
                    nextStep.Clear();
                    return true;
                }
                if ((path.IndexOf(t1) < 0) && (passedEntities.IndexOf(t1) < 0))
                {
                    passedEntities.Add(t1);
                    System.Collections.Generic.List<Entity> p = new System.Collections.Generic.List<Entity>();
                    p.AddRange(path);
                    p.Add(t1);
                    nextStep.Add(p);
                }
            }
            return false;
        }


        protected override void InitModelLoading()
        {
            // Runs before an XML load, so a model whose XML has no EntityContainerName element
            // does not keep the container name from an earlier load.
            this.entityContainerName = string.Empty;
        }

        protected override void LoadNode(XmlReader reader, DataModel.RWOptions rwOptions)
        {
            base.LoadNode(reader, rwOptions);
            // The base class handles its own nodes first. DBParams is read only when the DbParams
            // option is set, and both tables and links are read under the Tables option, so links
            // are skipped whenever tables are.
            if (Utils.TextEq(reader.Name, "DBParams") && ((rwOptions & RWOptions.DbParams) == RWOptions.DbParams))
            {
                LoadDbParamsFromXmlReader(reader);
            }
            else if (Utils.TextEq(reader.Name, "tables") && ((rwOptions & RWOptions.Tables) == RWOptions.Tables))
            {
                LoadTablesFromXmlReader(reader);
            }
            else if (Utils.TextEq(reader.Name, "links") && ((rwOptions & RWOptions.Tables) == RWOptions.Tables))
            {
                LoadLinksFromXmlReader(reader);
            }
            else if (Utils.TextEq(reader.Name, "EntityContainerName"))
            {
                // Restores the value written by SaveNodes, which re-enables the list operators in
                // OnModelChanged.
                this.entityContainerName = Utils.GetElementContentAsString(reader);
            }

        }


        protected override void LoadOneModelAtrributeFromXmlReader(XmlReader reader)
        {
            base.LoadOneModelAtrributeFromXmlReader(reader);
            // Reads back the primaryTable attribute that SaveAttributes writes when
            // PrimaryTableName is not empty.
            if (Utils.TextEq(reader.Name, "primaryTable"))
            {
                this.PrimaryTableName = reader.Value;
            }

        }

        public void LoadFromDbml(string dbmlFile)
        {
            // Clearing first and restoring the default operators means any tables, links and
            // entities from an earlier load are discarded.
            Clear();
            this.AddDefaultOperators();


            XElement document = XDocument.Load(dbmlFile).Root;

            var tableDictionary = new Dictionary<string, DbTable>();

            // The first pass creates, for each Table element, one DbTable, one entity named after
            // its Type, and an attribute for each Column. Links are built in a second pass because
            // an association can point at a table that appears later in the file.
            foreach (var tableElement in document.ElementsLocal("Table"))
            {
                var typeElement = tableElement.ElementLocal("Type");
                var dbTable = new DbTable();

                var tableElementName = tableElement.Attribute("Name").Value;
                dbTable.Name = tableElementName;
               
                Tables.Add(dbTable);

                var entityRoot = CreateEntity();
                entityRoot.Name = typeElement.Attribute("Name").Value;

                // Keyed by type name, because the Type attribute of an association names the type
                // and not the table.
                tableDictionary[entityRoot.Name] = dbTable;

                this.entityRoot.SubEntities.Add(entityRoot);

                foreach (var columnElement in typeElement.ElementsLocal("Column"))
                {
                    var entityAttr = CreateEntityAttr() as DbEntityAttr;
                    var columnMemberAttribute = columnElement.Attribute("Member");
                    var entityAttributeID = columnMemberAttribute != null
                                                ? columnMemberAttribute.Value
                                                : columnElement.Attribute("Name").Value;
                    // The ID is the table name with the member name (or the column name when there
                    // is no Member) appended without a separator; for example, table "Orders" and
                    // column "Id" give "OrdersId".
                    entityAttr.ID = tableElementName + entityAttributeID;
                    entityAttr.Caption = entityAttributeID;
                    entityAttr.Expr = entityAttributeID;
                    // If resolving the column's .NET type throws, the attribute keeps its default
                    // data type and loading goes on.
                    try
                    {
                        entityAttr.DataType = Utils.GetDataTypeBySystemType(Type.GetType(columnElement.Attribute("Type").Value));
                    }
                    catch
                    {
                        
                    }
                    entityAttr.Tables.Add(dbTable);
                    entityRoot.Attributes.Add(entityAttr);
                }
            }

            var links = new List<string>();
            foreach (var tableElement in document.ElementsLocal("Table"))
            {
                foreach (var associationElement in tableElement.ElementLocal("Type").ElementsLocal("Association"))
                {
                    var associationName = associationElement.Attribute("Name").Value;

                    // An association can appear on both tables it joins, so only the first one
                    // with a given name becomes a link.
                    if (links.Contains(associationName))
                        continue;

                    links.Add(associationName);

                    var thisKey = associationElement.Attribute("ThisKey").Value;
                    var otherKey = associationElement.Attribute("OtherKey").Value;
                    var type = associationElement.Attribute("Type").Value;

                    var tableLink = new TableLink();
                    tableLink.LnkType = TableLink.LinkType.Inner;
                    // Table1 is the table that declares the association and Table2 is the table
                    // whose type the association names.
                    tableLink.Table1 = Tables.FindByName(tableElement.Attribute("Name").Value);
                    tableLink.Table2 = tableDictionary[type];

                    // Keys are comma-separated lists paired by position: ThisKey "A,B" with
                    // OtherKey "X,Y" gives the conditions A = X and B = Y.
                    var thisKeys = thisKey.Split(',');
                    var otherKeys = otherKey.Split(',');

                    for (int i = 0; i < thisKeys.Length; i++)
                    {
                        var condition = new TableLink.Condition(tableLink);
                        condition.Operator = "=";
                        condition.Expr1 = thisKeys[i];
                        condition.Expr2 = otherKeys[i];
                        tableLink.Conditions.Add(condition);
                    }

                    this.Links.Add(tableLink);
                }
               
            }

        } 


        private bool IsPrimaryKey(string entityType, string property)
        {
            return primaryKeys[entityType].Contains(property);
        }


        public void LoadFromEdmx(XDocument doc)
        {
            // The steps below run in a fixed order: entity types and keys, storage tables,
            // conceptual entities with their mapped attributes, storage associations, conceptual
            // associations, deferred relationships, and then table links derived from entity
            // links. Each step looks up results of the ones before it.
            Clear();
            this.AddDefaultOperators();


            XElement document = doc.Root;
            XElement runtimeElement = document.ElementLocal("Runtime");


            XElement conceptualSchemaElement = runtimeElement.ElementLocal("ConceptualModels").ElementLocal("Schema");

            XElement storageSchemaElement = runtimeElement.ElementLocal("StorageModels").ElementLocal("Schema");


            conceptualSchemaNamespace = conceptualSchemaElement.Attribute("Namespace").Value;
            conceptualSchemaAlias = conceptualSchemaElement.Attribute("Alias").Value;

            XElement conceptualEntityContainer = runtimeElement.ElementLocal("ConceptualModels").ElementLocal("Schema").ElementLocal("EntityContainer");

            // The trailing dot is kept, so the stored value is a prefix such as "ShopEntities.".
            entityContainerName = conceptualEntityContainer.Attribute("Name").Value + ".";


            XElement storageEntityContainer = runtimeElement.ElementLocal("StorageModels").ElementLocal("Schema").ElementLocal("EntityContainer");


            //получение ключей
            foreach (var type in conceptualSchemaElement.ElementsLocal("EntityType"))
            {
                string name = type.Attribute("Name").Value;
                var bType = type.Attribute("BaseType");
                if (bType != null)
                {
                    // Only the last dotted segment is kept, so "ShopModel.Person" is stored as
                    // "Person".
                    string base_t = bType.Value.Split('.').Last();
                    baseType[name] = base_t;
                }

                var keyElement = type.ElementLocal("Key");
                if (keyElement != null)
                {
                    // Stored as a deferred query and not a list; PropertyRef names are read each
                    // time the entry is enumerated.
                    var keys = keyElement.ElementsLocal("PropertyRef").Select(c => c.Attribute("Name").Value);
                    primaryKeys[name] = keys;
                }
            }

            //создание таблиц
            foreach (var entitySetElement in storageEntityContainer.ElementsLocal("EntitySet"))
            {
                // The database table name comes from the Table attribute, or from the set name
                // when there is none. The alias is the short entity type name, and the later
                // lookups in this method go through FindByAlias.
                string setName = entitySetElement.Attribute("Name").Value;
                var setTableValue = entitySetElement.Attribute("Table");
                string tableName = setTableValue != null ? setTableValue.Value : setName;
                string entityType = entitySetElement.Attribute("EntityType").Value.Split('.').Last();
                var schemaVal = entitySetElement.Attribute("Schema");
                string schema = schemaVal != null ? schemaVal.Value : "";

                var dbTable = new DbTable();
                dbTable.Name = tableName;
                dbTable.SchemaName = schema;
                dbTable.Alias = entityType;
                Tables.Add(dbTable);
            }




            foreach (var entitySetElement in conceptualEntityContainer.ElementsLocal("EntitySet"))
            {
                var entityRoot = CreateEntity();
                // Rewrites an alias prefix into the namespace; for example, with alias "Self" and
                // namespace "ShopModel", "Self.Order" becomes "ShopModel.Order". The short name
                // "Order" then serves as the entity name, its ID and its property name, while
                // DbSetName keeps the set name.
                string entitySetFullType = entitySetElement.Attribute("EntityType").Value.Replace(conceptualSchemaAlias + ".", conceptualSchemaNamespace + ".");
                string setType = entitySetFullType.Split('.').Last();
                string entitySetName = entitySetElement.Attribute("Name").Value;
                entityRoot.Name = setType;
                entityRoot.ObjInfo.ID = setType;
                entityRoot.ObjInfo.PropertyName = setType;
                entityRoot.ObjInfo.DbSetName = entitySetName;
                EntityRoot.SubEntities.Add(entityRoot);

                // Matches mappings declared for the exact type or for IsTypeOf(type); Elements()
                // then yields their child mapping elements, each naming a store entity set.
                var entityMappings = doc.Descendants().Where(e => e.Name.LocalName == "EntityTypeMapping" && (e.Attribute("TypeName").Value == entitySetFullType || e.Attribute("TypeName").Value == string.Format("IsTypeOf({0})", entitySetFullType))).Elements();
                if (entityMappings != null)
                {
                    foreach (var entityMappingElement in entityMappings)
                    {
                        if (entityMappingElement != null)
                        {
                            // The store set name is looked up as a table alias, and every scalar
                            // and complex property in this mapping is attached to the table it
                            // finds.
                            string tableName = entityMappingElement.Attribute("StoreEntitySet").Value;
                            var table = Tables.FindByAlias(tableName);
                            var scalarPropertyMappings = entityMappingElement.Elements().Where(e => e.Name.LocalName == "ScalarProperty");
                            foreach (var scalarProperty in scalarPropertyMappings)
                            {
                                this.ProcessScalarProperty(scalarProperty, table, conceptualSchemaElement, storageSchemaElement, setType, entityRoot);
                            }

                            var complexPropertyMappings = entityMappingElement.Elements().Where(e => e.Name.LocalName == "ComplexProperty");
                            foreach (var complexPropertyElement in complexPropertyMappings)
                            {
                                this.ProcessComplexProperty(complexPropertyElement, table, conceptualSchemaElement, storageSchemaElement, setType, entityRoot);
                            }
                        }
                    }
                }
            }


            // Each storage association becomes a TableLink. Any exception while reading one
            // association, for example when it has no ReferentialConstraint, skips only that
            // association. An association whose role names match no table alias is skipped as
            // well.
            var storageAssociations = storageSchemaElement.ElementsLocal("Association");
            foreach (var associationElement in storageAssociations)
            {
               
                try
                {
                    var tableLink = new TableLink();
                    var ends = associationElement.ElementsLocal("End");
                    var firstEnd = ends.First();
                    var secondEnd = ends.Last();
                    // The first End becomes Table1 and the last becomes Table2, looked up by the
                    // last segment of their role names.
                    string table1RelationName = firstEnd.Attribute("Role").Value.Split('.').Last();
                    string table2RelationName = secondEnd.Attribute("Role").Value.Split('.').Last();
                    var multiplicity1 = firstEnd.Attribute("Multiplicity").Value;
                    var multiplicity2 = secondEnd.Attribute("Multiplicity").Value;

                    var ReferentialConstraintElement = associationElement.ElementLocal("ReferentialConstraint");
                    var principalElement = ReferentialConstraintElement.ElementLocal("Principal");
                    var dependantElement = ReferentialConstraintElement.ElementLocal("Dependent");


                    var table1 = Tables.FindByAlias(table1RelationName);
                    var table2 = Tables.FindByAlias(table2RelationName);

                    if (table1 == null || table2 == null)
                    {
                        continue;
                    }

                    tableLink.Table1 = table1;
                    tableLink.Table2 = table2;
                 
                    // Principal and dependent key names are paired by position, with Expr1 holding
                    // the principal key whichever End is listed first.
                    var principalKeys = principalElement.ElementsLocal("PropertyRef").ToArray();
                    var dependantKeys = dependantElement.ElementsLocal("PropertyRef").ToArray();
                    for (int i = 0; i < principalKeys.Length; i++)
                    {
                        var condition = new TableLink.Condition(tableLink);
                        condition.Operator = "=";
                        condition.Expr1 = principalKeys[i].Attribute("Name").Value;
                        condition.Expr2 = dependantKeys[i].Attribute("Name").Value;
                        tableLink.Conditions.Add(condition);
                    }

                    // Only "*" on both ends gives CrossApply; every other multiplicity pair gives
                    // an Inner link.
                    tableLink.LnkType = GetLinkType(multiplicity1, multiplicity2);
                    Links.Add(tableLink);
                }
                catch (Exception)
                {
                }
            }

            // Conceptual associations become EntityLinks. Those with a referential constraint and
            // those that are many-to-many are built at once; the rest are stored by name and
            // handled in the next loop.
            var conceptualAssociations = conceptualSchemaElement.ElementsLocal("Association");

            Dictionary<string, XElement> manyToManyRelationshpDictionary = new Dictionary<string, XElement>();
            
            
            foreach (var associationElement in conceptualAssociations)
            {
                // An exception from any association, such as a missing End type or navigation
                // property, skips only that association.
                try
                {
                    var ends = associationElement.ElementsLocal("End");
                    var firstEnd = ends.First();
                    var secondEnd = ends.Last();
                    var end1RelationName = firstEnd.Attribute("Role").Value.Split('.').Last();
                    var end2RelationName = secondEnd.Attribute("Role").Value.Split('.').Last();
                    var endType1 = firstEnd.Attribute("Type").Value.Split('.').Last();
                    var endType2 = secondEnd.Attribute("Type").Value.Split('.').Last();
                    var multiplicity1 = firstEnd.Attribute("Multiplicity").Value;
                    var multiplicity2 = secondEnd.Attribute("Multiplicity").Value;
                    var linkType = GetLinkType(multiplicity1, multiplicity2);
                    var entity1 = entityRoot.FindSubEntity(endType1) as DbEntity;
                    var entity2 = entityRoot.FindSubEntity(endType2) as DbEntity;
                    if (entity1 == null || entity2 == null)
                    {
                        continue;
                    }
                    var entityLink = new EntityLink();
                    // The link is attached to both entities only once its conditions are built
                    // and it is added to EntityLinks.
                    entityLink.Entity1 = entity1;
                    entityLink.Entity2 = entity2;
                    entityLink.LnkType = linkType;

                    var referentialConstraintElement = associationElement.ElementLocal("ReferentialConstraint");
                    if (referentialConstraintElement != null)
                    {
                        var principalElemment = referentialConstraintElement.ElementLocal("Principal");
                        string principalRole = principalElemment.Attribute("Role").Value;

                        var dependentElement = referentialConstraintElement.ElementLocal("Dependent");

                        var principalKeys = principalElemment.ElementsLocal("PropertyRef").ToArray();
                        var dependentKeys = dependentElement.ElementsLocal("PropertyRef").ToArray();

                        for (int i = 0; i < principalKeys.Length; i++)
                        {
                            var condition = new EntityLink.Condition(entityLink);
                            condition.Operator = "=";
                            var principalKey = principalKeys[i].Attribute("Name").Value;
                            var dependentKey = dependentKeys[i].Attribute("Name").Value;
                            // Each condition is oriented so that Expr1 belongs to entity1. For
                            // example, if the first End is Order (dependent) and the second is
                            // Customer (principal) with Customer.Id → Order.CustomerId, then Expr1
                            // is CustomerId and Expr2 is Id.
                            if (principalRole == end1RelationName)
                            {
                                condition.Expr1 = principalKey;
                                condition.Expr2 = dependentKey;
                            }
                            else
                            {
                                condition.Expr2 = principalKey;
                                condition.Expr1 = dependentKey;
                            }
                            entityLink.Conditions.Add(condition);
                        }
                        
                        entity1.EntityLinks.Add(entityLink);
                        entity2.EntityLinks.Add(entityLink);
                        this.EntityLinks.Add(entityLink);
                    }
                    else if (linkType == TableLink.LinkType.CrossApply)
                    {
                        // A many-to-many link has no key columns, so its single condition pairs
                        // the two navigation property names, found through the Relationship value
                        // whose last segment equals the association name.
                        var relationship = associationElement.Attribute("Name").Value;

                        var navigationProperty1 = conceptualSchemaElement
                            .ElementsLocal("EntityType")
                            .First(e => e.Attribute("Name").Value == endType1)
                            .ElementsLocal("NavigationProperty").First(e => e.Attribute("Relationship").Value.Split('.').Last() == relationship)
                            .Attribute("Name").Value;

                        var navigationProperty2 = conceptualSchemaElement
                            .ElementsLocal("EntityType")
                            .First(e => e.Attribute("Name").Value == endType2)
                            .ElementsLocal("NavigationProperty").First(e => e.Attribute("Relationship").Value.Split('.').Last() == relationship)
                            .Attribute("Name").Value;

                       

                        var condition = new EntityLink.Condition(entityLink);
                        condition.Operator = "=";
                        condition.Expr1 = navigationProperty1;
                        condition.Expr2 = navigationProperty2;
                        entityLink.Conditions.Add(condition);

                        entity1.EntityLinks.Add(entityLink);
                        entity2.EntityLinks.Add(entityLink);
                        this.EntityLinks.Add(entityLink);
                    }
                    else
                    { 
                        //не много-ко многим
                        //добавить в словарь
                        var relName = associationElement.Attribute("Name").Value;

                        // If two associations share a name, the later one overwrites the earlier
                        // one here.
                        manyToManyRelationshpDictionary[relName] = associationElement;
                    }
                    

                }
                catch
                {
                    
                }
            }

            //обработка связей многие-ко-многим
            foreach (var entityTypeElement in conceptualSchemaElement.ElementsLocal("EntityType"))
            {
                var type = entityTypeElement.Attribute("BaseType");
                
                foreach (var navPropElement in entityTypeElement.ElementsLocal("NavigationProperty"))
                {
                    // Every navigation property whose relationship was stored above produces its
                    // own EntityLink, so a relationship reached from both end types yields two
                    // links.
                    string relationship = navPropElement.Attribute("Relationship").Value.Split('.').Last();
                    if (manyToManyRelationshpDictionary.ContainsKey(relationship))
                    {
                        var entityLink = new EntityLink();
                        var associationElement = manyToManyRelationshpDictionary[relationship];


                        var ends = associationElement.ElementsLocal("End");
                        var firstEnd = ends.First();
                        var secondEnd = ends.Last();
                        var end1RelationName = firstEnd.Attribute("Role").Value.Split('.').Last();
                        var end2RelationName = secondEnd.Attribute("Role").Value.Split('.').Last();
                        var endType1 = firstEnd.Attribute("Type").Value.Split('.').Last();
                        var endType2 = secondEnd.Attribute("Type").Value.Split('.').Last();
                        var multiplicity1 = firstEnd.Attribute("Multiplicity").Value;
                        var multiplicity2 = secondEnd.Attribute("Multiplicity").Value;

                        var entity1 = entityRoot.FindSubEntity(endType1) as DbEntity;
                        var entity2 = entityRoot.FindSubEntity(endType2) as DbEntity;

                        if (entity1 == null || entity2 == null)
                        {
                            continue;
                        }

                        // The link is attached to both entities before its type and ends are set;
                        // it is added to the model's list only after its condition is complete.
                        entity1.EntityLinks.Add(entityLink);
                        entity2.EntityLinks.Add(entityLink);

                        entityLink.LnkType = GetLinkType(multiplicity1, multiplicity2);
                        entityLink.Entity1 = entity1;
                        entityLink.Entity2 = entity2;
                        var condition = new EntityLink.Condition(entityLink);
                        condition.Operator = "=";

                        if (entityLink.LnkType == TableLink.LinkType.CrossApply)
                        {
                            var navigationProperty1 = conceptualSchemaElement
                                .ElementsLocal("EntityType")
                                .First(e => e.Attribute("Name").Value == endType1)
                                .ElementsLocal("NavigationProperty")
                                .First(e => e.Attribute("Relationship").Value.Split(',').Last() == relationship)
                                .Attribute("Name").Value;

                            var navigationProperty2 = conceptualSchemaElement
                                .ElementsLocal("EntityType")
                                .First(e => e.Attribute("Name").Value == endType2)
                                .ElementsLocal("NavigationProperty")
                                .First(e => e.Attribute("Relationship").Value.Split(',').Last() == relationship)
                                .Attribute("Name").Value;

                            condition.Expr1 = navigationProperty1;
                            condition.Expr2 = navigationProperty2;              
                        }
                        else
                        {
                            // The condition holds the navigation property name in Expr1 and leaves
                            // Expr2 empty.
                            var expr = navPropElement.Attribute("Name").Value;
                            condition.Expr1 = expr;
                            condition.Expr2 = "";
                        }
                        entityLink.Conditions.Add(condition);
                        
                        EntityLinks.Add(entityLink);
                    }
                }
            }

            // Runs last, because it needs the tables and the entity links built above.
            foreach (var entityLink in this.entityLinks)
            {
                CheckTableLinkByEntityLink(entityLink);
            }
        }

        private void CheckTableLinkByEntityLink(EntityLink entityLink)
        {
            // Tables are found by the entities' TableName. A new TableLink copying the entity
            // link's conditions is added only when no link exists yet between the two tables; its
            // link type is left at the TableLink default.
            var table1 = Tables.FindByName(entityLink.Entity1.TableName);
            var table2 = Tables.FindByName(entityLink.Entity2.TableName);

            if (table1 != null && table2 != null)
            {
                var tableLink = Links.FindByTables(table1, table2);
                if (tableLink == null)
                {
                    tableLink = new TableLink();
                    tableLink.Table1 = table1;
                    tableLink.Table2 = table2;
                    foreach (var entityLinkCondition in entityLink.Conditions)
                    {
                        var tableLinkCondition = new TableLink.Condition(tableLink);
                        tableLinkCondition.Expr1 = entityLinkCondition.Expr1;
                        tableLinkCondition.Expr2 = entityLinkCondition.Expr2;
                        tableLinkCondition.CondType = entityLinkCondition.CondType;
                        tableLinkCondition.Operator = entityLinkCondition.Operator;
                        tableLink.Conditions.Add(tableLinkCondition);
                    }

                    Links.Add(tableLink);

                }
            }
        }

        private static TableLink.LinkType GetLinkType(string multiplicity1, string multiplicity2)
        {
            // For example, "*" and "*" gives CrossApply, while "1" and "*" or "0..1" and "*" give
            // Inner.
            if (multiplicity1 == "*" && multiplicity2 == "*")
            {
                return TableLink.LinkType.CrossApply;
            }
            return TableLink.LinkType.Inner;
        }

        private void ProcessScalarProperty(
            XElement scalarPropertyMapping, 
            Table table, 
            XElement conceptualSchema, 
            XElement storageSchema, 
            string entitySetType, 
            Entity parent)
        {
            string propertyName = scalarPropertyMapping.Attribute("Name").Value;
            string column = scalarPropertyMapping.Attribute("ColumnName").Value;

            var attr = CreateEntityAttr() as DbEntityAttr;
            // The ID combines the parent's ID with the property name. A second mapping of the same
            // property to the same parent, for instance from several mapping fragments, is
            // ignored.
            attr.ID = Utils.ComposeKey(parent.ObjInfo.ID, propertyName);

            if (parent.Attributes.Any(a => a.ID == attr.ID))
            {
                return;            
            }

            attr.Caption = propertyName;
            attr.ObjInfo.PropertyName = Utils.ComposeKey(parent.ObjInfo.PropertyName, propertyName);
            attr.Expr = column;
            attr.Tables.Add(table);

            // The property's type is looked up in the EntityType or ComplexType named
            // entitySetType. If no definition is found, the attribute keeps its default data type.
            var typeElement = conceptualSchema.Elements().Where(e => (e.Name.LocalName == "EntityType" || e.Name.LocalName == "ComplexType") && e.Attribute("Name").Value == entitySetType).Elements().Where(
                    e => e.Name.LocalName == "Property" && e.Attribute("Name").Value == propertyName).FirstOrDefault();
            if (typeElement != null)
            {
                string edmxType = typeElement.Attribute("Type").Value;
                attr.DataType = DbUtils.EdmxTypeToDataType(edmxType);
            }

            attr.FillOperatorsWithDefaults(this);

            parent.Attributes.Add(attr);
        }

        private void ProcessComplexProperty(XElement complextProperty, Table table, XElement conceptualSchema, XElement storageSchema, string setType, Entity parent)
        {
            // Creates a sub-entity for a complex property and fills it recursively. A property
            // with no definition in the schema throws, and because LoadFromEdmx does not catch
            // this, the whole load stops.
            string entityName = complextProperty.Attribute("Name").Value;

            var propertyDefinition = conceptualSchema.Elements().Where(e => (e.Name.LocalName == "EntityType" || e.Name.LocalName == "ComplexType") && e.Attribute("Name").Value == setType).Elements().Where(
                e => e.Name.LocalName == "Property" && e.Attribute("Name").Value == entityName).FirstOrDefault();

            if (propertyDefinition == null)
            {
                throw new ArgumentNullException("Can't find definition for attribute " + entityName);
            }

           
            // The complex type name, with its alias rewritten to the namespace, becomes the
            // entitySetType for nested properties, so their definitions are looked up in that
            // complex type.
            string typeValue = propertyDefinition.Attribute("Type").Value.Replace(conceptualSchemaAlias + ".", conceptualSchemaNamespace + ".");
            string entityType = typeValue.Split('.').Last();



            Entity entity = CreateEntity();
            entity.Name = entityName;
            entity.ObjInfo.DbSetName = parent.ObjInfo.DbSetName;
            // Property paths are chained: under entity "Customer", complex property "Address" gets
            // ComposeKey("Customer", "Address"), and a nested scalar "City" gets ComposeKey of
            // that result and "City".
            entity.ObjInfo.PropertyName = parent.ObjInfo.PropertyName != null
                                            ? Utils.ComposeKey(parent.ObjInfo.PropertyName, entityName)
                                            : entityName;
            entity.ObjInfo.ID = Utils.ComposeKey(parent.ObjInfo.ID, entityName); 

           

            var scalarProperties = complextProperty.ElementsLocal("ScalarProperty");

            if (scalarProperties != null)
            {
                foreach (var scalarProperty in scalarProperties)
                {
                    ProcessScalarProperty(scalarProperty, table, conceptualSchema, storageSchema, entityType, entity);
                }
            }

            var complexProperties = complextProperty.ElementsLocal("ComplexProperty");

            if (complexProperties != null)
            {
                foreach (var complexProp in complexProperties)
                {
                    ProcessComplexProperty(complexProp, table, conceptualSchema, storageSchema, entityType, entity);
                }
            }


            // The sub-entity is added to its parent only after all its nested properties have been
            // processed.
            parent.SubEntities.Add(entity);



        }

        public void LoadFromEdmx(string edmxFile)
        {
            // Loads the whole file into memory and hands it to the XDocument overload.
            LoadFromEdmx(XDocument.Load(edmxFile));
        }

        private void LoadEntitiesFromEdmxReader(XmlReader reader)
        {

            // A streaming reader that reads element by element until the ConceptualModels end tag.
            // Each EntityType becomes an entity, each EntitySet becomes a table named after the
            // set, and each Association becomes one Inner table link.
            while (reader.Read())
            {
                
                if (Utils.TextEq(reader.Name, "EntityType"))
                {
                    Entity entity = CreateEntity();

                    entityRoot.SubEntities.Add(entity);

                    entity.LoadFromXmlReader(reader);
                }
                else if (Utils.TextEq(reader.Name, "EntityContainer"))
                {
                    // Stores the container name with a trailing dot, the same form that
                    // LoadFromEdmx stores.
                    while (reader.MoveToNextAttribute())
                    {
                        if (Utils.TextEq(reader.Name, "Name"))
                        {
                            this.entityContainerName = reader.Value + ".";
                        }
                    }
                }

                else if (Utils.TextEq(reader.Name, "EntitySet"))
                {
                    DbTable t = new DbTable();
                    string tableName = string.Empty;
                    string entityType = string.Empty;
                    while (reader.MoveToNextAttribute())
                    {
                        if (Utils.TextEq(reader.Name, "Name"))
                        {
                            t.Name = reader.Value;
                            tableName = reader.Value;
                        }
                        else if (Utils.TextEq(reader.Name, "EntityType"))
                        {
                            string[] s = reader.Value.Split('.');
                            entityType = s[s.Length - 1];
                        }
                    }

                    this.EntitySetNameType.Add(entityType, tableName);

                    tables.Add(t);

                }
                else if (Utils.TextEq(reader.Name, "Association") )
                {
                    // The End elements fill roles, mapping each role name to its short type name.
                    // Principal and Dependent then resolve their Role to a table through roles and
                    // EntitySetNameType, so the End elements must come before them.
                    Dictionary<string, string> roles = new Dictionary<string, string>();
                    TableLink link = new TableLink();
                    TableLink.Condition cond = new TableLink.Condition(link);
                    while (reader.Read())
                    {
                        if (Utils.TextEq(reader.Name, "End"))
                        {
                            string role = string.Empty;
                            string type = string.Empty;
                            while (reader.MoveToNextAttribute())
                            {
                                if (Utils.TextEq(reader.Name, "Role"))
                                {
                                    role = reader.Value;
                                }
                                else if (Utils.TextEq(reader.Name, "Type"))
                                {
                                    string[] s = reader.Value.Split('.');
                                    type = s[s.Length - 1];
                                }
                            }
                            roles.Add(role, type);
                        }
                        else if (Utils.TextEq(reader.Name, "Principal"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (Utils.TextEq(reader.Name, "Role"))
                                {
                                    string type = roles[reader.Value];
                                    string tableName = EntitySetNameType[type];
                                    link.Table1 = Tables.FindByName(tableName);
                                }
                            }

                            while (reader.Read())
                            {
                                if (Utils.TextEq(reader.Name, "PropertyRef"))
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (Utils.TextEq(reader.Name, "Name"))
                                        {
                                            // Only one condition is built per association, so if
                                            // several PropertyRef elements are present, the last
                                            // name read is kept.
                                            cond.Expr1 = reader.Value;
                                        }
                                    }
                                }
                                else if (Utils.TextEq(reader.Name, "Principal") && reader.NodeType == XmlNodeType.EndElement)
                                {
                                    break;
                                }
                            }


                        }
                        else if (Utils.TextEq(reader.Name, "Dependent"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (Utils.TextEq(reader.Name, "Role"))
                                {
                                    string type = roles[reader.Value];
                                    string tableName = EntitySetNameType[type];
                                    link.Table2 = Tables.FindByName(tableName);
                                }
                            }

                            while (reader.Read())
                            {
                                if (Utils.TextEq(reader.Name, "PropertyRef"))
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (Utils.TextEq(reader.Name, "Name"))
                                        {
                                            cond.Expr2 = reader.Value;
                                        }
                                    }
                                }
                                else if (Utils.TextEq(reader.Name, "Dependent") && reader.NodeType == XmlNodeType.EndElement)
                                {
                                    break;
                                }
                            }


                        }
                        else if (Utils.TextEq(reader.Name, "Association") && reader.NodeType == XmlNodeType.EndElement)
                        {
                            break;
                        }
                    }

                    cond.Operator = "=";
                    link.Conditions.Add(cond);
                    link.LnkType = TableLink.LinkType.Inner;
                    Links.Add(link);

                }
                else if (Utils.TextEq(reader.Name, "edmx:ConceptualModels") && reader.NodeType == XmlNodeType.EndElement)
                {
                    return;
                }
            }

        }

        private void LoadDbParamsFromXmlReader(XmlReader reader)
        {
            // An empty element leaves the parameters unchanged. Otherwise child elements are read
            // until the first end tag, and child names other than the five listed are ignored.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "ConnectionString"))
                        {
                            DbParams.ConnectionString = Utils.GetElementContentAsString(reader);
                        }
                        else if (Utils.TextEq(reader.Name, "LoginPrompt"))
                        {
                            // LoginPrompt becomes true only when the element text matches "true".
                            DbParams.LoginPrompt = Utils.TextEq(Utils.GetElementContentAsString(reader), "true");
                        }
                        else if (Utils.TextEq(reader.Name, "GateClass"))
                        {
                            DbParams.GateClass = Utils.GetElementContentAsString(reader);
                        }
                        else if (Utils.TextEq(reader.Name, "SqlDialect"))
                        {
                            DbParams["SqlDialect"] = Utils.GetElementContentAsString(reader);
                        }
                        else if (Utils.TextEq(reader.Name, "SqlSyntax"))
                        {
                            DbParams["SqlSyntax"] = Utils.GetElementContentAsString(reader);
                        }

                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        return;
                    }
                }
            } 
        }

        private void LoadTablesFromXmlReader(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "Table"))
                        {
                            LoadTableFromXmlReader(reader);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        return;
                    }
                }
            }
        }

        private void LoadTableFromXmlReader(XmlReader reader)
        {
            // The class attribute chooses the concrete Table type, and that table then reads its
            // own content.
            string className = reader.GetAttribute("class");
            Table t = Table.CreateByClass(className);
            t.LoadFromXmlReader(reader);
            Tables.Add(t);
        }

        private void LoadLinksFromXmlReader(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "link"))
                        {
                            LoadLinkFromXmlReader(reader);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        return;
                    }
                }
            }
        }

        private void LoadLinkFromXmlReader(XmlReader reader)
        {
            TableLink l = new TableLink();
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name,"table1"))
                {
                    // Tables are resolved by alias, so they must be loaded before links. An
                    // unknown alias throws DataModel.Error and stops the load.
                    l.Table1 = Tables.FindByAlias(reader.Value);
                    if (l.Table1 == null)
                    {
                        throw new DataModel.Error("Can't find table: "+ reader.Value);
                    }
                } 
                else if (Utils.TextEq(reader.Name, "table2"))
                {
                    l.Table2 = Tables.FindByAlias(reader.Value);
                    if (l.Table2 == null)
                    {
                        throw new DataModel.Error("Can't find table: " + reader.Value);
                    }
                }
                else if (Utils.TextEq(reader.Name, "type"))
                {
                     l.LnkType = TableLink.StrToLinkType(reader.Value);
                }
                else if (Utils.TextEq(reader.Name, "QF"))
                {
                    // bool.Parse throws a FormatException for any text other than a boolean such
                    // as "True" or "false".
                    l.QuoteFields = bool.Parse(reader.Value);
                }
                else if (Utils.TextEq(reader.Name, "condExpr") || Utils.TextEq(reader.Name, "conditionExpr"))
                {
                    // Both attribute names are accepted on reading, while SaveLinksNode writes
                    // only "condExpr".
                    l.ConditionExpr = reader.Value;
                }                
            }

               // Moves the reader from the last attribute back to the element, so that
               // IsEmptyElement and the reads of child nodes apply to the link element.
               reader.MoveToElement();
               
               
               if (!reader.IsEmptyElement)
               {
                   while (reader.Read())
                   {
                       if (reader.NodeType == XmlNodeType.Element)
                       {
                           if (Utils.TextEq(reader.Name, "Condition"))
                           {
                               TableLink.Condition c = new TableLink.Condition(l);
                               // A condition's type, both expressions and its operator come from
                               // attributes; any attribute that is not present keeps the Condition
                               // default.
                               while (reader.MoveToNextAttribute())
                               {
                                   if (Utils.TextEq(reader.Name, "type"))
                                   {
                                       c.CondType = TableLink.Condition.StrToLinkCondType(reader.Value);
                                   }
                                   else if (Utils.TextEq(reader.Name, "expr1"))
                                   {
                                       c.Expr1 = reader.Value;
                                   }
                                   else if (Utils.TextEq(reader.Name, "expr2"))
                                   {
                                       c.Expr2 = reader.Value;
                                   }
                                   else if (Utils.TextEq(reader.Name, "op"))
                                   {
                                       c.Operator = reader.Value;
                                   }
                               }
                               l.Conditions.Add(c);
                           }
                       }
                       else if (reader.NodeType == XmlNodeType.EndElement)
                       {
                           break;
                       }
                   }
               }

               // The link is added even when it has no conditions.
               Links.Add(l);

        }
        
        public override Operator CreateOperator()
        {
            return new DbOperator(this);
        }
        public override EntityAttr CreateEntityAttr()
        {
            return new DbEntityAttr();
        }
        public override Entity CreateEntity()
        {
            return new DbEntity();
        }

        public override Operator CreateNullOperator()
        {
            // Operator for unrecognised conditions; its caption and display format come from the
            // Texts resources.
            return CreateOperator("NullOperator", Texts.Get("opNullOperatorCaption"), "{expr1} unrecognized {expr2}", Texts.Get("opNullOperatorFormat"));
        }

        public override Operator CreateOperator(string id, string caption, string expr, string format)
        {
           return new DbOperator(this, id, caption, expr, format);
        }
        
        protected override void SaveAttributes(XmlWriter writer, RWOptions options)
        {
            base.SaveAttributes(writer, options);
            // primaryTable is written only when it is set, and LoadOneModelAtrributeFromXmlReader
            // reads it back.
            if (!string.IsNullOrEmpty(PrimaryTableName))
            {
                writer.WriteAttributeString("primaryTable", PrimaryTableName);
            }
        }

        protected void SaveDbParamsNode(XmlWriter writer)
        {
            writer.WriteStartElement("DBParams");
            // Each parameter's name becomes an element name, but LoadDbParamsFromXmlReader reads
            // back only ConnectionString, LoginPrompt, GateClass, SqlDialect and SqlSyntax.
            foreach (DbParam param in DbParams)
            {
                writer.WriteElementString(param.Name, param.Value);
            }
            writer.WriteEndElement();

        }

        protected void SaveTablesNode(XmlWriter writer)
        {
            writer.WriteStartElement("Tables");
            foreach (Table t in Tables)
            {
                t.SaveToXmlWriter(writer);
            }
            writer.WriteEndElement();
        }
        protected void SaveLinksNode(XmlWriter writer)
        {
            writer.WriteStartElement("Links");
            foreach (TableLink l in Links)
            {
                writer.WriteStartElement("Link");
                // Tables are written by alias, which is what LoadLinkFromXmlReader resolves; the
                // type is written with ToString and read back by TableLink.StrToLinkType.
                writer.WriteAttributeString("table1", l.Table1.Alias);
                writer.WriteAttributeString("table2", l.Table2.Alias);
                writer.WriteAttributeString("type", l.LnkType.ToString());
                writer.WriteAttributeString("QF", l.QuoteFields.ToString());
                if (!string.IsNullOrEmpty(l.ConditionExpr))
                {
                    writer.WriteAttributeString("condExpr", l.ConditionExpr);
                }
                foreach (TableLink.Condition c in l.Conditions)
                {
                    writer.WriteStartElement("Condition");
                    writer.WriteAttributeString("type", TableLink.Condition.LinkCondTypeToStr(c.CondType));
                    writer.WriteAttributeString("expr1", c.Expr1);
                    writer.WriteAttributeString("expr2", c.Expr2);
                    writer.WriteAttributeString("op", c.Operator);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        protected override void SaveNodes(XmlWriter writer, RWOptions options)
        {
            // Tables are written before Links because the link reader resolves aliases against
            // tables that are already loaded and throws on unknown ones. The container name comes
            // last and only when it is set.
            if (StoreDbParams && ((options & RWOptions.DbParams) == RWOptions.DbParams))
            {
                SaveDbParamsNode(writer);
            }
            if ((options & RWOptions.Tables) == RWOptions.Tables)
            {
                SaveTablesNode(writer);
         
                SaveLinksNode(writer);
            }
            base.SaveNodes(writer, options);
            if (!string.IsNullOrEmpty(entityContainerName))
            {
                writer.WriteElementString("EntityContainerName", this.entityContainerName);
            }
        }

        public override void Clear()
        {
            base.Clear();
            // Removes tables, table links and entity links after the base model has cleared its
            // own state.
            Tables.Clear();
            Links.Clear();
            entityLinks.Clear();
        }

        #region ============ Properties ============

        public string PrimaryTableName { get; set; }
        
        public object DbContext
        {
            // Exposes the base model's ContextObject under this name.
            get { return this.ContextObject; }
            set { this.ContextObject = value; }
        }

        public string EntityContainerName
        {
            get { return entityContainerName; }
            set { entityContainerName = value; }
        }

        internal void ResetEntityContainer()
        {
            // Null counts as empty in OnModelChanged and SaveNodes, so the list operators and the
            // EntityContainerName element are dropped.
            this.entityContainerName = null;
        }


        public bool IsLoadedFromDbContext
        {
            get { return isLoadedFromDbContext; }
            set { isLoadedFromDbContext = value; }
        }

        #endregion

        protected override EntityAttr CreateNullAttribute()
        {
            return new DbEntityAttr();
        }

        // begin Selecting default Criterion ===============================

        public override EntityAttr GetDefaultUICAttribute()
        {
            // Searches depth-first from the root: an entity's own attributes are checked in order
            // before any of its sub-entities, and null is returned when no attribute has
            // UseInConditions set.
            return GetUICAttributeFromEntity(this.entityRoot);
        }

        private DbEntityAttr GetUICAttributeFromEntity(Entity entity)
        {
            // The foreach casts each attribute to DbEntityAttr, so an attribute of any other type
            // throws InvalidCastException.
            foreach (DbEntityAttr attr in entity.Attributes)
            {
                if (attr.UseInConditions)
                {
                    return attr;
                }
            }
            foreach (Entity entity1 in entity.SubEntities)
            {
                DbEntityAttr result = this.GetUICAttributeFromEntity(entity1);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        
        // end

        private void AddIntoListUnique(List<string> list, string newItem)
        {
            // The comparison ignores case, so when "Orders.Id" and "ORDERS.ID" both appear, only
            // the first spelling is kept.
            foreach (string item in list)
            {
                if (string.Compare(item, newItem, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }
            }
            list.Add(newItem);
        }

        public List<string> ExcludeFieldsFromExpr(string expr)
        {
            // Collects qualified field references whose prefix is a known table alias or name. For
            // example, "Orders.Total + 1" first stores "Orders" as the prefix; the "." matches the
            // table and moves the quoted form "Orders." into curBuf; "Total" completes
            // "Orders.Total", which is added; and the Other token "+" resets the state.
            List<string> Result = new List<string>();
            Result.Clear();
            StringBuilder curBuf = new StringBuilder();
            StringBuilder tablePref = new StringBuilder();
            StringBuilder wellExpr = new StringBuilder();
            StringTokenizer Toker = new StringTokenizer(expr);
            Toker.ProcessAIdents = true;
            Table foundTbl = null;
            string str = Toker.FirstToken();
            while (str != null)
            {
                StringTokenizer.TokenType tt = Toker.TokType;
                // A "." after a prefix that matches no table is ignored, and the prefix stays
                // until the next identifier or Other token replaces or clears it.
                if ((str == ".") && (tablePref.Length > 0))
                {
                    foundTbl = Tables.FindByAlias(tablePref.ToString());
                    if (foundTbl == null)
                    {
                        foundTbl = this.tables.FindByName(tablePref.ToString());
                    }
                    if (foundTbl != null)
                    {
                        curBuf.Append(wellExpr + ".");
                        tablePref.Length = 0;
                        wellExpr.Length = 0;
                    }
                }
                else if ((tt == StringTokenizer.TokenType.QIdent) ||
                            (tt == StringTokenizer.TokenType.QString) ||
                            (tt == StringTokenizer.TokenType.AIdent))
                {
                    // An identifier after a matched prefix finishes the reference. Otherwise the
                    // identifier becomes the new candidate prefix, with its plain text used for
                    // lookup and its full token kept for output.
                    if (curBuf.Length > 0)
                    {
                        curBuf.Append(Toker.FullToken);
                        AddIntoListUnique(Result, curBuf.ToString());
                        curBuf.Length = 0;
                    }
                    else
                    {
                        tablePref.Length = 0;
                        wellExpr.Length = 0;
                        tablePref.Append(str);
                        wellExpr.Append(Toker.FullToken);
                    }
                }
                else if (tt == StringTokenizer.TokenType.Other)
                {
                    // An Other token right after a matched prefix adds the bare prefix, such as
                    // "Orders.", and then both buffers are reset.
                    if (curBuf.Length > 0)
                    {
                        AddIntoListUnique(Result, curBuf.ToString());
                        curBuf.Length = 0;
                    }
                    tablePref.Length = 0;
                    wellExpr.Length = 0;
                }
                str = Toker.NextToken();
            }
            return Result;
        }

        public virtual void AutoLinking(DbGate dbGate)
        {
            // The number of table pairs the loop counts: 5 tables give 10 pairs.
            int max = (Tables.Count * (Tables.Count - 1)) / 2;
            int pos = 0;

            // Progress runs from 0 to 100 as a percentage. With fewer than two tables neither loop
            // runs, so max is never used as a divisor.
            SetProgressMinMax(0, 100);
            SetProgress(0);

            for (int i = 0; i < Tables.Count-1; i++)
            {
                if (Tables[i] is DbTable)
                {
                    DbTable t1 = (DbTable)Tables[i];
                    DbFieldInfoList fields1 = dbGate.GetFields(t1.DBName, t1.SchemaName, t1.Name);
                    for (int j = i + 1; j < Tables.Count; j++)
                    {
                        pos++;
                        // pos counts every pair, including pairs with a table that is not a
                        // DbTable; with 10 pairs, the third one reports 30.
                        SetProgress((int)(((double)pos / max) * 100));

                        if (Tables[j] is DbTable)
                        {
                            DbTable t2 = (DbTable)Tables[j];
                            // Pairs that already have a link are skipped, so links that exist or
                            // were added earlier in this run are not duplicated.
                            TableLink l = Links.FindByTables(t1, t2);
                            if (l == null)
                            {
                                bool found = false;
                                // The fields of t1 are fetched once for each i, but the fields of
                                // t2 are fetched again for every pair that has no link.
                                DbFieldInfoList fields2 = dbGate.GetFields(t2.DBName, t2.SchemaName, t2.Name);
                                foreach (DbFieldInfo fld1 in fields1)
                                {
                                    foreach (DbFieldInfo fld2 in fields2)
                                    {
                                        // Only fld1 has to pass the type and size check; fld2 only
                                        // needs a similar type and the same name ignoring case.
                                        // For example, Orders.CustomerId (Integer) and
                                        // Customers.customerid (Long) produce a FieldField "="
                                        // link, and the first match ends the search for that pair.
                                        if (    CouldBeALinkingField(fld1) &&
                                                AreSimilarTypes(fld1.FieldType, fld2.FieldType) && 
                                                string.Compare(fld1.Name, fld2.Name, StringComparison.OrdinalIgnoreCase) == 0
                                           )
                                        {
                                            l = new TableLink();
                                            l.Table1 = t1;
                                            l.Table2 = t2;
                                            l.AddCondition(LinkCondType.FieldField, fld1.Name, fld2.Name, "=");
                                            Links.Add(l);
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        private bool CouldBeALinkingField(DbFieldInfo fld)
        {
            // For example, a String field of size 36 qualifies, while a size of 40 or more does
            // not.
            return LinkDataTypes.Contains(fld.FieldType) && fld.Size < 40;
        }

        private bool AreSimilarTypes(DataType dt1, DataType dt2)
        {
            // Types match when they are equal, or when both are in IntDataTypes, so Integer and
            // Float count as similar but String and Integer do not.
            return dt1 == dt2 || (IntDataTypes.Contains(dt1) && IntDataTypes.Contains(dt2));
        }


    }
}
