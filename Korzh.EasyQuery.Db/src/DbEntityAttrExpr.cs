using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// An attribute of a DbModel used in a column or a condition; gives its SQL.
    /// </summary>
    public class DbEntityAttrExpr : EntityAttrExpr, ISqlExpression, IDbCondition
    {
        public static string STypeName = "ENTATTR";

        public DbEntityAttrExpr(DataModel model) : base(model) { }

        public DbEntityAttrExpr(DataModel model, EntityAttr attr) : base(model, attr) { }

        public new DbEntityAttr Attribute { get { return (DbEntityAttr)base.Attribute; } }

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras)
        {
            if (Attribute == null)
                throw new Query.Error("The expression has no attribute");
            return Attribute.GetSqlExpr(formats);
        }

        /// <summary>Adds the tables the attribute is taken from.</summary>
        public void GetUsedTables(TableList tables)
        {
            if (Attribute != null)
                tables.AddRange(Attribute.Tables);
        }
    }

    /// <summary>
    /// An attribute of the outer query used inside a sub-query: its SQL uses the table aliases of
    /// the outer level, and it adds no table to the sub-query's FROM (it is no DbEntityAttrExpr, whose
    /// tables a condition adds).
    /// </summary>
    public class ParentEntityAttrExpr : EntityAttrExpr, ISqlExpression, IDbCondition
    {
        public static new string STypeName = "PARENTENTATTR";

        public ParentEntityAttrExpr(DataModel model) : base(model) { }

        public ParentEntityAttrExpr(DataModel model, EntityAttr attr) : base(model, attr) { }

        public override string TypeName { get { return STypeName; } }

        public override bool IsParentExpr { get { return true; } }

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras)
        {
            if (Attribute == null)
                throw new Query.Error("The expression has no attribute");
            DbQueryFormats parentFormats = new DbQueryFormats();
            parentFormats.CopyFrom(formats);
            parentFormats.SubQueryLevel = Math.Max(formats.SubQueryLevel - 1, 0);
            return ((DbEntityAttr)Attribute).GetSqlExpr(parentFormats);
        }

        public void GetUsedTables(TableList tables) { }
    }
}
