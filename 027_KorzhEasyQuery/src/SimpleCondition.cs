using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A condition made of an operator and its expressions (e.g. "Customer.Name starts with 'A'").
    /// </summary>
    public class SimpleCondition : Condition
    {
        public static string STypeName = "SMPL";

        public SimpleCondition(DataModel model) { throw new NotImplementedException(); }

        public SimpleCondition(Query query) { throw new NotImplementedException(); }

        public Operator Operator { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public Operand DefaultOperand { get { throw new NotImplementedException(); } }

        public List<EqExpression> Expressions { get { throw new NotImplementedException(); } }

        public EntityAttr BaseAttr { get { throw new NotImplementedException(); } }

        public EqExpression BaseExpr { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        protected virtual bool GetHaving() { throw new NotImplementedException(); }

        protected virtual EqExpression CreateValueExprByOperand(Operand operand) { throw new NotImplementedException(); }
    }
}
