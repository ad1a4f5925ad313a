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

        public virtual string GetSqlExpr(DbQueryFormats formats, SqlExtras extras) { throw new NotImplementedException(); }

        public virtual void GetUsedTables(TableList tables) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// An attribute of the outer query used inside a sub-query.
    /// </summary>
    public class ParentEntityAttrExpr : DbEntityAttrExpr
    {
        public static new string STypeName = "PARENTENTATTR";

        public ParentEntityAttrExpr(DataModel model) : base(model) { }

        public ParentEntityAttrExpr(DataModel model, EntityAttr attr) : base(model, attr) { }
    }
}
