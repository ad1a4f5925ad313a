using System;
using System.Collections.Generic;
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
        private readonly List<EqExpression> expressions = new List<EqExpression>();

        public SimpleCondition(DataModel model) : base(model) { }

        public SimpleCondition(Query query) : base(query) { }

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

        public List<EqExpression> Expressions { get { return expressions; } }

        public EntityAttr BaseAttr
        {
            get { return BaseExpr is EntityAttrExpr ? ((EntityAttrExpr)BaseExpr).Attribute : null; }
        }

        public EqExpression BaseExpr
        {
            get { return expressions.Count > 0 ? expressions[0] : null; }
            set
            {
                if (expressions.Count == 0)
                    expressions.Add(value);
                else
                    expressions[0] = value;
                RecreateValueExprs();
                Changed();
            }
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
                    expressions[i + 1] = newExpr;
                else
                    expressions.Add(newExpr);
            }
            if (expressions.Count > oper.Operands.Count + 1)
                expressions.RemoveRange(oper.Operands.Count + 1, expressions.Count - oper.Operands.Count - 1);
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
}
