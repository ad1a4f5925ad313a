/*
 * Represents a physical database table and turns it into SQL text. GetSqlName builds the name,
 * optionally qualified by database and schema. GetSqlExpr picks either the alias or that name for
 * column references, and GetFromExpr adds the alias and any table hints for the FROM clause. Name,
 * Hints and Quote round-trip through the XML attribute hooks, and setting Name keeps an untouched
 * Alias in step with it.
 */
using System;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbTable : Table
    {
        bool quote = false;
        string name = "";	
	    string hints = "";

        public DbTable()
            : base()
        {
        }

        /// <summary>
        /// Copies the base table state, then copies the DbTable fields only when the source is a
        /// DbTable; if the copied Alias is empty, the Name setter fills it from Name.
        /// </summary>
        public DbTable(Table source)
            : base(source)
        {
            if (source is DbTable)
            {
                Name  = ((DbTable)source).Name;
                Hints = ((DbTable)source).Hints;
                Quote = ((DbTable)source).Quote;
            }
        }
       
        public string Name
        {
            get { return name; }
            // The alias follows the name while it is empty or still equal to the old name. Name
            // "Orders" with Alias "" sets Alias to "Orders", and a later Name "Ord2" moves it to
            // "Ord2", while a custom Alias "o" is kept.
            set 
            {
                if (Alias == String.Empty || Alias == Name)
                    Alias = value;
                name = value; 
            }
        }


        public string Hints
        {
            get { return hints; }
            set { hints = value; }
        }
       
        public bool Quote
        {
            get { return quote; }
            set { quote = value; }
        }
    
        /// <summary>
        /// Quote set to true forces quoting regardless of the base rule.
        /// </summary>
        protected override bool NeedQuote(string s)
        {
            return Quote || base.NeedQuote(s);
        }
       
        protected override string GetCalcAlias()
        {
            return name;
        }
      
        public override string FullName
        {
            // Display form, for example DBName "Shop", SchemaName "dbo", Name "Orders" and Alias
            // "O" give "Shop:dbo.Orders (O)".
            get 
            {
                StringBuilder sb = new StringBuilder(70);
                if (DBName != "")
                    sb.Append(DBName + ":");
                if (SchemaName != "")
                    sb.Append(SchemaName + ".");

                sb.Append(Name);
                if (Alias != "")
                    sb.Append(" (" + Alias + ")");
                return sb.ToString();
            }
        }
     
        public override string GetSqlName(DbQueryFormats formats)
        {
            object objEFPropName;
            // Under Entity Framework syntax, a stored "ef_propname" entry replaces the whole name.
            if (formats.SqlSyntax == SqlSyntax.EntityFramework &&
                this.Info.TryGetValue("ef_propname", out objEFPropName))
            {
                return objEFPropName.ToString();
            }
            var tblName = QuoteIfNecessary(Name, formats);
            // The table's own schema wins over the format's default. With UseSchema and UseDbName
            // on, DB "Shop", no schema and default "dbo", the result is Shop.dbo.Orders, with each
            // part quoted as needed.
            var schemaName = SchemaName != String.Empty ? SchemaName : formats.DefaultSchemaName;
            if (formats.UseSchema && schemaName != String.Empty)
                tblName = QuoteIfNecessary(schemaName, formats) + '.' + tblName;
            if (formats.UseDbName && DBName != String.Empty)
                tblName = QuoteIfNecessary(DBName, formats) + '.' + tblName;
            return tblName;
        }

        public override string GetSqlExpr(DbQueryFormats formats)
        {
            // The alias is used only when it is set and either aliases are on or the table sits
            // inside a subquery; these are the same cases in which GetFromExpr declares it.
            if (Alias != "")
            {
                if (formats.UseTableAlias ||
                    formats.SubQueryLevel > 0)
                    return ComposeAlias(formats);
            }
            return GetSqlName(formats);
        }
     
        public override string GetFromExpr(DbQueryFormats formats)
        {
            string s = GetSqlName(formats);
            if (formats.UseTableAlias || formats.SubQueryLevel > 0)
            {
                // Oracle does not take AS before a table alias, so it is left out there.
                if ((formats.SqlSyntax != SqlSyntax.Oracle) && formats.UseAsInFrom)
                    s = s + " AS";
                s = s + " " + ComposeAlias(formats);
            }
            if (!String.IsNullOrEmpty(Hints))
            {
                string hint = Hints.Trim();
                // Hints without parentheses are wrapped, so "NOLOCK" becomes " WITH ( NOLOCK )".
                if (!hint.StartsWith("("))
                    hint = "( " + hint + " )";
                s = s + " WITH " + hint;
            }
            return s;
        }


        public override string ToString()
        {
            return FullName;
        }

        protected override void ProcessAttribute(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "name"))
                this.Name = reader.Value;
            else
            if (Utils.TextEq(reader.Name, "hints"))
                this.Hints = reader.Value;
            else
            if (Utils.TextEq(reader.Name, "quote"))
                this.Quote = Boolean.Parse(reader.Value);
            else
                base.ProcessAttribute(reader);
        }

        /// <summary>
        /// Quote is written via bool.ToString as True or False, which Boolean.Parse in
        /// ProcessAttribute reads back.
        /// </summary>
        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("hints", this.Hints);
            writer.WriteAttributeString("quote", this.Quote.ToString());
        }

        protected override string GetTableClass()
        {
            return "db";
        }

        public override string GetTableName()
        {
            return Name;
        }
    }
}
