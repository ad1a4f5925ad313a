using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    public interface IExpressionCreator
    {
        EqExpression Create(DataModel model);
    }

    /// <summary>
    /// The base of every expression of a query (attributes, constants, aggregates, sub-queries...).
    /// </summary>
    public abstract class EqExpression
    {
        protected string text = "";

        protected EqExpression() { }

        public static void RegisterType(string typeName, IExpressionCreator creator) { throw new NotImplementedException(); }

        public static EqExpression Create(string typeName, DataModel model) { throw new NotImplementedException(); }

        public static string ApplyCustomFunc(string func, string sql) { throw new NotImplementedException(); }

        public event EventHandler ContentChange;

        protected void OnContentChange(EventArgs e) { throw new NotImplementedException(); }

        public string Text { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public virtual string Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public virtual string TypeName { get { throw new NotImplementedException(); } }

        public virtual bool IsAggregate { get { throw new NotImplementedException(); } }

        public DataType DataType { get { throw new NotImplementedException(); } }

        public DataKind Kind { get { throw new NotImplementedException(); } }

        public string CustomFunc { get { throw new NotImplementedException(); } }

        public void AssignExpr(EqExpression source) { throw new NotImplementedException(); }

        public virtual void SetContentSilent(string value, string text) { throw new NotImplementedException(); }

        protected void WriteXmlTagStart(XmlWriter writer, string tagName) { throw new NotImplementedException(); }

        public virtual void LoadFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        public virtual void SaveToXmlWriter(XmlWriter writer, string tagName) { throw new NotImplementedException(); }

        public virtual void LoadFromDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }

        public IDictionary<string, object> SaveToDictionary() { throw new NotImplementedException(); }

        protected virtual void SaveToDictionaryCore(IDictionary<string, object> dict) { throw new NotImplementedException(); }
    }

    /// <summary>A constant value (or list of values) of a condition.</summary>
    public class ConstExpr : EqExpression
    {
        public ConstExpr(DataType dataType) { throw new NotImplementedException(); }
    }

    /// <summary>An attribute of the model used in a column or a condition.</summary>
    public class EntityAttrExpr : EqExpression
    {
        public EntityAttrExpr(DataModel model) { throw new NotImplementedException(); }

        public EntityAttrExpr(DataModel model, EntityAttr attr) { throw new NotImplementedException(); }

        public EntityAttr Attribute { get { throw new NotImplementedException(); } }

        public bool IsParentExpr { get { throw new NotImplementedException(); } }
    }

    /// <summary>An aggregate function applied to an expression.</summary>
    public class AggrFuncExpr : EqExpression
    {
        protected AggrFunction function;
        protected EqExpression argument;
        protected bool distinct;

        public AggrFuncExpr(DataModel model, string funcID, EqExpression argExpr) { throw new NotImplementedException(); }

        public EqExpression Argument { get { throw new NotImplementedException(); } }

        public AggrFunction Function { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public bool Distinct { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    }
}
