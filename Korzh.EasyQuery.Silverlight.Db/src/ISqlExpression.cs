/*
 * Defines IDbCondition, which reports used tables into a supplied TableList, and ISqlExpression,
 * which extends it with SQL text generation.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public interface IDbCondition
    {
        void GetUsedTables(TableList usedTables);
    }

    public interface ISqlExpression : IDbCondition
    {
        /// <summary>
        /// Extras defaults to null, so callers may pass only the formats.
        /// </summary>
        string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null);
    }
}
