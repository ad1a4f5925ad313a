/*
 * Table backed by subquery text: its name and references are both the composed alias, and its FROM
 * entry wraps Expr in parentheses followed by that alias. Expr round-trips through an "expr" XML
 * attribute, and the "virt" class marker makes Table.CreateByClass recreate this type.
 */
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    ///  The represetantion of a virtual table (sub-query, anothe query view)
    /// </summary>
    public class VirtualTable : Table {

        public VirtualTable() : base() {
        }

        private string expr;

        /// <summary>
        /// Returns the subquery text
        /// </summary>
        public string Expr {
            get {
                return expr;
            }
            set {
                expr = value;
            }
        }

        /// <summary>
        /// There is no physical name, so the composed alias is used; it falls back to "tbl" when no
        /// alias is set.
        /// </summary>
        public override string GetSqlName(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        public override string GetSqlExpr(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        /// <summary>
        /// Example: Expr "SELECT * FROM Orders" with alias "q" at level 0 gives "(SELECT * FROM
        /// Orders) q"; no AS is written and Expr is inserted unchanged.
        /// </summary>
        public override string GetFromExpr(DbQueryFormats formats)
        {
            string res = "(" + Expr + ")";
            res = res + ' ' + ComposeAlias(formats);
            return res;
        }

        public override string ToString() {
            return FullName;
        }

        #region Reading and Writing into Xml

        protected override void ProcessAttribute(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "expr")) {
                Expr = reader.Value;
            } else {
                base.ProcessAttribute(reader);
            }
        }
        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            writer.WriteAttributeString("expr", Expr);
        }

        protected override string GetTableClass() {
            return "virt";
        }
        #endregion
    }
}
