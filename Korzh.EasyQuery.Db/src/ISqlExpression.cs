/*
 * Condition that can also render its SQL text for given formats and optional extras.
 */
namespace Korzh.EasyQuery.Db
{
    public interface ISqlExpression : IDbCondition
    {
        string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null);
    }
}
