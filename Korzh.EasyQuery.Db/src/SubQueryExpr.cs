using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A sub-query used as a value of a condition. Its value is the sub-query saved as XML; its
    /// SQL is the sub-query's SELECT in brackets, with the table aliases of the next level.
    /// </summary>
    public class SubQueryExpr : EqExpression, ISqlExpression, IDbCondition
    {
        public static string STypeName = "QUERY";

        public SubQueryExpr(DataModel model) : base(model)
        {
            kind = DataKind.SubQuery;
        }

        public override string TypeName { get { return STypeName; } }

        /// <summary>Builds the sub-query; its parameters go to the outer query's list when there is one.</summary>
        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras)
        {
            DbQuery subQuery = new DbQuery();
            subQuery.Model = model;
            subQuery.LoadFromString(Value);
            subQuery.Formats.CopyFrom(formats);
            subQuery.Formats.SubQueryLevel = formats.SubQueryLevel + 1;
            SqlQueryBuilder builder = new SqlQueryBuilder(subQuery, extras != null ? extras.Parameters : null);
            if (extras != null && extras.IsParamMode)
                builder.BuildParamSQL();
            else
                builder.BuildSQL();
            return "(" + builder.Result.SQL + ")";
        }

        /// <summary>The sub-query's tables stay in its own FROM, so it adds none to the outer query.</summary>
        public void GetUsedTables(TableList tables) { }
    }
}
