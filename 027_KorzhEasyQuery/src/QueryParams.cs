using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>A parameter of a query.</summary>
    public class QueryParam
    {
        public string ID { get; set; } = "";

        public DataType DataType { get; set; }

        public object ValueAsObject { get { throw new NotImplementedException(); } }
    }

    public class QueryParamList : Collection<QueryParam>
    {
        public void LoadFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        public void SaveToXmlWriter(XmlWriter writer) { throw new NotImplementedException(); }

        public void ResetParamIdGenerator() { throw new NotImplementedException(); }

        public void ClearGeneratedParams() { throw new NotImplementedException(); }

        public void ExtractFromExpr(string expr) { throw new NotImplementedException(); }
    }
}
