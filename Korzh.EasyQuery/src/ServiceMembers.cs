using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    // Members that the service provider (Korzh.EasyQuery.Services) calls on its context (LINQ) path, kept here so they stay apart from the model and query files.

    public partial class DataModel
    {
        /// <summary>True once the model has been loaded from a context type (LoadFromContext); the service provider then runs queries through LINQ.</summary>
        public bool IsLoadedFromContext { get; protected set; }

        /// <summary>The name of the context's collection (DbSet property) that holds objects of the given type, as the entities' ObjInfo keeps it.</summary>
        public string GetCollectionName(Type type)
        {
            var entities = new Stack<Entity>();
            entities.Push(EntityRoot);
            while (entities.Count > 0) {
                var entity = entities.Pop();
                if (entity.ObjInfo.ObjType == type || entity.ObjInfo.BaseType == type)
                    return entity.ObjInfo.DbSetName;
                foreach (var sub in entity.SubEntities)
                    entities.Push(sub);
            }
            return null;
        }
    }

    public partial class Column
    {
        /// <summary>The CLR type of the column's values, from the data type of its expression.</summary>
        public Type SystemType
        {
            get { return Utils.GetSystemTypeByDataType(Expr.DataType); }
        }
    }

    public static partial class Utils
    {
        /// <summary>True for the types a result cell can hold: primitives, enums, string, decimal, date/time types and Guid, or a Nullable of them.</summary>
        public static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);
        }

        /// <summary>Maps the model's data type to the CLR type of its values.</summary>
        public static Type GetSystemTypeByDataType(DataType dataType)
        {
            switch (dataType) {
                case DataType.Boolean: return typeof(bool);
                case DataType.Byte: return typeof(byte);
                case DataType.Word: return typeof(short);
                case DataType.Int:
                case DataType.LargeInt:
                case DataType.Autoinc: return typeof(int);
                case DataType.Integer: return typeof(long);
                case DataType.Float: return typeof(double);
                case DataType.Currency: return typeof(decimal);
                case DataType.Date:
                case DataType.DateTime: return typeof(DateTime);
                case DataType.Time: return typeof(TimeSpan);
                case DataType.Binary: return typeof(byte[]);
                case DataType.Unknown: return typeof(object);
                default: return typeof(string);
            }
        }
    }
}
