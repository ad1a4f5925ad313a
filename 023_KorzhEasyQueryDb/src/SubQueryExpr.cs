using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A sub-query used as a value of a condition.
    /// </summary>
    public class SubQueryExpr : EqExpression, ISqlExpression, IDbCondition
    {
        public static string STypeName = "QUERY";

        public SubQueryExpr(DataModel model) { throw new NotImplementedException(); }

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras) { throw new NotImplementedException(); }

        public void GetUsedTables(TableList tables) { throw new NotImplementedException(); }
    }
}
