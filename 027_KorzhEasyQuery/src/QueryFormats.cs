using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Settings that tell how a query's text is generated (literal formats, aliases, ORDER BY style...).
    /// </summary>
    public class QueryFormats
    {
        public static QueryFormats Default { get { throw new NotImplementedException(); } }

        public QueryFormats() { }

        public string DateFormat { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string TimeFormat { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string DateTimeFormat { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string TrueValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string FalseValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool QuoteBool { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool QuoteTime { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool QuoteColumnAlias { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool AlphaAlias { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string MoneySuffix { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int MaxIdentLen { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public OrderByStyles OrderByStyle { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public ColumnAliasesUsage UseColumnAliases { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool SupportPaging { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool FilterMode { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string LowerFuncName { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string GetEolSymbol() { throw new NotImplementedException(); }

        public virtual void CopyFrom(QueryFormats source) { throw new NotImplementedException(); }

        public void LoadFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        public void SaveToXmlWriter(XmlWriter writer, string tagName) { throw new NotImplementedException(); }

        protected virtual void SaveNodes(XmlWriter writer) { throw new NotImplementedException(); }

        protected virtual void LoadNode(string nodeName, string nodeValue) { throw new NotImplementedException(); }

        public virtual void SaveToDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }

        public virtual void LoadFromDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }
    }

    /// <summary>Options of a query (DISTINCT, TOP, LIMIT).</summary>
    public class QueryOptions
    {
        public bool SelectDistinct { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string SelectTop { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string LimitClause { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public void LoadFromDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }
    }
}
