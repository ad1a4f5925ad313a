using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An aggregate function: SqlExpr is its template, e.g. "COUNT({expr1})".
    /// </summary>
    public class AggrFunction
    {
        public AggrFunction(string id, string caption, string sqlExpr)
        {
            ID = id;
            Caption = caption;
            SqlExpr = sqlExpr;
        }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string SqlExpr { get; set; } = "";

        /// <summary>The kinds of types the function takes, by its ID as DbColumn chooses them: SUM and AVG numbers,
        /// MIN and MAX numbers and times, COUNT and any other function every type.</summary>
        public AggrAppliedTypes AppliedToTypes
        {
            get
            {
                if (ID == "SUM" || ID == "AVG")
                    return AggrAppliedTypes.NumberType;
                if (ID == "MIN" || ID == "MAX")
                    return AggrAppliedTypes.NumberType | AggrAppliedTypes.TimeType;
                return AggrAppliedTypes.AnyType;
            }
        }
    }

    [Flags]
    public enum AggrAppliedTypes
    {
        NumberType = 1, TimeType = 2, AnyType = 4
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
