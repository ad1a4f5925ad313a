using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// An expression made of several sub-expressions.
    /// </summary>
    public class CompoundExpr : EqExpression, ISqlExpression, IDbCondition
    {
        public static string STypeName = "COMPOUND";

        public CompoundExpr(DataModel model) { throw new NotImplementedException(); }

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras) { throw new NotImplementedException(); }

        public void GetUsedTables(TableList tables) { throw new NotImplementedException(); }
    }
}
