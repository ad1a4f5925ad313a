/*
 * Represents a table defined by a SQL expression instead of a stored name. References use the
 * composed alias, and the FROM clause wraps Expr in parentheses followed by that alias, as in
 * "(SELECT ...) alias". Expr round-trips through the "expr" XML attribute.
 */
using System.Xml;
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class VirtualTable : Table
    {
        private string expr;

        public string Expr
        {
            get { return expr; }
            set { expr = value; }
        }

        public override string GetSqlName(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        public override string GetSqlExpr(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        public override string GetFromExpr(DbQueryFormats formats)
        {
            // No AS keyword or hints are added, unlike DbTable.
            string s = "(" + Expr + ")";
            s = s + " " + ComposeAlias(formats);
            return s;
        }

        public override string ToString()
        {
            return FullName;
        }

        protected override void ProcessAttribute(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "expr"))
                this.Expr = reader.Value;
            else
                base.ProcessAttribute(reader);
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            writer.WriteAttributeString("expr", this.Expr);
        }

        protected override string GetTableClass()
        {
            return "virt";
        }
    }
}
