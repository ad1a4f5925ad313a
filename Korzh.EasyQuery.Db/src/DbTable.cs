/*
 * Models a named physical table for SQL generation. Name, schema and database names are quoted
 * through the Table base helpers and combined into the qualified name, the FROM entry (with alias
 * and optional WITH hints) and the reference used elsewhere in a query. Name, Hints and Quote are
 * read from and written to XML attributes on top of the base Table attributes. Copying from
 * another Table carries these three values over only when the source is itself a DbTable.
 */
using System;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The representation of a table in a database.
    /// </summary>
    public class DbTable : Table
    {
        private bool quote;
        private string name = "";
        private string hints = "";

        public DbTable()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DbTable class by copying the properties from another
        /// </summary>
        /// <param name="source">Any Table object </param>
        public DbTable(Table source) : base(source) {
            // Only a DbTable source has Name, Hints and Quote; other Table kinds contribute just
            // what the base constructor copies.
            if (source is DbTable) {
                Name = ((DbTable)source).Name;
                Hints = ((DbTable)source).Hints;
                Quote = ((DbTable)source).Quote;
            }
        }

        public string Name {
            get {
                return name;
            }
            set {
                // Keeps the alias following the name while it is unset or still equal to the old
                // name. With Name "Orders" and Alias "Orders", setting Name to "Sales" also makes
                // Alias "Sales". A distinct alias such as "o" is left as is.
                if ((Alias == string.Empty) || (Alias == name))
                {
                    Alias = value;
                }
                name = value;
            }
        }

        /// <summary>
        /// Sometimes we need to add additional hints to a table inside FROM SELECT query.
        /// This property allows as to specify these hints if necessary.
        /// </summary>
        public string Hints {
            get {
                return hints;
            } set {
                hints = value;
            }
        }

        public bool Quote {
            get {
                return quote;
            }
            set {
                quote = value;
            }
        }

        /// <summary>
        /// Quote forces quoting of every identifier this table renders; otherwise the base rule
        /// decides per string.
        /// </summary>
        protected override bool NeedQuote(string s)
        {
            return Quote || base.NeedQuote(s);
        }


        /// <summary>
        /// An unset alias falls back to the table name, so Alias reads as Name until it is set
        /// explicitly.
        /// </summary>
        protected override string GetCalcAlias()
        {
            return name;
        }

        /// <summary>
        /// Display form: DBName "Sales", SchemaName "dbo", Name "Orders" and Alias "o" give
        /// "Sales:dbo.Orders (o)". With no alias set, this becomes "dbo.Orders (Orders)".
        /// </summary>
        public override string FullName {
            get {
                StringBuilder sb = new StringBuilder(70);
                if (DBName != "") {
                    sb.Append(DBName + ":");
                }
                if (SchemaName != "") {
                    sb.Append(SchemaName + ".");
                }
                sb.Append(Name);
                if (Alias != "") {
                    sb.Append(" (" + Alias + ")");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// For EntitySql, a stored "ef_propname" info value replaces everything. Otherwise the name
        /// is quoted if needed, then prefixed by the schema and the database name when those
        /// formats flags are on, e.g. "Sales.dbo.Orders".
        /// </summary>
        public override string GetSqlName(DbQueryFormats formats)
        {
            if (formats.SqlSyntax == SqlSyntax.EntitySql && Info.TryGetValue("ef_propname", out var prevname)) {
                return prevname.ToString();
            }
            string s = QuoteIfNecessary(Name, formats);
            // The table's own schema wins; the formats default is used only when it is empty.
            var sch = SchemaName != string.Empty ? SchemaName : formats.DefaultSchemaName;
            if (formats.UseSchema && sch != string.Empty)
            {
                s = QuoteIfNecessary(sch, formats) + '.' + s;
            }
            if (formats.UseDbName && DBName != string.Empty)
            {
                s = QuoteIfNecessary(DBName, formats) + '.' + s;
            }
            return s;
        }

        /// <summary>
        /// References use the composed alias when aliases are on or inside a subquery, and the
        /// qualified name otherwise.
        /// </summary>
        public override string GetSqlExpr(DbQueryFormats formats)
        {
            if (Alias != "")
            {
                if (formats.UseTableAlias || formats.SubQueryLevel > 0)
                    return ComposeAlias(formats);
            }
            return GetSqlName(formats);
        }

        /// <summary>
        /// FROM entry: the qualified name, then in aliased or subquery mode an optional "AS" (never
        /// for Oracle) and the composed alias, then any hints.
        /// </summary>
        public override string GetFromExpr(DbQueryFormats formats)
        {
            string res = GetSqlName(formats);
            if (formats.UseTableAlias || formats.SubQueryLevel > 0)
            {
                if (formats.SqlSyntax != SqlSyntax.Oracle &&  formats.UseAsInFrom)
                {
                    res += " AS";
                }
                res = res + ' ' + ComposeAlias(formats);
            }
            if (!string.IsNullOrEmpty(Hints))
            {
                string s = Hints.Trim();
                // Hints not already starting with "(" are wrapped, so "NOLOCK" becomes "WITH (
                // NOLOCK )".
                if (!s.StartsWith("("))
                {
                    s = "( " + s + " )";
                }
                res = res + " WITH " + s;
            }
            return res;
        }

        public override string ToString()
        {
            return FullName;
        }

        #region Reading and Writing XML 
        /// <summary>
        /// Handles the DbTable-specific attributes and passes any other to the base. Quote uses
        /// bool.Parse, so a value other than "True" or "False" (any case) throws FormatException.
        /// </summary>
        protected override void ProcessAttribute(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "name"))
            {
                Name = reader.Value;
            }
            else if (Utils.TextEq(reader.Name, "hints"))
            {
                Hints = reader.Value;
            }
            else if (Utils.TextEq(reader.Name, "quote"))
            {
                Quote = bool.Parse(reader.Value);
            }
            else
            {
                base.ProcessAttribute(reader);
            }
        }

        /// <summary>
        /// Base attributes are written first, including the "class" marker that CreateByClass reads
        /// back.
        /// </summary>
        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("hints", Hints);
            writer.WriteAttributeString("quote", Quote.ToString());
        }

        /// <summary>
        /// Table.CreateByClass creates a DbTable for any marker other than "virt", so this one maps
        /// back here.
        /// </summary>
        protected override string GetTableClass()
        {
            return "db";
        }

        #endregion

        public override string GetTableName() {
            return Name;
        }

    }
}
