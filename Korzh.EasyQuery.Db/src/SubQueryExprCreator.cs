/*
 * Supplies the factory that creates a SubQueryExpr for a data model.
 */
namespace Korzh.EasyQuery.Db
{
    class SubQueryExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new SubQueryExpr(model);
        }
    }
}
