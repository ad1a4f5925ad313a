using System;
using System.Text;

namespace Korzh.EasyQuery
{
    public interface IQueryBuilder
    {
        object ResultObject { get; }
    }

    /// <summary>
    /// The base of the query builders (SQL, Entity SQL, filter expressions).
    /// </summary>
    public abstract class BaseQueryBuilder : IQueryBuilder
    {
        protected bool _isParamMode;
        protected QueryParamList _queryParams;
        protected string escapeDef = "";
        protected string condFieldName = "";

        protected BaseQueryBuilder(Query query, QueryParamList queryParams) { throw new NotImplementedException(); }

        public Query Query { get { throw new NotImplementedException(); } }

        public QueryFormats Formats { get { throw new NotImplementedException(); } }

        public DataModel Model { get { throw new NotImplementedException(); } }

        public virtual object ResultObject { get { throw new NotImplementedException(); } }

        public virtual string GetParamExpr(string id) { throw new NotImplementedException(); }

        protected void ResetParamsIfNeeded() { throw new NotImplementedException(); }

        protected string AddWildSymbols(Operator op, string value) { throw new NotImplementedException(); }

        protected string CalcScalarExpr(Condition cond, string value, DataType dataType, ScalarExprOptions options) { throw new NotImplementedException(); }

        protected void ProcessMacros(Condition cond, StringBuilder sql, DataType dataType, ScalarExprOptions options) { throw new NotImplementedException(); }

        protected virtual string ProcessScalarValue(Condition cond, string value, DataType dataType, ScalarExprOptions options) { throw new NotImplementedException(); }
    }
}
