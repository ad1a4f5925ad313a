/*
 * Keeps an ordered list of sub-expressions and hands each operation to them in order: building the
 * SQL text, the aggregate check, collecting used tables, and saving or loading through XML or a
 * dictionary. Loading replaces the whole list, rebuilding each child through Load with this
 * expression's model.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// An expression made of several sub-expressions; its SQL is theirs, one after another.
    /// </summary>
    public class CompoundExpr : EqExpression, ISqlExpression, IDbCondition
    {
        public static string STypeName = "COMPOUND";

        private readonly List<EqExpression> expressions = new List<EqExpression>();

        public CompoundExpr(DataModel model) : base(model) { }

        public override string TypeName { get { return STypeName; } }

        public List<EqExpression> Expressions { get { return expressions; } }

        /// <summary>
        /// True when any sub-expression is aggregate; false for an empty list.
        /// </summary>
        public override bool IsAggregate { get { return expressions.Exists(e => e.IsAggregate); } }

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras)
        {
            var parts = new List<string>();
            foreach (EqExpression expr in expressions)
                parts.Add(expr is ISqlExpression ? ((ISqlExpression)expr).GetSqlExpr(formats, extras) : expr.Value);
            return string.Join(" ", parts.ToArray());
        }

        public void GetUsedTables(TableList tables)
        {
            // Only children that are IDbCondition add tables; any other child is skipped.
            foreach (EqExpression expr in expressions)
                if (expr is IDbCondition)
                    ((IDbCondition)expr).GetUsedTables(tables);
        }

        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            // Each child is written as an 'Expr' element inside this one, and LoadFromXmlReader
            // reads them back in the same order.
            foreach (EqExpression expr in expressions)
                expr.SaveToXmlWriter(writer, "Expr");
            writer.WriteEndElement();
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            expressions.Clear();
            Utils.ReadChildren(reader, delegate { expressions.Add(Load(reader, model)); });
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            var list = new List<object>();
            foreach (EqExpression expr in expressions)
                list.Add(expr.SaveToDictionary());
            dict["expressions"] = list;
        }

        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            object list;
            expressions.Clear();
            // A missing or non-list 'expressions' entry leaves the list empty; each item must be a
            // dictionary, or the cast throws.
            if (dict.TryGetValue("expressions", out list) && list is System.Collections.IEnumerable)
                foreach (object item in (System.Collections.IEnumerable)list)
                    expressions.Add(Load((IDictionary<string, object>)item, model));
        }
    }
}
