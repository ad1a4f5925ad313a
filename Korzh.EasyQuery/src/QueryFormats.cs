using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Settings that tell how a query's text is generated (literal formats, aliases, ORDER BY style...).
    /// Saved as one child element per setting (name and value as text).
    /// </summary>
    public class QueryFormats
    {
        private static readonly QueryFormats defaultFormats = new QueryFormats();

        public static QueryFormats Default { get { return defaultFormats; } }

        public QueryFormats() { }

        public string DateFormat { get; set; } = "yyyy-MM-dd";
        public string TimeFormat { get; set; } = "HH:mm";
        public string DateTimeFormat { get; set; } = "yyyy-MM-dd HH:mm";
        public string TrueValue { get; set; } = "1";
        public string FalseValue { get; set; } = "0";
        public bool QuoteBool { get; set; }
        public bool QuoteTime { get; set; } = true;
        public bool QuoteColumnAlias { get; set; }
        public bool AlphaAlias { get; set; }
        public string MoneySuffix { get; set; } = "";
        /// <summary>The longest identifier (alias) allowed; 0 means no limit.</summary>
        public int MaxIdentLen { get; set; }
        public OrderByStyles OrderByStyle { get; set; } = OrderByStyles.Standart;
        public ColumnAliasesUsage UseColumnAliases { get; set; } = ColumnAliasesUsage.Always;
        public bool SupportPaging { get; set; }
        /// <summary>Builds filters (no table names before the fields).</summary>
        public bool FilterMode { get; set; }
        public string LowerFuncName { get; set; } = "LOWER";

        /// <summary>The line break put between the clauses of a statement.</summary>
        public string GetEolSymbol()
        {
            return Environment.NewLine;
        }

        public virtual void CopyFrom(QueryFormats source)
        {
            DateFormat = source.DateFormat;
            TimeFormat = source.TimeFormat;
            DateTimeFormat = source.DateTimeFormat;
            TrueValue = source.TrueValue;
            FalseValue = source.FalseValue;
            QuoteBool = source.QuoteBool;
            QuoteTime = source.QuoteTime;
            QuoteColumnAlias = source.QuoteColumnAlias;
            AlphaAlias = source.AlphaAlias;
            MoneySuffix = source.MoneySuffix;
            MaxIdentLen = source.MaxIdentLen;
            OrderByStyle = source.OrderByStyle;
            UseColumnAliases = source.UseColumnAliases;
            SupportPaging = source.SupportPaging;
            FilterMode = source.FilterMode;
            LowerFuncName = source.LowerFuncName;
        }

        /// <summary>Reads the element the reader is on and leaves the reader on its end tag.</summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            Utils.ReadChildren(reader, delegate { LoadNode(reader.Name, Utils.GetElementContentAsString(reader)); });
        }

        public void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            writer.WriteStartElement(tagName);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        private IEnumerable<PropertyInfo> BaseProperties
        {
            get { return typeof(QueryFormats).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
        }

        protected virtual void SaveNodes(XmlWriter writer)
        {
            foreach (PropertyInfo prop in BaseProperties)
                writer.WriteElementString(prop.Name, Convert.ToString(prop.GetValue(this, null), CultureInfo.InvariantCulture));
        }

        protected virtual void LoadNode(string nodeName, string nodeValue)
        {
            SetBaseProperty(nodeName, nodeValue);
        }

        private void SetBaseProperty(string name, object value)
        {
            foreach (PropertyInfo prop in BaseProperties)
                if (Utils.TextEq(prop.Name, name))
                    prop.SetValue(this, ParseValue(prop.PropertyType, value), null);
        }

        internal static object ParseValue(Type type, object value)
        {
            if (type.IsEnum)
                return Enum.Parse(type, Convert.ToString(value, CultureInfo.InvariantCulture), true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public virtual void SaveToDictionary(IDictionary<string, object> dict)
        {
            foreach (PropertyInfo prop in BaseProperties) {
                object value = prop.GetValue(this, null);
                dict[prop.Name] = value is Enum ? value.ToString() : value;
            }
        }

        public virtual void LoadFromDictionary(IDictionary<string, object> dict)
        {
            foreach (var pair in dict)
                if (pair.Value != null)
                    SetBaseProperty(pair.Key, pair.Value);
        }
    }

    /// <summary>Options of a query (DISTINCT, TOP, LIMIT).</summary>
    public class QueryOptions
    {
        public bool SelectDistinct { get; set; }

        /// <summary>The number of rows for "SELECT TOP n" (empty for all rows).</summary>
        public string SelectTop { get; set; } = "";

        /// <summary>The text of a LIMIT clause (empty for none).</summary>
        public string LimitClause { get; set; } = "";

        /// <summary>Sets the options (of this class and of the derived ones) named by the keys, ignoring case.</summary>
        public void LoadFromDictionary(IDictionary<string, object> dict)
        {
            foreach (var pair in dict) {
                PropertyInfo prop = GetType().GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null && prop.CanWrite && pair.Value != null)
                    prop.SetValue(this, QueryFormats.ParseValue(prop.PropertyType, pair.Value), null);
            }
        }
    }
}
