using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A condition made of an operator and its expressions (e.g. "Customer.Name starts with 'A'").
    /// Expressions[0] is the tested expression (BaseExpr); the others are the operator's operands.
    /// </summary>
    public class SimpleCondition : Condition
    {
        public static string STypeName = "SMPL";

        private Operator oper;
        private readonly ExpressionList expressions;

        public SimpleCondition(DataModel model) : base(model) { expressions = new ExpressionList(this); }

        public SimpleCondition(Query query) : base(query) { expressions = new ExpressionList(this); }

        public override string TypeName { get { return STypeName; } }

        /// <summary>Setting the operator makes the value expressions its operands ask for (values of the same kind are kept).</summary>
        public Operator Operator
        {
            get { return oper; }
            set
            {
                oper = value;
                RecreateValueExprs();
                Changed();
            }
        }

        /// <summary>The operand that describes the tested expression: a scalar of its data type.</summary>
        public Operand DefaultOperand
        {
            get { return new Operand { Kind = DataKind.Scalar, DataType = BaseExpr != null ? BaseExpr.DataType : DataType.Unknown }; }
        }

        public ExpressionList Expressions { get { return expressions; } }

        public EntityAttr BaseAttr
        {
            get { return BaseExpr is EntityAttrExpr ? ((EntityAttrExpr)BaseExpr).Attribute : null; }
        }

        /// <summary>Setting it, or a change of its content (another attribute), sets the condition up for it: the attribute's
        /// first operator when there is none (as Query.AddSimpleCondition picks it) and the value expressions.</summary>
        public EqExpression BaseExpr
        {
            get { return expressions.Count > 0 ? expressions[0] : null; }
            set
            {
                if (expressions.Count > 0)
                    expressions[0] = value;
                else {
                    expressions.Add(value);
                    OnBaseExprChanged();
                }
            }
        }

        internal void OnBaseExprChanged()
        {
            EntityAttr attr = BaseAttr;
            if (oper == null && attr != null) {
                OperatorList operators = attr.Operations.Count > 0 || Model == null ? attr.Operations : Model.Operators;
                if (operators.Count > 0)
                    oper = operators[0];
            }
            RecreateValueExprs();
            Changed();
        }

        internal void ExprContentChange(object sender, EventArgs e)
        {
            if (sender == BaseExpr)
                OnBaseExprChanged();
        }

        private void RecreateValueExprs()
        {
            if (oper == null || expressions.Count == 0)
                return;
            for (int i = 0; i < oper.Operands.Count; i++) {
                EqExpression newExpr = CreateValueExprByOperand(oper.Operands[i]);
                EqExpression oldExpr = i + 1 < expressions.Count ? expressions[i + 1] : null;
                if (oldExpr != null && oldExpr.TypeName == newExpr.TypeName && oldExpr.Kind == newExpr.Kind && oldExpr.DataType == newExpr.DataType)
                    continue;
                if (oldExpr != null)
                    expressions.RemoveAt(i + 1);
                expressions.Insert(i + 1, newExpr);
            }
            while (expressions.Count > oper.Operands.Count + 1)
                expressions.RemoveAt(expressions.Count - 1);
        }

        protected override bool GetIsHaving()
        {
            return GetHaving();
        }

        /// <summary>True when one of the expressions is an aggregate.</summary>
        protected virtual bool GetHaving()
        {
            foreach (EqExpression expr in expressions)
                if (expr.IsAggregate)
                    return true;
            return false;
        }

        /// <summary>Makes the value expression for one operand of the operator: a constant of the tested expression's type.</summary>
        protected virtual EqExpression CreateValueExprByOperand(Operand operand)
        {
            DataType type = operand.DataType != DataType.Unknown ? operand.DataType : DefaultOperand.DataType;
            ConstExpr expr = new ConstExpr(Model, type, operand.Kind);
            expr.SetContentSilent(operand.DefaultText, operand.DefaultText);
            return expr;
        }

        protected override void SaveNodes(XmlWriter writer)
        {
            writer.WriteStartElement("Operator");
            writer.WriteAttributeString("id", oper != null ? oper.ID : "");
            writer.WriteEndElement();
            writer.WriteStartElement("Expressions");
            foreach (EqExpression expr in expressions)
                expr.SaveToXmlWriter(writer, "Expr");
            writer.WriteEndElement();
        }

        protected override void LoadNode(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "Operator"))
                oper = FindOperator(reader.GetAttribute("id"));
            else if (Utils.TextEq(reader.Name, "Expressions")) {
                expressions.Clear();
                Utils.ReadChildren(reader, delegate { expressions.Add(EqExpression.Load(reader, Model)); });
            }
        }

        /// <summary>An operator the model does not know becomes the model's null operator.</summary>
        private Operator FindOperator(string id)
        {
            Operator result = Model.Operators.FindByID(id);
            return result ?? Model.CreateNullOperator();
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["operatorID"] = oper != null ? oper.ID : "";
            var list = new List<object>();
            foreach (EqExpression expr in expressions)
                list.Add(expr.SaveToDictionary());
            dict["expressions"] = list;
        }

        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            base.LoadFromDictionary(dict);
            oper = FindOperator(DictUtils.GetString(dict, "operatorID", ""));
            expressions.Clear();
            foreach (IDictionary<string, object> exprDict in DictUtils.GetList(dict, "expressions"))
                expressions.Add(EqExpression.Load(exprDict, Model));
        }
    }

    /// <summary>The expressions of a simple condition. Setting one tells the query (the base expression, index 0, as BaseExpr
    /// does); the condition follows the content of its base expression. Adding, inserting and removing raise nothing.</summary>
    public class ExpressionList : Collection<EqExpression>
    {
        private readonly SimpleCondition owner;

        public ExpressionList(SimpleCondition owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, EqExpression item)
        {
            base.InsertItem(index, item);
            item.ContentChange += owner.ExprContentChange;
        }

        protected override void RemoveItem(int index)
        {
            this[index].ContentChange -= owner.ExprContentChange;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, EqExpression item)
        {
            this[index].ContentChange -= owner.ExprContentChange;
            base.SetItem(index, item);
            item.ContentChange += owner.ExprContentChange;
            if (index == 0)
                owner.OnBaseExprChanged();
            else
                owner.Changed();
        }

        protected override void ClearItems()
        {
            foreach (EqExpression expr in this)
                expr.ContentChange -= owner.ExprContentChange;
            base.ClearItems();
        }
    }
}
