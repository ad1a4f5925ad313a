/*
 * Describes comparison operators and the built-in set of them. An Operator holds an SQL template
 * (Expr) with {expr1} for the attribute and {expr2}, {expr3}... for the values, a display format,
 * the data types it fits and one Operand per value slot. It reads and writes itself as an
 * "Operator" element with "Operand" children, and as a dictionary that leaves out Expr, the case
 * flag and the types. OperatorList finds operators by ID and gathers a subset of a model's
 * operators. DefaultOperators is a table of definitions, each with its type list and operand
 * kinds, plus rows for the standard aggregate functions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A comparison operator: Expr is the SQL template ({expr1} is the attribute, {expr2}... the
    /// values), DisplayFormat the text shown to the user ([[text]] is the operator's own words).
    /// </summary>
    public class Operator
    {
        private DataModel model;

        public Operator(DataModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Sets the four text properties after the base constructor has stored the model.
        /// </summary>
        public Operator(DataModel model, string id, string caption, string expr, string displayFormat) : this(model)
        {
            ID = id;
            Caption = caption;
            Expr = expr;
            DisplayFormat = displayFormat;
        }

        public DataModel Model
        {
            get { return model; }
        }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string Expr { get; set; } = "";

        public string DisplayFormat { get; set; } = "";

        /// <summary>The operator's own words in DisplayFormat (the text between [[ and ]]).</summary>
        public string MainText
        {
            get
            {
                // Only the first [[...]] pair counts: for "{expr1} [[is between]] {expr2} [[and]]
                // {expr3}" the result is "is between".
                int start = DisplayFormat.IndexOf("[[");
                int end = start < 0 ? -1 : DisplayFormat.IndexOf("]]", start);
                // With no opening [[ or no ]] after it, the Caption is returned instead.
                return end < 0 ? Caption : DisplayFormat.Substring(start + 2, end - start - 2);
            }
        }

        public string Group { get; set; } = "";

        /// <summary>True when the comparison ignores the case of strings.</summary>
        public bool CaseInsensitive { get; set; }

        /// <summary>The data types of the attributes the operator fits (empty: every type).</summary>
        public DataTypeList AppliesTo { get; } = new DataTypeList();

        /// <summary>The value operands ({expr2}, {expr3}...).</summary>
        public List<Operand> Operands { get; } = new List<Operand>();

        #region XML
        public void LoadFromXmlReader(XmlReader reader)
        {
            // Attributes are read first, then MoveToElement puts the reader back on the element
            // before its children are walked.
            while (reader.MoveToNextAttribute())
                LoadAttribute(reader.Name, reader.Value);
            reader.MoveToElement();
            // Cleared so loading into an existing operator does not append to old operands.
            Operands.Clear();
            Utils.ReadChildren(reader, delegate {
                if (Utils.TextEq(reader.Name, "Operand"))
                {
                    Operand operand = new Operand();
                    // "kind" and "type" are required: GetAttribute gives null when missing and
                    // Enum.Parse throws on it. Parsing ignores case and accepts aliases such as
                    // "dkList" or "ftDate".
                    operand.Kind = (DataKind)Enum.Parse(typeof(DataKind), reader.GetAttribute("kind"), true);
                    operand.DataType = (DataType)Enum.Parse(typeof(DataType), reader.GetAttribute("type"), true);
                    // "text" is optional and defaults to empty.
                    operand.DefaultText = reader.GetAttribute("text") ?? "";
                    Operands.Add(operand);
                }
            });
        }

        /// <summary>
        /// Names it does not know are ignored. "ci" goes through bool.Parse, which accepts "True"
        /// or "false" in any case and throws on anything else.
        /// </summary>
        protected virtual void LoadAttribute(string name, string value)
        {
            if (Utils.TextEq(name, "id"))
                ID = value;
            else if (Utils.TextEq(name, "caption"))
                Caption = value;
            else if (Utils.TextEq(name, "expr"))
                Expr = value;
            else if (Utils.TextEq(name, "format"))
                DisplayFormat = value;
            else if (Utils.TextEq(name, "group"))
                Group = value;
            else if (Utils.TextEq(name, "ci"))
                CaseInsensitive = bool.Parse(value);
            else if (Utils.TextEq(name, "types"))
            {
                // Cleared so the attribute replaces the list rather than adding to it.
                AppliesTo.Clear();
                // Empty entries are dropped: "String,ftInteger,,Date" gives String, Int and Date.
                foreach (string type in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    AppliesTo.Add((DataType)Enum.Parse(typeof(DataType), type, true));
            }
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            // Writes the same layout LoadFromXmlReader reads: attributes, then one "Operand" child
            // per operand in order.
            writer.WriteStartElement("Operator");
            SaveAttributes(writer);
            foreach (Operand operand in Operands)
            {
                writer.WriteStartElement("Operand");
                writer.WriteAttributeString("kind", Utils.EnumName(operand.Kind));
                writer.WriteAttributeString("type", Utils.EnumName(operand.DataType));
                // Omitted when empty; the loader turns a missing "text" back into empty.
                if (!string.IsNullOrEmpty(operand.DefaultText))
                    writer.WriteAttributeString("text", operand.DefaultText);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("expr", Expr);
            writer.WriteAttributeString("format", DisplayFormat);
            writer.WriteAttributeString("group", Group);
            writer.WriteAttributeString("ci", CaseInsensitive.ToString());
            // Omitted when empty, so on load AppliesTo stays empty, which means every type.
            if (AppliesTo.Count > 0)
                writer.WriteAttributeString("types", string.Join(",", AppliesTo.ConvertAll(t => Utils.EnumName(t))));
        }
        #endregion

        /// <summary>
        /// Holds only what a client shows or edits; Expr, CaseInsensitive and AppliesTo are not
        /// included, and the operand keys ("dataType", "defText") differ from the XML names.
        /// </summary>
        public IDictionary<string, object> SaveToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("id", ID);
            dict.Add("caption", Caption);
            dict.Add("displayFormat", DisplayFormat);
            dict.Add("group", Group);
            List<object> operands = new List<object>();
            foreach (Operand operand in Operands)
                operands.Add(new Dictionary<string, object>() { { "kind", Utils.EnumName(operand.Kind) }, { "dataType", Utils.EnumName(operand.DataType) }, { "defText", operand.DefaultText } });
            dict.Add("operands", operands);
            return dict;
        }
    }

    public class OperatorList : Collection<Operator>
    {
        public Operator FindByID(string id)
        {
            // Exact, case-sensitive comparison; the first match wins.
            foreach (Operator op in this)
                if (op.ID == id) return op;
            return null;
        }

        /// <summary>Adds the model's operators named in a comma-separated list of IDs (IDs the model lacks are passed over).</summary>
        public void AddByIDs(DataModel model, string ids)
        {
            // IDs are trimmed, so "Equal, NotEqual" works; "Equal, Foo,Equal" adds Equal once and
            // skips Foo when the model lacks it.
            foreach (string id in ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Operator op = model.Operators.FindByID(id.Trim());
                // Adds the model's own instance, not a copy; Contains compares instances.
                if (op != null && !Contains(op))
                    Add(op);
            }
        }
    }

    /// <summary>
    /// One value operand of an operator: its kind (value, list, sub-query), data type
    /// (Unknown: the attribute's type) and default text.
    /// </summary>
    public class Operand
    {
        public DataKind Kind { get; set; } = DataKind.Scalar;

        /// <summary>
        /// Unknown here means the operand takes the attribute's type.
        /// </summary>
        public DataType DataType { get; set; } = DataType.Unknown;

        public string DefaultText { get; set; } = "";
    }

    /// <summary>
    /// The standard operators (AddDefaultOperators) with the data types each fits, and the
    /// standard aggregate functions.
    /// </summary>
    internal static class DefaultOperators
    {
        internal class Definition
        {
            public string ID, Caption, Expr, DisplayFormat, Group;
            public DataType[] Types;
            public DataKind[] Operands;
        }

        /// <summary>
        /// Types for the LIKE operators.
        /// </summary>
        static readonly DataType[] Strings = { DataType.String, DataType.FixedChar, DataType.Memo };
        /// <summary>
        /// Types with an order, for the Range group; Memo and Boolean are left out.
        /// </summary>
        static readonly DataType[] Ordered = { DataType.String, DataType.FixedChar, DataType.Byte, DataType.Word,
            DataType.Int, DataType.Integer, DataType.LargeInt, DataType.Autoinc, DataType.Float, DataType.Currency,
            DataType.Date, DataType.Time, DataType.DateTime };
        /// <summary>
        /// Types equality and list membership accept; it includes Unknown and Boolean but not Memo
        /// or Binary.
        /// </summary>
        static readonly DataType[] Comparable = { DataType.Unknown, DataType.String, DataType.FixedChar, DataType.Byte,
            DataType.Word, DataType.Int, DataType.Integer, DataType.LargeInt, DataType.Autoinc, DataType.Float,
            DataType.Currency, DataType.Boolean, DataType.Date, DataType.Time, DataType.DateTime };
        /// <summary>
        /// Empty; an empty AppliesTo list means the operator fits every type.
        /// </summary>
        static readonly DataType[] Any = { };

        /// <summary>
        /// The operand kinds match the placeholders after {expr1}: Between uses {expr2} and {expr3}
        /// and so gets Two, IsNull gets None, and InList gets one List operand whose values go
        /// inside IN (...).
        /// </summary>
        static readonly DataKind[] None = { };
        static readonly DataKind[] One = { DataKind.Scalar };
        static readonly DataKind[] Two = { DataKind.Scalar, DataKind.Scalar };
        static readonly DataKind[] List = { DataKind.List };

        static Definition Def(string id, string caption, string expr, string format, string group, DataType[] types, DataKind[] operands)
        {
            return new Definition() { ID = id, Caption = caption, Expr = expr, DisplayFormat = format, Group = group, Types = types, Operands = operands };
        }

        /// <summary>
        /// StartsWith and Contains share the same LIKE template, as do their negations, so the
        /// template alone does not tell them apart.
        /// </summary>
        public static readonly Definition[] All = {
            Def("Equal", "is equal to", "{expr1} = {expr2}", "{expr1} [[is equal to]] {expr2}", DataModel.CommonOperatorGroup, Comparable, One),
            Def("NotEqual", "is not equal to", "{expr1} <> {expr2}", "{expr1} [[is not equal to]] {expr2}", DataModel.CommonOperatorGroup, Comparable, One),
            Def("LessThan", "is less than", "{expr1} < {expr2}", "{expr1} [[is less than]] {expr2}", "Range", Ordered, One),
            Def("LessOrEqual", "is less than or equal to", "{expr1} <= {expr2}", "{expr1} [[is less than or equal to]] {expr2}", "Range", Ordered, One),
            Def("GreaterThan", "is greater than", "{expr1} > {expr2}", "{expr1} [[is greater than]] {expr2}", "Range", Ordered, One),
            Def("GreaterOrEqual", "is greater than or equal to", "{expr1} >= {expr2}", "{expr1} [[is greater than or equal to]] {expr2}", "Range", Ordered, One),
            Def("Between", "is between", "({expr1} >= {expr2} AND {expr1} <= {expr3})", "{expr1} [[is between]] {expr2} [[and]] {expr3}", "Range", Ordered, Two),
            Def("NotBetween", "is not between", "NOT ({expr1} >= {expr2} AND {expr1} <= {expr3})", "{expr1} [[is not between]] {expr2} [[and]] {expr3}", "Range", Ordered, Two),
            Def("StartsWith", "starts with", "{expr1} LIKE {expr2}", "{expr1} [[starts with]] {expr2}", "String", Strings, One),
            Def("NotStartsWith", "does not start with", "{expr1} NOT LIKE {expr2}", "{expr1} [[does not start with]] {expr2}", "String", Strings, One),
            Def("Contains", "contains", "{expr1} LIKE {expr2}", "{expr1} [[contains]] {expr2}", "String", Strings, One),
            Def("NotContains", "does not contain", "{expr1} NOT LIKE {expr2}", "{expr1} [[does not contain]] {expr2}", "String", Strings, One),
            Def("InList", "is in list", "{expr1} IN ({expr2})", "{expr1} [[is in list]] {expr2}", DataModel.CommonOperatorGroup, Comparable, List),
            Def("NotInList", "is not in list", "NOT ({expr1} IN ({expr2}))", "{expr1} [[is not in list]] {expr2}", DataModel.CommonOperatorGroup, Comparable, List),
            Def("IsNull", "is null", "{expr1} IS NULL", "{expr1} [[is null]]", DataModel.CommonOperatorGroup, Any, None),
            Def("NotNull", "is not null", "{expr1} IS NOT NULL", "{expr1} [[is not null]]", DataModel.CommonOperatorGroup, Any, None)
        };

        /// <summary>ID, caption, SQL template; in the order a column picks its default function.</summary>
        public static readonly string[][] AggrFunctions = {
            new string[] { "SUM", "Sum", "SUM({expr1})" },
            new string[] { "AVG", "Average", "AVG({expr1})" },
            new string[] { "MIN", "Minimum", "MIN({expr1})" },
            new string[] { "MAX", "Maximum", "MAX({expr1})" },
            new string[] { "COUNT", "Count", "COUNT({expr1})" }
        };
    }
}
