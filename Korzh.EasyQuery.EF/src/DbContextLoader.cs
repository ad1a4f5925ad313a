/*
 * Builds an EasyQuery DbModel from an Entity Framework context class by reflection. Each DbSet,
 * IDbSet or ObjectSet property becomes an entity and a table, its simple properties become
 * attributes, and its relationships become left-join table links. LoadFromDBContext(Type, options)
 * clears the model and runs three passes in a fixed order. ProcessSimpleFields fills the per-type
 * lookup dictionaries and collects complex types and navigation properties.
 * ProcessForeignKeysAndComplexTypes links id-named scalar properties and expands complex types,
 * and ProcessNavigationProperties links the navigation properties still left. The other overload
 * exports the context's EDMX and hands it to the model instead.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.Objects.DataClasses;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

using Korzh.EasyQuery.Db;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure;

namespace Korzh.EasyQuery.EF
{
    /// <summary>
    /// Flag values combine bitwise and are tested with mask comparisons, so options can be OR-ed
    /// together.
    /// </summary>
    [Flags]
    public enum DbContextOptions
    {
        Default = 0x0,
        /// <summary>
        /// When set, complex-type properties become attributes of the root entity with captions
        /// prefixed by the path name; otherwise each complex property gets its own sub-entity.
        /// </summary>
        IncludeComplexTypesInParentEntity = 0x1,
        /// <summary>
        /// When set, key attributes are usable in conditions, result and sorting; when clear, all
        /// three flags are false for them.
        /// </summary>
        DisplayAttributesForPrimaryKeys = 0x2
    }
	
    public class DbContextLoader
    {
        private Db.DbModel model = null;
        
        private Type contextType;
        private DbContextOptions dbContextOptions;

        /// <summary>
        /// Target entity for complex-type attributes under IncludeComplexTypesInParentEntity: reset
        /// to null before each top-level complex property and set by the first recursive call, so
        /// nested complex types feed the same entity.
        /// </summary>
        private Entity rootComplexTypeEntity;

        /// <summary>
        /// Writes the context's EDMX into memory and parses it back as an XDocument.
        /// </summary>
        static XDocument GetEdmx(DbContext db)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings { Indent = true }))
                {
                    EdmxWriter.WriteEdmx(db, xmlWriter);
                }
                // The writer was disposed above, which flushes it; rewinding is required so Load
                // reads from the start of the stream rather than the end.
                memoryStream.Position = 0;
                return XDocument.Load(memoryStream);
            }
        }

        /// <param name="context">DbContext object, for example MyCompanyDbContext context = new MyCompanyDbContext()</param>
        public void LoadFromDBContext(DbContext context) {
            XDocument edmx = GetEdmx(context);
            model.LoadFromEdmx(edmx);
            // This local hides the field of the same name, so this overload leaves the field and
            // the lookup dictionaries unchanged.
            Type contextType = context.GetType();
            model.ContextObject = context;
            model.LoadFromContext(contextType);
        }

        public DbContextLoader(Db.DbModel model)  {
            this.model = model;
        }

        #region LoadFromDBContext

        /// <summary>
        /// Keyed by each entity CLR type found on the context; its key set decides which types
        /// later passes treat as entities.
        /// </summary>
        private Dictionary<Type, DbTable> tableForType = new Dictionary<Type, DbTable>();
        /// <summary>
        /// Holds one key property name per type; with several key properties the last one seen
        /// wins.
        /// </summary>
        private Dictionary<Type, string> primaryKeyPropertyForType = new Dictionary<Type, string>();
        /// <summary>
        /// Every table created in ProcessSimpleFields gets an entry, possibly empty, sorted before
        /// it is stored.
        /// </summary>
        private Dictionary<DbTable, CompositeKey> compositeKeyForTable = new Dictionary<DbTable, CompositeKey>();
        /// <summary>
        /// Starts with entity types and gains complex types during complex-type recursion.
        /// </summary>
        private Dictionary<Type, Entity> entityForType = new Dictionary<Type, Entity>();

        /// <summary>
        /// Property types judged complex, added once per occurrence, so a type can appear more than
        /// once.
        /// </summary>
        private List<Type> complexTypes = new List<Type>();
        /// <summary>
        /// Non-simple, non-complex properties, collections included;
        /// ProcessForeignKeysAndComplexTypes removes the ones it has already linked.
        /// </summary>
        private List<PropertyInfo> navigationProperties = new List<PropertyInfo>();

        /// <summary>
        /// Maps entity types and complex types to the table whose columns hold their values; nested
        /// complex types inherit their parent's table.
        /// </summary>
        private Dictionary<Type, DbTable> tableForComplexType = new Dictionary<Type, DbTable>();

        public void LoadFromDBContext(Type context) {
            LoadFromDBContext(context, DbContextOptions.Default);
        }

        public void LoadFromDBContext(Type context, DbContextOptions options) {
            this.contextType = context;
            // For a context class ShopContext this gives "ShopContext.".
            model.EntityContainerName = context.Name + ".";
            model.IsLoadedFromDbContext = true;
            this.dbContextOptions = options;

            // The model is cleared before default operators are added, so attributes filled
            // afterwards see those operators.
            model.Clear();
            model.AddDefaultOperators();

            // Order matters: the later passes read the tables, keys and lists filled here, and
            // navigation links must come after foreign-key matching removes handled properties.
            ProcessSimpleFields(options);
            ProcessForeignKeysAndComplexTypes();
            ProcessNavigationProperties();
        }

        /// <summary>
        /// Throws if the table was never registered; otherwise returns the column of the first
        /// entry of the sorted key, or null for a keyless table.
        /// </summary>
        private string GetPrimaryKeyForTable(DbTable table) {
            CompositeKey key = compositeKeyForTable[table];
            if (key.Count > 0)
                // Take the first part of the key only for using with foreign keys
                return key[0].ColumnName;
            else
                return null;
        }

        private void ProcessSimpleFields(DbContextOptions options) {
            // Only generic property types qualify; an ObjectSet from any assembly also matches
            // through its type name "ObjectSet`1".
            var dbSetProperties = from p in contextType.GetProperties()
                                  where p.PropertyType.IsGenericType && (p.PropertyType.GetGenericTypeDefinition() == typeof(System.Data.Entity.DbSet<>) || p.PropertyType.GetGenericTypeDefinition() == typeof(System.Data.Objects.ObjectSet<>) || p.PropertyType.Name == "ObjectSet`1" || p.PropertyType.GetGenericTypeDefinition() == typeof(System.Data.Entity.IDbSet<>)) 
                                  select p;
            // All entity types become graph vertices before any property is examined, so the
            // vertex check below also finds types whose set is declared later.
            foreach (var propertyInfo in dbSetProperties)
                model.EntityGraph.AddVertex(propertyInfo.PropertyType.GetGenericArguments()[0]);
            foreach (var propertyInfo in dbSetProperties)
            {
                Type businessObjectType = propertyInfo.PropertyType.GetGenericArguments()[0];
                Entity mainEntity = model.CreateEntity();
                mainEntity.ObjInfo.ObjType = businessObjectType;
                mainEntity.Name = Utils.GetTypeDisplayName(businessObjectType);
                mainEntity.ObjInfo.ID = businessObjectType.Name;

                // The Table attribute name wins; otherwise the context's property name is the
                // table name, while the alias is always the CLR type name.
                string tableName = GetTableName(businessObjectType);
                if (tableName == null) tableName = propertyInfo.Name;
                var mainTable = new DbTable()
                {
                    Name = tableName,
                    Alias = businessObjectType.Name,
                };
                // These keys record the EF property and context names on the table for later
                // lookup.
                mainTable.Info["efPropName"] = propertyInfo.Name;
                mainTable.Info["efContextName"] = contextType.Name;

                var compositeKey = new CompositeKey();

                var propertyInfoCollection = from p in businessObjectType.GetProperties()
                                             where !p.HasAttribute(typeof(NotMappedAttribute))
                                             select p;

                foreach (var subPropertyInfo in propertyInfoCollection)
                {
                    

                    // Complex types are only recorded here and expanded later; simple types become
                    // attributes; anything else is treated as a navigation candidate.
                    if (subPropertyInfo.PropertyType.IsComplexType())
                    {
                        complexTypes.Add(subPropertyInfo.PropertyType);
                        tableForComplexType[businessObjectType] = mainTable;
                    }
                    else if (Utils.IsSimpleType(subPropertyInfo.PropertyType))
                    {
                        DbEntityAttr entityAttr = model.CreateEntityAttr() as DbEntityAttr;
                        // IDs join type and property name, e.g. "Order" + "Total" gives
                        // "OrderTotal".
                        entityAttr.ID = mainEntity.ObjInfo.ID + subPropertyInfo.Name; 
                        entityAttr.Caption = Utils.GetPropertyDisplayName(subPropertyInfo);
                        string colName = GetColumnName(subPropertyInfo);
                        entityAttr.Expr = colName;
                        entityAttr.Tables.Add(mainTable);
                        entityAttr.ObjInfo.ObjType = subPropertyInfo.PropertyType;
                        entityAttr.DataType = Utils.GetDataTypeBySystemType(subPropertyInfo.PropertyType);

                        entityAttr.FillOperatorsWithDefaults(model);

                        entityAttr.ObjInfo.ColumnName = colName;
                        entityAttr.ObjInfo.PropertyName = string.Format("{0}.{1}", businessObjectType.Name, subPropertyInfo.Name);
                        entityAttr.ObjInfo.PropInfo = subPropertyInfo;

                        mainEntity.Attributes.Add(entityAttr);


                        // A property counts as key if it has [Key], is named "id" or TypeName+"id"
                        // ignoring case, or is marked as an ObjectContext key; each match adds a
                        // key column, so a type with both Id and OrderId gets a two-part key.
                        if (subPropertyInfo.HasAttribute(typeof(KeyAttribute)) || subPropertyInfo.Name.EqualsCaseInsensitive("id") || 
                            subPropertyInfo.Name.EqualsCaseInsensitive(businessObjectType.Name + "id") || IsObjectContextKey(subPropertyInfo))
                        {
                            // One boolean from the option mask is assigned to all three usage
                            // flags.
                            entityAttr.UseInConditions = entityAttr.UseInResult = entityAttr.UseInSorting = (options &
                                DbContextOptions.DisplayAttributesForPrimaryKeys) == DbContextOptions.DisplayAttributesForPrimaryKeys;
                            primaryKeyPropertyForType[businessObjectType] = subPropertyInfo.Name;
                            ColumnAttribute colAttr = Attribute.GetCustomAttribute(subPropertyInfo, typeof(ColumnAttribute)) as ColumnAttribute;
                            // Without a Column attribute the key part gets order 0.
                            int colOrder = colAttr == null ? 0 : colAttr.Order;
                            compositeKey.Add(new KeyColumn(colName, subPropertyInfo.Name, colOrder));
                        }

                    }
                    else
                    {
                        // Only properties typed as another entity get graph edges in both
                        // directions and join info; the property is queued as a navigation
                        // property either way.
                        if (model.EntityGraph.ContainsVertex(subPropertyInfo.PropertyType))
                        {
                            model.EntityGraph.AddEdge(subPropertyInfo.PropertyType, businessObjectType);
                            model.EntityGraph.AddEdge(businessObjectType, subPropertyInfo.PropertyType);

                            model.UpdateEntityJoinInfo(businessObjectType, subPropertyInfo.PropertyType, null, subPropertyInfo.Name);
                        }
                        navigationProperties.Add(subPropertyInfo);
                    }
                }
                // Sorting here makes index 0 the first key part used by GetPrimaryKeyForTable and
                // the composite-key loops.
                compositeKey.Sort();
                compositeKeyForTable[mainTable] = compositeKey;

                model.EntityRoot.SubEntities.Add(mainEntity);
                model.Tables.Add(mainTable);
                entityForType[businessObjectType] = mainEntity;
                // The same table is registered for the type as both entity table and owner of its
                // complex-type columns.
                tableForType[businessObjectType] = tableForComplexType[businessObjectType] = mainTable;
            }
        }

        /// <summary>
        /// ObjectContext-generated classes flag key properties with EdmScalarPropertyAttribute
        /// rather than [Key].
        /// </summary>
        private bool IsObjectContextKey(PropertyInfo pi) {
            var attr = Attribute.GetCustomAttribute(pi, typeof(EdmScalarPropertyAttribute)) as EdmScalarPropertyAttribute;
            return attr != null && attr.EntityKeyProperty;
        }

        /// <summary>
        /// Returns the dictionary's live key collection, so it reflects whatever the loader has
        /// registered so far.
        /// </summary>
        public IEnumerable<Type> DbSetTypes
        {
            get
            {
                return tableForType.Keys;
            }
        }

        /// <summary>
        /// Same filter ProcessNavigationProperties uses: reference properties whose type is an
        /// entity other than the declaring type; evaluated lazily, so properties already removed
        /// are not returned.
        /// </summary>
        public IEnumerable<PropertyInfo> NavigationProperties
        {
            get { 
                return from p in navigationProperties
                       where tableForType.Keys.Contains(p.PropertyType) && p.PropertyType != p.DeclaringType
                       select p;
            }
        }

        /// <summary>
        /// Creates a left-join link from the declaring type's table to the target type's table for
        /// each remaining navigation property.
        /// </summary>
        private void ProcessNavigationProperties()
        {
            var navProperties = from p in navigationProperties
                                where tableForType.Keys.Contains(p.PropertyType) && p.PropertyType != p.DeclaringType
                                select p;

            foreach (var propertyInfo in navProperties)
            {
                // Any exception while building a link is swallowed, so that property simply
                // produces no link.
                try
                {
                    DbTable t1, t2;
                    // A declaring type that is not itself a DbSet type, such as a base class, has
                    // no table and is skipped.
                    if (!tableForType.TryGetValue(propertyInfo.DeclaringType, out t1) || !tableForType.TryGetValue(propertyInfo.PropertyType, out t2))
                        continue;

                    string tk2 = GetPrimaryKeyForTable(t2);
                    // A target table with no key columns cannot be joined and is skipped.
                    if (tk2 == null)
                        continue;

                    TableLink link = new TableLink();
                    link.Table1 = t1;
                    link.Table2 = t2;
                    link.LnkType = TableLink.LinkType.Left;

                    ForeignKeyAttribute fkAttr = Attribute.GetCustomAttribute(propertyInfo, typeof(ForeignKeyAttribute)) as ForeignKeyAttribute;
                    if (fkAttr != null) {
                        // The attribute name may list several properties separated by commas, one
                        // per key part.
                        string[] keys = fkAttr.Name.Split(',');
                        int fkCount = keys.Length;
                        int tk2Count = compositeKeyForTable[t2].Count;
                        // Single column on both sides: use the foreign-key column, or fall back to
                        // the conventional NavProp_KeyProp name, e.g. "Customer_Id", flagged as
                        // "navprop".
                        if(fkCount == 1 && tk2Count == 1) {
                            // Simple join foreign key
                            var condition = new TableLink.Condition(link);
                            condition.CondType = LinkCondType.FieldField;

                            string expr1 = GetForeignKey(propertyInfo);
                            if (expr1 == null)
                            {
                                expr1 = propertyInfo.Name + "_" + primaryKeyPropertyForType[propertyInfo.PropertyType];
                                condition.Info["navprop"] = true;
                            }
                            condition.Expr1 = expr1;
                            condition.Expr2 = tk2;

                            condition.Info["property1"] = propertyInfo.Name;
                            condition.Info["property2"] = primaryKeyPropertyForType[propertyInfo.PropertyType];

                            condition.Operator = "=";
                            link.Conditions.Add(condition);
                        }
                        else {
                            // Pairs keys[i] with the i-th sorted key column of the target; names
                            // are trimmed and resolved to columns on the declaring type, and a
                            // shorter key list makes this throw, dropping the link through the
                            // catch.
                            for (int i = 0; i < tk2Count; i++) {
                                var condition = new TableLink.Condition(link);
                                condition.CondType = LinkCondType.FieldField;

                                var tk2Key = compositeKeyForTable[t2][i];
                                condition.Expr1 = GetColumnName(propertyInfo.DeclaringType.GetProperty(keys[i].Trim()));
                                condition.Expr2 = tk2Key.ColumnName;

                                condition.Operator = "=";
                                link.Conditions.Add(condition);
                            }
                        }
                        model.Links.Add(link);
                    } else {
                        // Without a ForeignKey attribute, the simple path requires single-column
                        // keys on both tables.
                        int tk1Count = compositeKeyForTable[t1].Count;
                        int tk2Count = compositeKeyForTable[t2].Count;
                        if (tk1Count == 1 && tk2Count == 1)
                        {
                            var condition = new TableLink.Condition(link);
                            condition.CondType = LinkCondType.FieldField;

                            string expr1 = GetForeignKey(propertyInfo);
                            if (expr1 == null)
                            {
                                expr1 = propertyInfo.Name + "_" + primaryKeyPropertyForType[propertyInfo.PropertyType];
                                condition.Info["navprop"] = true;
                            }
                            condition.Expr1 = expr1;
                            condition.Expr2 = tk2;

                            condition.Info["property1"] = propertyInfo.Name;
                            condition.Info["property2"] = primaryKeyPropertyForType[propertyInfo.PropertyType];

                            condition.Operator = "=";
                            link.Conditions.Add(condition);
                        }
                        else {
                            // Composite keys use conventional columns, e.g. navigation property
                            // Order over key parts OrderId and LineNo gives "Order_OrderId" and
                            // "Order_LineNo".
                            for (int i = 0; i < tk2Count; i++)
                            {
                                var condition = new TableLink.Condition(link);
                                condition.CondType = LinkCondType.FieldField;

                                var tk2Key = compositeKeyForTable[t2][i];
                                condition.Expr1 = string.Format("{0}_{1}", propertyInfo.Name, tk2Key.PropertyName);
                                condition.Expr2 = tk2Key.ColumnName;

                                condition.Operator = "=";
                                link.Conditions.Add(condition);
                            }
                        }
                        model.Links.Add(link);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Links scalar foreign-key properties matched by name and expands complex-type properties,
        /// for every registered entity type.
        /// </summary>
        private void ProcessForeignKeysAndComplexTypes()
        {
            foreach (var businessObjectType in tableForType.Keys)
            {
                //complex types
                var propertyInfoCollection = from p in businessObjectType.GetProperties()
                                             where !p.HasAttribute(typeof(NotMappedAttribute))
                                             select p;

                foreach (var propertyInfo in propertyInfoCollection)
                {
                    try {
                        string propertyName = propertyInfo.Name;
                        // Matches when the property is named TargetType+"id" or TargetType+its
                        // first key column, e.g. Order.CustomerId against type Customer, but not
                        // the type's own TypeName+"id".
                        Func<KeyValuePair<Type, DbTable>, bool> pKeyExists = kvp => {
                            string pk = GetPrimaryKeyForTable(kvp.Value);
                            return (propertyName.EqualsCaseInsensitive(kvp.Key.Name + "id") || pk != null && propertyName.EqualsCaseInsensitive(kvp.Key.Name + pk)) //names for primary key based relationship
                                && !propertyName.EqualsCaseInsensitive(businessObjectType.Name + "id"); //exclude fields that refer self
                        };

                        PropertyInfo pi;

                        if (tableForType.Any(pKeyExists)) {
#warning WARNING - this might not work always as expected, especially when we have inheritance structures.
                            // Takes the first matching type in dictionary enumeration order when
                            // several types match.
                            var pair = tableForType.First(pKeyExists);
                            var navs = navigationProperties.Where(pixx => pixx.PropertyType == pair.Key && pixx.DeclaringType == businessObjectType);
                            // Prefers the navigation property to the same target whose foreign key
                            // is this column, else one with no foreign key; removing it stops
                            // ProcessNavigationProperties from adding a second link for the same
                            // relationship.
                            pi = navs.FirstOrDefault(pixx => GetForeignKey(pixx) == GetColumnName(propertyInfo)) ?? navs.FirstOrDefault(pixx => GetForeignKey(pixx) == null);
                            navigationProperties.Remove(pi);

                            var table1 = tableForType[businessObjectType];
                            var table2 = pair.Value;

                            var table2primaryKey = GetPrimaryKeyForTable(table2);
                            // A link is made only when the target has a key; it joins this
                            // property's column to the target's first key column.
                            if (table2primaryKey != null)
                            {
                                var link = new TableLink();
                                link.Table1 = table1;
                                link.Table2 = table2;
                                link.LnkType = TableLink.LinkType.Left;

                                var condition = new TableLink.Condition(link);
                                condition.CondType = LinkCondType.FieldField;

                                condition.Info["property1"] = propertyInfo.Name;
                                condition.Info["property2"] = primaryKeyPropertyForType[pair.Key];

                                condition.Expr1 = GetColumnName(propertyInfo);
                                condition.Expr2 = table2primaryKey;
                                condition.Operator = "=";

                                link.Conditions.Add(condition);
                                model.Links.Add(link);
                            }
                        }
                        else if (complexTypes.Contains(propertyInfo.PropertyType))
                        {
                            // Reset so each top-level complex property starts a new root at its
                            // own owning entity.
                            rootComplexTypeEntity = null;
                            ProcessComplexTypeProperty(propertyInfo, propertyInfo.Name);
                        }
                    }
                    catch
                    {
                    }
                }
            }

        }

        #region Complex Types



        /// <summary>
        /// Seeds the path names: Order.ShipAddress gives entity name "ShipAddress", property path
        /// "Order.ShipAddress" and ID "Order_ShipAddress".
        /// </summary>
        private void ProcessComplexTypeProperty(PropertyInfo businessObjectProperty, string compositeEntityName)
        {
            ProcessComplexTypeProperty(businessObjectProperty, compositeEntityName, 
                string.Format("{0}.{1}", businessObjectProperty.DeclaringType.Name, businessObjectProperty.Name),
                string.Format("{0}_{1}", businessObjectProperty.DeclaringType.Name, businessObjectProperty.Name));
        }

        private void ProcessComplexTypeProperty(PropertyInfo businessObjectProperty, string compositeEntityName, string compositePropertyName, string compositePropertyId)
        {
            Type businessObjectType = businessObjectProperty.DeclaringType;
            Type businessObjectPropType = businessObjectProperty.PropertyType;
            
            // Complex properties on types with no registered entity are ignored.
            if(!entityForType.ContainsKey(businessObjectType))
                return;

            var parentEntity = entityForType[businessObjectType];
            if (rootComplexTypeEntity == null)
            {
                rootComplexTypeEntity = parentEntity;
            }

            Entity entity;

            if ((dbContextOptions & DbContextOptions.IncludeComplexTypesInParentEntity) ==
                DbContextOptions.IncludeComplexTypesInParentEntity)
            {
                entity = rootComplexTypeEntity;
            }
            else
            {
                // A separate entity per complex property, identified by the underscore path ID.
                entity = model.CreateEntity();
                entity.Name = Utils.GetTypeDisplayName(businessObjectPropType);
                entity.ObjInfo.ID = compositePropertyId;
            }


            var propertyInfoCollection = from p in businessObjectPropType.GetProperties()
                                         where !p.HasAttribute(typeof(NotMappedAttribute))
                                         select p;

            foreach (var pi in propertyInfoCollection)
            {
                if (pi.PropertyType.IsComplexType())
                {
                    // The current complex type is registered with its entity and the owning table
                    // before recursing, because the nested call looks both up through its
                    // DeclaringType; e.g. Geo inside ShipAddress recurses with "ShipAddress Geo",
                    // "Order.ShipAddress.Geo" and "Order.ShipAddress_Geo".
                    entityForType[businessObjectProperty.PropertyType] = entity;
                    tableForComplexType[businessObjectProperty.PropertyType] = tableForComplexType[businessObjectType];
                    ProcessComplexTypeProperty(pi, compositeEntityName + " " + pi.Name, compositePropertyName + "." + pi.Name, compositePropertyName + "_" + pi.Name);

                }
                else
                {
                    DbEntityAttr entityAttr = model.CreateEntityAttr() as DbEntityAttr;

                    // E.g. "Order_ShipAddress" + "City" gives "Order_ShipAddressCity".
                    entityAttr.ID = compositePropertyId + pi.Name;

                    if ((dbContextOptions & DbContextOptions.IncludeComplexTypesInParentEntity) ==
                        DbContextOptions.IncludeComplexTypesInParentEntity)
                    {
                        entityAttr.Caption = compositeEntityName + " " + Utils.GetPropertyDisplayName(pi);
                    }
                    else
                    {
                        entityAttr.Caption = Utils.GetPropertyDisplayName(pi);
                    }

                    // A named Column attribute wins; otherwise the path after its first dot, with
                    // dots turned to underscores, plus the property name: "Order.ShipAddress" and
                    // City give "ShipAddress_City".
                    string colName = (Attribute.GetCustomAttribute(pi, typeof(ColumnAttribute)) as ColumnAttribute)?.Name != null ? GetColumnName(pi) : compositePropertyName.Substring(compositePropertyName.IndexOf('.') + 1).Replace('.', '_') + "_" + pi.Name;
                    entityAttr.Expr = colName;

                    entityAttr.FillOperatorsWithDefaults(model);

                    // Complex-type columns live in the owning entity's table, so attributes point
                    // there.
                    DbTable complexTypeTable = tableForComplexType[businessObjectType];
                    entityAttr.Tables.Add(complexTypeTable);

                    entityAttr.ObjInfo.ColumnName = colName;
                    entityAttr.ObjInfo.ObjType = pi.PropertyType;
                    entityAttr.ObjInfo.PropInfo = pi;
                    entityAttr.ObjInfo.PropertyName = compositePropertyName + "." + pi.Name;

                    entity.Attributes.Add(entityAttr);
                }
            }

            // Only separate entities are attached; for nested types the parent is the enclosing
            // complex type's entity.
            if ((dbContextOptions & DbContextOptions.IncludeComplexTypesInParentEntity) !=
                DbContextOptions.IncludeComplexTypesInParentEntity)
            {
                parentEntity.SubEntities.Add(entity);
            }
        }

#endregion Complex Types

        /// <summary>
        /// Returns null when there is no Table attribute, letting the caller fall back to the set
        /// property name.
        /// </summary>
        private static string GetTableName(Type type) {
            TableAttribute tableAttr = Attribute.GetCustomAttribute(type, typeof(TableAttribute)) as TableAttribute;
            if (tableAttr != null)
            {
                return tableAttr.Name;
            }
            return null;
        }

        /// <summary>
        /// A Column attribute without a name falls back to the property name.
        /// </summary>
        private static string GetColumnName(PropertyInfo propertyInfo)
        {
            ColumnAttribute columnAttr = Attribute.GetCustomAttribute(propertyInfo, typeof(ColumnAttribute)) as ColumnAttribute;
            if (columnAttr != null && columnAttr.Name != null)
            {
                return columnAttr.Name;
            }
            return propertyInfo.Name;
        }

        /// <summary>
        /// The property name returned by DataModel.GetForeignKey is looked up on the declaring type
        /// and mapped to its column name; null when no foreign key is found.
        /// </summary>
        private string GetForeignKey(PropertyInfo propertyInfo)
        {
            string keyName = DataModel.GetForeignKey(propertyInfo.DeclaringType, propertyInfo);
            return keyName != null ? GetColumnName(propertyInfo.DeclaringType.GetProperty(keyName)) : null;
        }
        #endregion
    }
}
