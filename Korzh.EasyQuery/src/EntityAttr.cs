using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An attribute of an entity: a column (Data) or a calculated expression (Virtual) that a
    /// query can show, filter and sort by.
    /// </summary>
    public class EntityAttr
    {
        protected EntAttrKind kind = EntAttrKind.Data;
        private string expr = "";

        public EntityAttr() { }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string Description { get; set; } = "";

        /// <summary>The column name, or the expression of a virtual attribute.</summary>
        public string Expr
        {
            get { return expr; }
            set
            {
                expr = value;
                if (kind == EntAttrKind.Virtual) ProcessVirtualExpr();
            }
        }

        public DataType DataType { get; set; } = DataType.Unknown;

        public long Size { get; set; }

        public EntAttrKind Kind
        {
            get { return kind; }
        }

        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        public ObjectInfo ObjInfo { get; } = new ObjectInfo();

        public ValueEditor DefaultEditor { get; set; }

        /// <summary>The operators a condition on this attribute can use.</summary>
        public OperatorList Operations { get; } = new OperatorList();

        public EntityAttr LookupAttr { get; set; }

        /// <summary>The editor of a condition's value; operandIndex counts the condition's expressions (1 is the
        /// operator's first operand). A sub-query operand gets the sub-query editor, the others the attribute's own
        /// editor, else a date editor for dates and a text editor for the rest.</summary>
        public virtual ValueEditor GetValueEditor(Operator op, int operandIndex)
        {
            Operand operand = op != null && operandIndex >= 1 && operandIndex <= op.Operands.Count ? op.Operands[operandIndex - 1] : null;
            if (operand != null && operand.Kind == DataKind.SubQuery)
                return new SubQueryValueEditor();
            if (DefaultEditor != null)
                return DefaultEditor;
            DataType type = operand != null && operand.DataType != DataType.Unknown ? operand.DataType : DataType;
            if (type == DataType.Date || type == DataType.DateTime)
                return new DateValueEditor();
            return new TextValueEditor();
        }

        /// <summary>The entity that holds the attribute.</summary>
        public Entity Entity { get; internal set; }

        public DataModel Model
        {
            get { return Entity != null ? Entity.Model : null; }
        }

        /// <summary>Sets Operations to the model's operators that fit the attribute's data type.</summary>
        public void FillOperatorsWithDefaults(DataModel model)
        {
            Operations.Clear();
            foreach (Operator op in model.Operators)
                if (op.AppliesTo.Count == 0 || op.AppliesTo.Contains(DataType))
                    Operations.Add(op);
        }

        /// <summary>True when the attribute needs query parameters (the base attribute never does).</summary>
        public virtual bool HasParams()
        {
            return false;
        }

        /// <summary>Called when the attribute gets into a model's entity tree.</summary>
        public virtual void OnModelAssignment() { }

        /// <summary>Called when the expression of a virtual attribute changes.</summary>
        protected virtual void ProcessVirtualExpr() { }

        /// <summary>A text telling what the attribute stands for (for display and debugging).</summary>
        protected virtual string GetDataAttrFullExpr()
        {
            return string.Format("{0} ({1})", Caption, ID);
        }

        public virtual void CopyFrom(EntityAttr attr)
        {
            ID = attr.ID;
            Caption = attr.Caption;
            Description = attr.Description;
            kind = attr.kind;
            expr = attr.expr;
            DataType = attr.DataType;
            Size = attr.Size;
            UseInConditions = attr.UseInConditions;
            UseInResult = attr.UseInResult;
            UseInSorting = attr.UseInSorting;
            DefaultEditor = attr.DefaultEditor;
            LookupAttr = attr.LookupAttr;
            Operations.Clear();
            foreach (Operator op in attr.Operations)
                Operations.Add(op);
        }

        public virtual void SaveToDictionary(IDictionary<string, object> dict)
        {
            dict.Add("id", ID);
            dict.Add("caption", Caption);
            dict.Add("desc", Description);
            dict.Add("kind", Utils.EnumName(Kind));
            dict.Add("dataType", Utils.EnumName(DataType));
            dict.Add("size", Size);
            dict.Add("uic", UseInConditions);
            dict.Add("uir", UseInResult);
            dict.Add("uis", UseInSorting);
            if (DefaultEditor != null)
                dict.Add("editor", DefaultEditor.ID);
            List<object> ops = new List<object>();
            foreach (Operator op in Operations)
                ops.Add(op.ID);
            dict.Add("operations", ops);
        }

        #region XML
        /// <summary>Reads one attribute element: each XML attribute through LoadAttribute, then the child nodes.</summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
                LoadAttribute(reader.Name, reader.Value);
            reader.MoveToElement();
            LoadNodes(reader);
        }

        protected virtual void LoadAttribute(string name, string value)
        {
            if (Utils.TextEq(name, "id"))
                ID = value;
            else if (Utils.TextEq(name, "kind"))
            {
                kind = (EntAttrKind)Enum.Parse(typeof(EntAttrKind), value, true);
                if (kind == EntAttrKind.Virtual) ProcessVirtualExpr();
            }
            else if (Utils.TextEq(name, "caption"))
                Caption = value;
            else if (Utils.TextEq(name, "desc"))
                Description = value;
            else if (Utils.TextEq(name, "expr"))
                Expr = value;
            else if (Utils.TextEq(name, "type"))
                DataType = (DataType)Enum.Parse(typeof(DataType), value, true);
            else if (Utils.TextEq(name, "size"))
                Size = long.Parse(value);
            else if (Utils.TextEq(name, "uic"))
                UseInConditions = bool.Parse(value);
            else if (Utils.TextEq(name, "uir"))
                UseInResult = bool.Parse(value);
            else if (Utils.TextEq(name, "uis"))
                UseInSorting = bool.Parse(value);
            else if (Utils.TextEq(name, "editor"))
                DefaultEditor = Model.Editors.FindByID(value);
            else if (Utils.TextEq(name, "ops"))
            {
                Operations.Clear();
                Operations.AddByIDs(Model, value);
            }
        }

        /// <summary>The base attribute has no child nodes: reads up to its end tag.</summary>
        protected virtual void LoadNodes(XmlReader reader)
        {
            Utils.ReadChildren(reader, delegate { });
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Attribute");
            SaveXmlAttributes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveXmlAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("kind", Utils.EnumName(Kind));
            writer.WriteAttributeString("caption", Caption);
            if (!string.IsNullOrEmpty(Description))
                writer.WriteAttributeString("desc", Description);
            writer.WriteAttributeString("expr", Expr);
            writer.WriteAttributeString("type", Utils.EnumName(DataType));
            writer.WriteAttributeString("size", Size.ToString());
            writer.WriteAttributeString("uic", UseInConditions.ToString());
            writer.WriteAttributeString("uir", UseInResult.ToString());
            writer.WriteAttributeString("uis", UseInSorting.ToString());
            if (DefaultEditor != null)
                writer.WriteAttributeString("editor", DefaultEditor.ID);
            List<string> ids = new List<string>();
            foreach (Operator op in Operations)
                ids.Add(op.ID);
            writer.WriteAttributeString("ops", string.Join(",", ids));
        }
        #endregion
    }

    /// <summary>The attributes of an entity; adding one ties it to the entity and its model.</summary>
    public class EntityAttrList : Collection<EntityAttr>
    {
        private Entity owner;

        public EntityAttrList() { }

        internal EntityAttrList(Entity owner) { this.owner = owner; }

        protected override void InsertItem(int index, EntityAttr item)
        {
            base.InsertItem(index, item);
            if (owner != null)
            {
                item.Entity = owner;
                if (owner.Model != null) item.OnModelAssignment();
            }
        }
    }
}
