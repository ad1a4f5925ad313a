/*
 * Supplies the factory that creates a CompoundExpr bound to the given data model.
 */
using System.Xml.Serialization;

namespace Korzh.EasyQuery.Db
{
    class CompoundExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new CompoundExpr(model);
        }
    }
}
