using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A comparison operator: Expr is the SQL template ({expr1}, {expr2}...), DisplayFormat the
    /// text shown to the user.
    /// </summary>
    public class Operator
    {
        private DataModel model;

        public Operator(DataModel model)
        {
            this.model = model;
        }

        public Operator(DataModel model, string id, string caption, string expr, string displayFormat) : this(model)
        {
            ID = id;
            Caption = caption;
            Expr = expr;
            DisplayFormat = displayFormat;
        }

        public DataModel Model { get { return model; } }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string Expr { get; set; } = "";

        public string DisplayFormat { get; set; } = "";

        public string MainText { get; set; } = "";

        public string Group { get; set; } = "";

        public bool CaseInsensitive { get; set; }

        public List<Operand> Operands { get; } = new List<Operand>();

        protected virtual void LoadAttribute(string name, string value) { throw new NotImplementedException(); }

        protected virtual void SaveAttributes(XmlWriter writer) { throw new NotImplementedException(); }
    }

    public class OperatorList : Collection<Operator>
    {
        public Operator FindByID(string id)
        {
            foreach (Operator op in this)
                if (op.ID == id) return op;
            return null;
        }

        /// <summary>Adds the model's operators named in a comma-separated list of IDs.</summary>
        public void AddByIDs(DataModel model, string ids) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// One operand of an operator: its kind (value, list, sub-query), data type and default text.
    /// </summary>
    public class Operand
    {
        public DataKind Kind { get; set; } = DataKind.Scalar;

        public DataType DataType { get; set; } = DataType.Unknown;

        public string DefaultText { get; set; } = "";
    }
}
