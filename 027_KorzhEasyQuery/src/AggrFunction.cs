using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An aggregate function: SqlExpr is its template, e.g. "COUNT({expr1})".
    /// </summary>
    public class AggrFunction
    {
        public AggrFunction() { }

        public AggrFunction(string id, string caption, string sqlExpr)
        {
            ID = id;
            Caption = caption;
            SqlExpr = sqlExpr;
        }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string SqlExpr { get; set; } = "";
    }

    public class AggrFunctionList : Collection<AggrFunction>
    {
        public AggrFunction FindByID(string id)
        {
            foreach (AggrFunction func in this)
                if (Utils.TextEq(func.ID, id)) return func;
            return null;
        }
    }
}
