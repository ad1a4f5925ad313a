using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>A parameter of a query: written into the SQL as its ID (with the dialect's prefix), its value passed apart.</summary>
    public class QueryParam
    {
        public string ID { get; set; } = "";

        public DataType DataType { get; set; } = DataType.String;

        /// <summary>The value as text (dates and numbers in the invariant culture).</summary>
        public string Value { get; set; }

        /// <summary>True for a parameter made by a builder from a condition's value (dropped on the next build).</summary>
        public bool Generated { get; set; }

        /// <summary>The value converted to the .NET type of the parameter's data type (DBNull when empty).</summary>
        public object ValueAsObject
        {
            get
            {
                if (Value == null || (Value == "" && DataType != DataType.String && DataType != DataType.Memo && DataType != DataType.FixedChar))
                    return DBNull.Value;
                switch (DataType) {
                    case DataType.Byte: return byte.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Word: return short.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Int:
                    case DataType.LargeInt:
                    case DataType.Autoinc: return int.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Integer: return long.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Float: return double.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Currency: return decimal.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Boolean: return Value == "1" || Utils.TextEq(Value, "true") || Utils.TextEq(Value, "${true}");
                    case DataType.Date:
                    case DataType.DateTime:
                    case DataType.Time: return Utils.ParseDateValue(Value);
                    default: return Value;
                }
            }
        }
    }

    public class QueryParamList : Collection<QueryParam>
    {
        private int lastParamId;

        public QueryParam FindByID(string id)
        {
            foreach (QueryParam param in this)
                if (Utils.TextEq(param.ID, id))
                    return param;
            return null;
        }

        /// <summary>Reads a "Params" element: one "Param" element per parameter.</summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            Utils.ReadChildren(reader, delegate {
                if (Utils.TextEq(reader.Name, "Param")) {
                    Add(new QueryParam {
                        ID = reader.GetAttribute("id") ?? "",
                        DataType = (DataType)Enum.Parse(typeof(DataType), reader.GetAttribute("type") ?? "String", true),
                        Value = reader.GetAttribute("value")
                    });
                }
            });
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Params");
            foreach (QueryParam param in this) {
                writer.WriteStartElement("Param");
                writer.WriteAttributeString("id", param.ID);
                writer.WriteAttributeString("type", param.DataType.ToString());
                if (param.Value != null)
                    writer.WriteAttributeString("value", param.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>Restarts the numbering of generated parameters (p1, p2...).</summary>
        public void ResetParamIdGenerator()
        {
            lastParamId = 0;
        }

        /// <summary>The next free ID for a generated parameter.</summary>
        internal string GenerateParamId()
        {
            string id;
            do
                id = "p" + (++lastParamId).ToString();
            while (FindByID(id) != null);
            return id;
        }

        public void ClearGeneratedParams()
        {
            for (int i = Count - 1; i >= 0; i--)
                if (this[i].Generated)
                    RemoveAt(i);
        }

        /// <summary>Adds the parameters an SQL expression refers to (@name or :name outside quoted text) that the list lacks.</summary>
        public void ExtractFromExpr(string expr)
        {
            if (string.IsNullOrEmpty(expr))
                return;
            char quote = '\0';
            for (int i = 0; i < expr.Length; i++) {
                char c = expr[i];
                if (quote != '\0') {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                    quote = c;
                else if ((c == '@' || c == ':') && i + 1 < expr.Length && (char.IsLetter(expr[i + 1]) || expr[i + 1] == '_')
                         && (i == 0 || !(char.IsLetterOrDigit(expr[i - 1]) || expr[i - 1] == c))) {
                    int start = i + 1;
                    int end = start;
                    while (end < expr.Length && (char.IsLetterOrDigit(expr[end]) || expr[end] == '_'))
                        end++;
                    string id = expr.Substring(start, end - start);
                    if (FindByID(id) == null)
                        Add(new QueryParam { ID = id });
                    i = end - 1;
                }
            }
        }
    }
}
