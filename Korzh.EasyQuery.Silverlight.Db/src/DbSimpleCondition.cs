/*
 * Implements the database form of a single condition. It reports the tables its operator and
 * attribute expressions need. For query-kind operands it builds sub-query expressions, and it asks
 * for HAVING placement when any attribute expression is aggregate. A small creator class builds
 * instances from a model during loading.
 */
using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbSimpleCondition : SimpleCondition, IDbCondition
    {
        /// <summary>
        /// A disabled condition adds nothing. Tables come from the operator when it is a
        /// DbOperator, and from each attribute expression whose attribute is set. No duplicates are
        /// filtered here.
        /// </summary>
        public void GetUsedTables(TableList usedTables)
        {
            if (!Enabled) return;

            if (Operator is DbOperator)
            {
                DbOperator op = (DbOperator)Operator;
                usedTables.AddRange(op.Tables);
            }
            foreach(EqExpression expr in Expressions)
                if (expr is DbEntityAttrExpr)
                {
                    DbEntityAttrExpr dbExpr = (DbEntityAttrExpr) expr;
                    DbEntityAttr attr = (DbEntityAttr) dbExpr.Attribute;
                    if (attr != null)
                    {
                        usedTables.AddRange(attr.Tables);
                    }
                }
        }

        /// <summary>
        /// A query-kind operand gets a sub-query expression seeded with the operand's default text;
        /// all other kinds use the base construction.
        /// </summary>
        protected override EqExpression CreateValueExprByOperand(Operand opnd)
        {
            EqExpression expr = null;
            if (opnd.Kind == DataKind.Query)
            {
                expr = new SubQueryExpr(Model);
                expr.Text = opnd.DefaultText;
            }
            else
            {
                expr = base.CreateValueExprByOperand(opnd);
            }
            return expr;
        }

        public DbSimpleCondition(DataModel model) : base(model) { }
        public DbSimpleCondition(Query query) : base(query) { }
        #region Static and overrides
        public static string STypeName
        {
            get { return "SMPL"; }
        }

        public override string TypeName
        {
            get { return STypeName; }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// One aggregate attribute among the expressions is enough to return true.
        /// </summary>
        protected override bool GetHaving()
        {
            foreach (EqExpression expr in Expressions)
            {
                if (expr is DbEntityAttrExpr)
                {
                    DbEntityAttr attr = ((DbEntityAttrExpr)expr).Attribute;
                    if (attr.IsAggregate) return true;
                }
            }

            return false;
        }


        #endregion
    }

    internal class DbSimpleConditionCreator : IConditionCreator
    {
        #region IConditionCreator Members
        public Condition Create(DataModel model)
        {
            return new DbSimpleCondition(model);
        }
        #endregion
    }

}
