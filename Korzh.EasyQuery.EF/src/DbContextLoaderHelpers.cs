/*
 * Helpers for reading an Entity Framework model into a Db.DbModel. KeyColumn records sort by their
 * Order value, so a CompositeKey can be put into key order. The type checks look at attributes and
 * property names to spot complex types and primary keys. The LoadFromDBContext extensions each
 * create a new DbContextLoader for the model and pass it either a context type with options or a
 * live DbContext. TypeMapping, TableMapping and PropertyMapping link an entity type to its tables
 * and each property to a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Korzh.EasyQuery.EF
{
    internal class KeyColumn : IComparable<KeyColumn>
    {
        public string ColumnName { get; set; }

        public string PropertyName { get; set; }

        public int Order { get; set; }
        
        public KeyColumn(string columnName, string propertyName, int order)
        {
            ColumnName = columnName;
            PropertyName = propertyName;
            Order = order;
        }

        /// <summary>
        /// Only Order is compared, so columns with equal Order sort in no set relative order; a
        /// null other throws.
        /// </summary>
        public int CompareTo(KeyColumn other)
        {
            return Order.CompareTo(other.Order);
        }
    }

    internal class CompositeKey : List<KeyColumn>
    {
    }

    public static class EntityFrameworkExtensions
    {
        public static bool IsComplexType(this Type type)
        {
            return type.HasAttribute(typeof(ComplexTypeAttribute));
        }

        internal static bool ContainsCaseInsensitive(this string s, string other)
        {
            // Ordinal, case-ignoring search, so "CustomerID" contains "id"; an empty other always
            // matches.
            return s.IndexOf(other, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        
        internal static bool EqualsCaseInsensitive(this string s, string other)
        {
            return String.Compare(s, other, StringComparison.OrdinalIgnoreCase) == 0;
        }
        
        /// <summary>
        /// Only mapped properties of a simple type are checked; e.g. a class named Order with
        /// property ORDERID counts as having a key through the type name plus "id" rule.
        /// </summary>
        public static bool HasPrimaryKey(this Type type)
        {
            return type.GetProperties()
                .Where(p => IsSimpleType(p.PropertyType) && !p.HasAttribute(typeof(NotMappedAttribute)) )
                .Any(
                    p=> p.HasAttribute(typeof(KeyAttribute)) 
                        || p.Name.EqualsCaseInsensitive("id")
                        || p.Name.EqualsCaseInsensitive(type.Name+"id"));
        }

        public static bool HasAttribute(this MemberInfo mi, Type attributeType)
        {
            return Attribute.IsDefined(mi, attributeType);
        }

        private static bool IsSimpleType(Type t)
        {
            // Primitive types plus the listed types; only the nullable forms named here count as
            // simple.
            return t.IsPrimitive || t == typeof(String) || t == typeof(Guid)
                                  || t == typeof(Guid?) || t == typeof(decimal) 
                                  || t == typeof(decimal?) || t == typeof(DateTime) 
                                  || t == typeof(Int32?) || t == typeof(Int16?)
                                  || t == typeof(Byte?) || t == typeof(Int64?) || t == typeof(DateTime?);
        }

        [Obsolete("Use LoadFromDbContext(DbContext context) method instead")]
        public static void LoadFromDBContext(this Db.DbModel dbmodel, Type context)
        {
            // Uses DbContextOptions.Default, so both obsolete overloads load the same way.
            dbmodel.LoadFromDBContext(context, DbContextOptions.Default);
        }
        
        [Obsolete("Use LoadFromDbContext(DbContext context) method instead")]
        public static void LoadFromDBContext(this Db.DbModel dbmodel, Type context, DbContextOptions options)
        {
            // The loader writes into dbmodel, so the caller's model is filled in place.
            var loader = new DbContextLoader(dbmodel);
            loader.LoadFromDBContext(context, options);
        }

        public static void LoadFromDBContext(this Db.DbModel dbmodel, DbContext context)
        {
            var loader = new DbContextLoader(dbmodel);
            loader.LoadFromDBContext(context);
        }

    }

    public class TypeMapping
    {
        public Type EntityType { get; set; }
        /// <summary>
        /// One entity type can hold several table mappings.
        /// </summary>
        public List<TableMapping> TableMappings { get; set; }
    }

    public class TableMapping
    {
        public string TableName { get; set; }
        public List<PropertyMapping> PropertyMappings { get; set; }
    }

    public class PropertyMapping
    {
        public PropertyInfo Property { get; set; }
        public string ColumnName { get; set; }
    }
}
