/*
 * Abstract base for tables in the model. It holds the alias, schema, database, layout, priority,
 * category, extra condition, parameters and the links touching the table. It also supplies the
 * alias composition and identifier quoting that subclasses use to build SQL. Subclasses supply the
 * qualified name and FROM entry, may change the fallback alias and quoting rule, and extend XML
 * attribute handling. Loading reads every attribute first, then child elements; saving writes a
 * Table element with attributes, then parameter nodes.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The base class for all DB table representations.
    /// In fact we have DbTable for a physical DB table and VirtualTable for a virtual one (subqueries, etc.)
    /// </summary>
    public abstract class Table : IComparable<Table> {

        // we keep this to fix the DB-schema
        internal string categoryName = null;

        public abstract string GetSqlName(DbQueryFormats formats);

        public abstract string GetFromExpr(DbQueryFormats formats);

        public TableCategory Category { get; set; } = null;

        private string dbname = "";

        /// <summary>
        /// Kept in step by TableLink: a link adds itself here when its table is set while it
        /// belongs to a list. It removes itself when the table changes or the link leaves the list.
        /// </summary>
        public readonly TableLinkList Links = new TableLinkList();

        private Dictionary<string, object> info = new Dictionary<string, object>();

        public Table()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Table class by copying the properties from another Table
        /// </summary>
        /// <param name="source"></param>
        public Table(Table source)
        {
            SchemaName = source.SchemaName;
            DBName = source.DBName;
            Alias = source.Alias;
        }

        /// <summary>
        /// Additional table properties and getters/setters for Entity-Framework and XPO support
        /// </summary>
        public IDictionary<string, object> Info => info;

        /// <summary>
        /// Skips duplicates, since a link can register itself both from SetParent and from its
        /// table setters.
        /// </summary>
        protected internal void EnsureLinkExistence(TableLink link)
        {
            if (!Links.Contains(link))
            {
                Links.Add(link);
            }
        }
        private string alias = "";
        /// <summary>
        /// Reading never yields an empty stored value: an unset alias falls back to GetCalcAlias,
        /// which is "tbl" here and the table name in DbTable.
        /// </summary>
        public string Alias
        {
            get
            {
                if (!Utils.IsStrNullOrEmpty(alias))
                {
                    return alias;
                }
                else
                {
                    return GetCalcAlias();
                }
            }
            set
            {
                alias = value;
            }
        }

        protected virtual string GetCalcAlias()
        {
            return "tbl";
        }

        public string DBName
        {
            get
            {
                return dbname;
            }
            set
            {
                dbname = value;
            }
        }

        private string schemaName = "";

        public string SchemaName
        {
          get
          {
              return schemaName;
          }
          set
          {
              schemaName = value;
          }
        }

        private string designLayout = "";

        public string DesignLayout
        {
          get
          {
              return designLayout;
          }
          set
          {
              designLayout = value;
          }
        }

        /// <summary>
        /// Example: alias "Orders" at SubQueryLevel 2 becomes "OrdersSQ2", and with MaxIdentLen 6
        /// it is cut back to "Orders". A MaxIdentLen of zero or less disables truncation. Quoting
        /// comes last, so quote characters are not counted in the limit.
        /// </summary>
        protected virtual string ComposeAlias(DbQueryFormats formats)
        {
            string res;
            if (!string.IsNullOrEmpty(Alias))
                res = Alias;
            else res = GetCalcAlias();
            if (formats.SubQueryLevel > 0)
                res = res + "SQ" + formats.SubQueryLevel;
            if (formats.MaxIdentLen > 0)
                if (res.Length > formats.MaxIdentLen)
                    res = res.Substring(0, formats.MaxIdentLen);
            return QuoteIfNecessary(res, formats);
        }

        /// <summary>
        /// Lets TableLink rewrite raw condition text with the same alias this table renders.
        /// </summary>
        internal string GetComposedAlias(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        protected virtual bool NeedQuote(string s)
        {
            return DbUtils.NeedQuoting(s);
        }

        /// <summary>
        /// Wraps with the formats' opening and closing identifier quotes, e.g. [Orders] when these
        /// are '[' and ']'.
        /// </summary>
        protected string QuoteIfNecessary(string s, DbQueryFormats formats)
        {
            if (NeedQuote(s))
            {
                return formats.IdentQuote1.ToString() + s + formats.IdentQuote2.ToString();
            }
            return s;
        }

        public virtual string GetSqlExpr(DbQueryFormats formats)
        {
            return ComposeAlias(formats);
        }

        public virtual string FullName
        {
            get
            {
                return Alias;
            }
        }

        /// <summary>
        /// Defaults to 1000; UsedTableList inserts tables in ascending order of this value.
        /// </summary>
        private int priority = 1000;

        public int Priority
        {
            get
            {
                return priority;
            }
            set
            {
                priority = value;
            }
        }

        private string extraCondition = "";

        public string ExtraCondition
        {
            get
            {
                return extraCondition;
            }
            set
            {
                extraCondition = value;
            }
        }

        #region Reading and Writing XML 
        /// <summary>
        /// Any class name other than "virt", including null or empty, yields a DbTable.
        /// </summary>
        public static Table CreateByClass(string className)
        {
            if (className == "virt")
                return new VirtualTable();
            else
                return new DbTable();
        }

        public readonly QueryParamList Params = new QueryParamList();

        /// <summary>
        /// Attributes are consumed first; MoveToElement then returns the reader to the element so
        /// LoadNodes can check IsEmptyElement and read children.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                ProcessAttribute(reader);
            }
            reader.MoveToElement();
            LoadNodes(reader);
        }

        /// <summary>
        /// Unknown attributes are ignored here. Priority uses int.Parse, so a non-numeric value
        /// throws. The category is kept only as a name in categoryName, not as a TableCategory
        /// object.
        /// </summary>
        protected virtual void ProcessAttribute(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "alias"))
                Alias = reader.Value;
            else if (Utils.TextEq(reader.Name, "schema"))
                SchemaName = reader.Value;
            else if (Utils.TextEq(reader.Name, "db"))
                DBName = reader.Value;
            else if (Utils.TextEq(reader.Name, "dsgnlayout"))
                DesignLayout = reader.Value;
            else if (Utils.TextEq(reader.Name, "priority"))
                Priority = int.Parse(reader.Value);
            else if (Utils.TextEq(reader.Name, "category"))
                categoryName = reader.Value;
            else if (Utils.TextEq(reader.Name, "extraCond"))
                ExtraCondition = reader.Value;
        }

        /// <summary>
        /// Returns at the first end element it meets; only child elements named Params are loaded.
        /// </summary>
        protected virtual void LoadNodes(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "Params"))
                        {
                            Params.LoadFromXmlReader(reader);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The class attribute written by SaveAttributes lets CreateByClass choose the subclass
        /// when reading back.
        /// </summary>
        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Table");
            SaveAttributes(writer);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("class", GetTableClass());
            writer.WriteAttributeString("alias", Alias);
            writer.WriteAttributeString("schema", SchemaName);
            writer.WriteAttributeString("db", DBName);
            writer.WriteAttributeString("dsgnLayout", DesignLayout);
            writer.WriteAttributeString("priority", priority.ToString());
            // The category is stored by name only and is omitted when none is set; extraCond is
            // likewise written only when non-empty.
            if (Category != null) {
                writer.WriteAttributeString("category", Category.Name);
            }
            if (!Utils.IsStrNullOrEmpty(extraCondition))
            {
                writer.WriteAttributeString("extraCond", extraCondition);
            }
        }

        protected virtual void SaveNodes(XmlWriter writer)
        {
            if (Params.Count > 0)
                Params.SaveToXmlWriter(writer);
        }

        protected virtual string GetTableClass()
        {
            return "tbl";
        }

        #endregion
        /// <summary>
        /// Explicit implementation, so sorting (as in TableList.SortAlphabetically) goes through
        /// the overridable CompareToTable.
        /// </summary>
        int IComparable<Table>.CompareTo(Table tbl)
        {
            return CompareToTable(tbl);
        }

        /// <summary>
        /// Culture-sensitive comparison of FullName; a null tbl throws NullReferenceException.
        /// </summary>
        protected virtual int CompareToTable(Table tbl)
        {
            return string.Compare(FullName, tbl.FullName);
        }

        /// <summary>
        /// Empty for tables without a physical name; TableLink skips name-based rewriting when this
        /// is empty.
        /// </summary>
        public virtual string GetTableName() {
            return "";
        }
    }
}
