namespace Korzh.EasyQuery.Db {
    /// <summary>
    /// Identifier of a TableLink'ss Condition type
    /// </summary>
    public enum LinkCondType {
        /// <summary>
        /// The type names which side is a field and which is an expression; for example, FieldExpr
        /// means Expr1 is a field and Expr2 is a raw expression.
        /// </summary>
        FieldField, FieldExpr, ExprField, ExprExpr, CustomExpr
    }
}
