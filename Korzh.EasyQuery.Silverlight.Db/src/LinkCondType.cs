/*
 * Lists five link condition kinds: four field and expression pairings, plus a custom expression.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public enum LinkCondType
    {
        FieldField,
        FieldExpr,
        ExprField,
        ExprExpr,
        CustomExpr
    }
}
