using System;
using System.Reflection;

namespace Korzh.EasyQuery
{
    public class ObjectInfo
    {

        /// <summary>
        /// String fields start empty rather than null; BaseType, DbSetName and ID are left unset.
        /// </summary>
        public ObjectInfo()
        {
            ObjType = null;
            PropInfo = null;
            PropertyName = "";
            ColumnName = "";
            ComplexTypePath = "";
        }

        public Type ObjType { get; set; }

        /// <summary>
        /// BaseType property is supposed to be used as an entity type if the ObjType is a prxy type
        /// </summary>
        public Type BaseType { get; set; }

        public PropertyInfo PropInfo { get; set; }

        public string PropertyName { get; set; }

        public string ColumnName { get; set; }

        public string DbSetName { get; set; }

        public string ComplexTypePath { get; set; }

        public string ID { get; set; }
    }
}
