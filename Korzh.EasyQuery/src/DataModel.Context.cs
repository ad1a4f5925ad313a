using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace Korzh.EasyQuery
{
    // The model's side of contexts (EF DbContext, ObjectContext or any object with collections of entities):
    // loading entities from a context type, and the entity graph that LinqQueryBuilder joins along.

    public partial class DataModel
    {
        private EntityGraph entityGraph;
        private readonly Dictionary<Type, Dictionary<Type, string>> foreignKeys = new Dictionary<Type, Dictionary<Type, string>>();

        /// <summary>The entity types of the context with their navigation properties.</summary>
        public EntityGraph EntityGraph
        {
            get { return entityGraph ?? (entityGraph = new EntityGraph()); }
        }

        /// <summary>NavPropNames[type][refType]: the navigation property of type that refers to refType.</summary>
        public Dictionary<Type, Dictionary<Type, string>> NavPropNames
        {
            get { return EntityGraph.NavPropNames; }
        }

        /// <summary>
        /// Records that type refers to refType through the navigation property navPropName, with the foreign key
        /// property foreignKey (null when it is not known: the join then goes through the navigation property).
        /// </summary>
        public void UpdateEntityJoinInfo(Type type, Type refType, string foreignKey, string navPropName)
        {
            if (!NavPropNames.ContainsKey(type)) NavPropNames[type] = new Dictionary<Type, string>();
            NavPropNames[type][refType] = navPropName;
            if (!foreignKeys.ContainsKey(type)) foreignKeys[type] = new Dictionary<Type, string>();
            foreignKeys[type][refType] = foreignKey;
        }

        /// <summary>How the two types join (either may be the one with the navigation property).</summary>
        public EdgeInfo GetEdgeInfo(ModelType vertex, ModelType child)
        {
            Type inner = vertex.OriginalType, outer = child.OriginalType;
            if (!NavPropNames.ContainsKey(inner) || !NavPropNames[inner].ContainsKey(outer))
            {
                inner = child.OriginalType;
                outer = vertex.OriginalType;
                if (!NavPropNames.ContainsKey(inner) || !NavPropNames[inner].ContainsKey(outer))
                    throw new LinqQueryBuilderError(string.Format("No link between types '{0}' and '{1}'", vertex.OriginalType.Name, child.OriginalType.Name));
            }
            string fk = foreignKeys[inner][outer];
            return new EdgeInfo() {
                OuterType = new ModelType(outer), InnerType = new ModelType(inner),
                OuterProperty = fk != null ? GetKeyProperty(outer).Name : "",
                InnerProperty = fk ?? NavPropNames[inner][outer]
            };
        }

        private static PropertyInfo GetKeyProperty(Type type)
        {
            var props = type.GetProperties().Mapped().ToList();
            return props.FirstOrDefault(p => Attribute.IsDefined(p, typeof(KeyAttribute)))
                ?? props.FirstOrDefault(p => Utils.TextEq(p.Name, "Id"))
                ?? props.FirstOrDefault(p => Utils.TextEq(p.Name, type.Name + "Id"));
        }

        private static bool IsCollectionProperty(PropertyInfo prop)
        {
            var type = prop.PropertyType;
            return type.IsGenericType && Array.IndexOf(new[] { "DbSet`1", "IDbSet`1", "ObjectSet`1" }, type.GetGenericTypeDefinition().Name) >= 0;
        }

        /// <summary>
        /// Loads the entities of a context type: one per DbSet/IDbSet/ObjectSet property (an entity already in the model,
        /// e.g. read from the context's EDMX, is completed rather than added again), with an attribute per simple
        /// property (ID "Entity.Property"), a sub-entity per complex property, captions through ContextLoadingMapper and
        /// the EqEntity/EqEntityAttr/EqListValueEditor attributes applied; navigation properties make the entity graph.
        /// </summary>
        public void LoadFromContext(Type contextType)
        {
            EntityGraph.Clear();
            foreignKeys.Clear();
            var sets = contextType.GetProperties().Where(IsCollectionProperty).ToList();
            var types = sets.Select(p => p.PropertyType.GetGenericArguments()[0]).ToList();
            types.ForEach(EntityGraph.AddVertex);

            for (int i = 0; i < sets.Count; i++)
            {
                Type type = types[i];
                Entity entity = entityRoot.SubEntities.FirstOrDefault(e => e.ObjInfo.ID == type.Name);
                if (entity == null)
                {
                    entity = CreateEntity();
                    entity.ObjInfo.ID = type.Name;
                    entityRoot.SubEntities.Add(entity);
                }
                entity.Name = Utils.GetTypeDisplayName(type);
                entity.ObjInfo.ObjType = entity.ObjInfo.BaseType = type;
                entity.ObjInfo.PropertyName = type.Name;
                entity.ObjInfo.DbSetName = sets[i].Name;
                var eqEntity = (EqEntityAttribute)Attribute.GetCustomAttribute(type, typeof(EqEntityAttribute));
                if (eqEntity != null)
                {
                    if (!string.IsNullOrEmpty(eqEntity.DisplayName)) entity.Name = eqEntity.DisplayName;
                    entity.UseInResult = eqEntity.UseInResult;
                    entity.UseInConditions = eqEntity.UseInConditions;
                }
                LoadContextEntityAttrs(entity, type, type, types);
            }
            IsLoadedFromContext = true;
        }

        private void LoadContextEntityAttrs(Entity entity, Type baseType, Type type, List<Type> entityTypes)
        {
            foreach (var prop in type.GetProperties().Mapped())
            {
                string id = Utils.ComposeKey(entity.ObjInfo.ID, prop.Name);
                if (entityTypes.Contains(prop.PropertyType))
                {
                    EntityGraph.AddEdge(type, prop.PropertyType);
                    EntityGraph.AddEdge(prop.PropertyType, type);
                    UpdateEntityJoinInfo(type, prop.PropertyType, GetForeignKey(type, prop), prop.Name);
                }
                else if (Utils.IsSimpleType(prop.PropertyType))
                {
                    EntityAttr attr = entity.Attributes.FirstOrDefault(a => a.ID == id);
                    if (attr == null)
                    {
                        attr = CreateEntityAttr();
                        attr.ID = id;
                        attr.Expr = prop.Name;
                        attr.DataType = Utils.GetDataTypeBySystemType(prop.PropertyType);
                        entity.Attributes.Add(attr);
                        attr.FillOperatorsWithDefaults(this);
                    }
                    else if (attr.DataType == DataType.Unknown)
                    {
                        // a type the EDMX reader does not name (e.g. Int64) is taken from the property
                        attr.DataType = Utils.GetDataTypeBySystemType(prop.PropertyType);
                        attr.FillOperatorsWithDefaults(this);
                    }
                    attr.Caption = Utils.GetPropertyDisplayName(prop);
                    attr.ObjInfo.ObjType = prop.PropertyType;
                    attr.ObjInfo.BaseType = baseType;
                    attr.ObjInfo.PropInfo = prop;
                    attr.ObjInfo.PropertyName = Utils.ComposeKey(entity.ObjInfo.PropertyName, prop.Name);
                    var colAttr = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    attr.ObjInfo.ColumnName = colAttr != null && colAttr.Name != null ? colAttr.Name : prop.Name;
                    var eqAttr = (EqEntityAttrAttribute)Attribute.GetCustomAttribute(prop, typeof(EqEntityAttrAttribute));
                    if (eqAttr != null)
                    {
                        attr.UseInResult = eqAttr.UseInResult;
                        attr.UseInConditions = eqAttr.UseInConditions;
                    }
                    var listAttr = (EqListValueEditorAttribute)Attribute.GetCustomAttribute(prop, typeof(EqListValueEditorAttribute));
                    if (listAttr != null)
                    {
                        listAttr.ProcessEntityAttr(attr);
                        if (Editors.FindByID(attr.DefaultEditor.ID) == null) Editors.Add(attr.DefaultEditor);
                    }
                }
                else if (!Utils.IsEnumerable(prop.PropertyType) && prop.PropertyType.IsClass)
                {
                    // a complex type: a sub-entity whose attributes are read through the property ("Order.Address.City")
                    Entity sub = entity.SubEntities.FirstOrDefault(e => e.ObjInfo.ID == id);
                    if (sub == null)
                    {
                        sub = CreateEntity();
                        sub.ObjInfo.ID = id;
                        entity.SubEntities.Add(sub);
                    }
                    sub.Name = Utils.GetPropertyDisplayName(prop);
                    sub.ObjInfo.ObjType = prop.PropertyType;
                    sub.ObjInfo.BaseType = baseType;
                    sub.ObjInfo.PropInfo = prop;
                    sub.ObjInfo.PropertyName = Utils.ComposeKey(entity.ObjInfo.PropertyName, prop.Name);
                    sub.ObjInfo.ComplexTypePath = sub.ObjInfo.PropertyName;
                    LoadContextEntityAttrs(sub, baseType, prop.PropertyType, entityTypes);
                }
            }
        }

        /// <summary>
        /// The foreign key property of a navigation property: the one its [ForeignKey] names, the one whose
        /// [ForeignKey] names it, or by name (Customer + "Id", Customer + the key of the referenced type); else null.
        /// </summary>
        public static string GetForeignKey(Type type, PropertyInfo navProp)
        {
            var props = type.GetProperties().Mapped().ToList();
            var fkAttr = (ForeignKeyAttribute)Attribute.GetCustomAttribute(navProp, typeof(ForeignKeyAttribute));
            if (fkAttr != null) return fkAttr.Name.Split(',')[0].Trim();
            var fkProp = props.FirstOrDefault(p => {
                var a = (ForeignKeyAttribute)Attribute.GetCustomAttribute(p, typeof(ForeignKeyAttribute));
                return a != null && a.Name == navProp.Name;
            });
            if (fkProp != null) return fkProp.Name;
            var key = GetKeyProperty(navProp.PropertyType);
            var names = new List<string> { navProp.Name + "Id" };
            if (key != null) names.Add(navProp.Name + key.Name);
            fkProp = props.FirstOrDefault(p => Utils.IsSimpleType(p.PropertyType) && names.Any(n => Utils.TextEq(p.Name, n)));
            return fkProp != null ? fkProp.Name : null;
        }
    }

    public static partial class Utils
    {
        /// <summary>The caption of an entity made from a type (ContextLoadingMapper: "OrderDetail" gives "Order Detail").</summary>
        public static string GetTypeDisplayName(Type type)
        {
            return ContextLoadingMapper.MapType(type);
        }

        /// <summary>The caption of an attribute made from a property (ContextLoadingMapper: "OrderDate" gives "Order Date").</summary>
        public static string GetPropertyDisplayName(PropertyInfo prop)
        {
            return ContextLoadingMapper.MapProperty(prop);
        }

        /// <summary>
        /// The CLR type of a value of the given data type compared with an attribute of type baseType: baseType itself
        /// when it is of that data type (so an Int64 property gets long values), else the data type's own CLR type.
        /// </summary>
        public static Type GetSystemTypeByDataType(DataType dataType, Type baseType)
        {
            if (baseType != null && (dataType == DataType.Unknown || GetDataTypeBySystemType(baseType) == dataType))
                return baseType;
            return GetSystemTypeByDataType(dataType);
        }

        public static bool IsNullable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>True for collection types (a string is not one).</summary>
        public static bool IsEnumerable(Type type)
        {
            return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
        }
    }
}
