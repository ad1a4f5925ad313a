/*
 * Base type for the tables a query model refers to, plus a simple category list with name lookup.
 * A Table carries an alias, schema, database name, priority, extra condition, parameters and
 * links. It reads and writes itself as a Table XML element, and CreateByClass picks the subclass
 * from the saved class attribute. Subclasses supply the SQL name and FROM text, while the base
 * composes the alias used to prefix columns in generated SQL.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace Korzh.EasyQuery.Silverlight.Db {
    public class TableCategoryList : List<TableCategory> {

        public TableCategoryList() : base() {
        }

         public TableCategoryList(IEnumerable<TableCategory> items) : base(items) {
        }

        /// <summary>
        /// Case-sensitive match by Name that returns the first hit, or null.
        /// </summary>
        public TableCategory FindByName(string name) {
            foreach (TableCategory tc in this) {
                if (tc.Name.Equals(name)) {
                    return tc;
                }
            }
            return null;
        }
    }

    public abstract class Table : IComparable<Table> {

        public TableCategory Category { get; set; }

        public Table() {
        }

        /// <summary>
        /// Copies only schema, database name and alias. Because Alias falls back to GetCalcAlias,
        /// an empty source alias is stored in the copy as the computed one.
        /// </summary>
        public Table(Table source) {
            SchemaName = source.SchemaName;
            DBName = source.DBName;
            Alias = source.Alias;
        }

        readonly Dictionary<string, object> info = new Dictionary<string, object>();

        public IDictionary<string, object> Info {
            get { return info; }
        }

        #region Query params

        public readonly QueryParamList Params = new QueryParamList();
        
        #endregion

        #region Links
        
        public readonly TableLinkList Links = new TableLinkList();
        /// <summary>
        /// Adds the link only if the list does not already contain it, so repeated registration
        /// keeps one entry.
        /// </summary>
        protected internal void EnsureLinkExistence(TableLink link) {
            if (!Links.Contains(link))
                Links.Add(link);
        }
        #endregion

        #region Other properties

        /// <summary>
        /// Raw category name read from XML; loading does not set Category itself.
        /// </summary>
        internal string categoryName;

        string dbname = "";
        string alias = "";
        string schemaName = "";
        string designLayout = "";
        /// <summary>
        /// Default priority when the XML has no priority attribute.
        /// </summary>
        int priority = 1000;
        string extraCondition = "";
       
        /// <summary>
        /// Never returns an empty value from the base class, because an empty stored alias falls
        /// back to GetCalcAlias ("tbl" here).
        /// </summary>
        public string Alias {
            get {
                if (!Utils.IsStrNullOrEmpty(this.alias))
                    return alias;
                else
                    return GetCalcAlias();
            }
            set { alias = value; }
        }

        protected virtual string GetCalcAlias() {
            return "tbl";
        }

        public string DBName {
            get { return dbname; }
            set { dbname = value; }
        }
        
        public string SchemaName {
            get { return schemaName; }
            set { schemaName = value; }
        }

        public string DesignLayout {
            get { return designLayout; }
            set { designLayout = value; }
        }

        #endregion


        #region SQL part verbs

        /// <summary>
        /// Sub-query levels get a suffix, then the result is cut to MaxIdentLen and only then
        /// quoted, so quote characters are never truncated. For example, alias Orders at level 2
        /// with limit 7 gives "OrdersSQ2", cut to "OrdersS".
        /// </summary>
        protected virtual string ComposeAlias(DbQueryFormats formats) {
            string result = !string.IsNullOrEmpty(Alias) ? Alias : this.GetCalcAlias();

            result = (formats.SubQueryLevel > 0) ? result + "SQ" + formats.SubQueryLevel : result;
            
            if (formats.MaxIdentLen > 0 && result.Length > formats.MaxIdentLen){
                 result = result.Substring(0, formats.MaxIdentLen); 
            }

            return QuoteIfNecessary(result, formats);

        }

        internal string GetComposedAlias(DbQueryFormats formats) {
            return ComposeAlias(formats);
        }

        protected virtual bool NeedQuote(string s) {
            return DbUtils.NeedQuoting(s);
        }

        protected string QuoteIfNecessary(string s, DbQueryFormats formats) {
            if (NeedQuote(s))
                return formats.IdentQuote1 + s + formats.IdentQuote2;
            return s;
        }

        /// <summary>
        /// Default SQL expression is the composed alias, which DbEntityAttr uses to prefix column
        /// names.
        /// </summary>
        public virtual string GetSqlExpr(DbQueryFormats formats) {
            return ComposeAlias(formats);
        }

        public abstract string GetSqlName(DbQueryFormats formats); 

        public abstract string GetFromExpr(DbQueryFormats formats);

        /// <summary>
        /// Defaults to Alias; it is the sort key for CompareTo and the prefix in DbEntityAttr's
        /// data expression text.
        /// </summary>
        public virtual string FullName {
            get { return this.Alias; }
        }

        #endregion
        
        #region Priority
        
        public int Priority {
            get { return this.priority; }
            set { priority = value; }
        }

        #endregion

        #region ExtraCondition

        public string ExtraCondition
        {
            get { return extraCondition; }
            set { extraCondition = value; }
        }

        #endregion
        #region Class specific methods

        /// <summary>
        /// Only the exact string "virt" yields a VirtualTable; any other value, including null or
        /// empty, yields a DbTable.
        /// </summary>
        public static Table CreateByClass(string className) {
            if (className == "virt")
                return new VirtualTable();
            else
                return new DbTable();
        }

        #endregion

        #region Save and load
        /// <summary>
        /// Expects the reader to be on the Table element. Attributes are processed first, then the
        /// reader returns to the element so LoadNodes can test IsEmptyElement, which is only
        /// meaningful on the element node.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader) {
            while (reader.MoveToNextAttribute()) {
                ProcessAttribute(reader);
            }
            reader.MoveToElement();
            LoadNodes(reader);
        }

        /// <summary>
        /// Unlisted attributes, including "class", are ignored. A priority that is not an integer
        /// makes Int32.Parse throw.
        /// </summary>
        protected virtual void ProcessAttribute(XmlReader reader) {
            if (Utils.TextEq(reader.Name, "alias")) {
                this.Alias = reader.Value;
                return;
            }
            if (Utils.TextEq(reader.Name, "schema")) {
                this.SchemaName = reader.Value;
                return;
            }
            if (Utils.TextEq(reader.Name, "db")) {
                this.DBName = reader.Value;
                return;
            }
            if (Utils.TextEq(reader.Name, "dsgnlayout")) {
                this.DesignLayout = reader.Value;
                return;
            }
            if (Utils.TextEq(reader.Name, "priority")) {
                this.Priority = Int32.Parse(reader.Value);
                return;
            }
            if (Utils.TextEq(reader.Name, "category")) {
                this.categoryName = reader.Value;
                return;
            }
            if (Utils.TextEq(reader.Name, "extraCond")) {
                this.ExtraCondition = reader.Value;
            }
        }

        /// <summary>
        /// An empty element has no children to read. Otherwise the loop reads until the first end
        /// element, loading any Params child on the way.
        /// </summary>
        protected virtual void LoadNodes(XmlReader reader) {
            if (reader.IsEmptyElement)
                return;
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    if (Utils.TextEq(reader.Name, "Params"))
                        Params.LoadFromXmlReader(reader);
                }

                else if (reader.NodeType == XmlNodeType.EndElement) {
                    break;
                }
            }
        }

        public void SaveToXmlWriter(XmlWriter writer) {
            writer.WriteStartElement("Table");
            SaveAttributes(writer);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// "class" is written first; it is what CreateByClass reads to choose the type on load.
        /// Alias is written through its property, so a computed alias is saved explicitly. Category
        /// and extra condition are written only when set.
        /// </summary>
        protected virtual void SaveAttributes(XmlWriter writer) {
            writer.WriteAttributeString("class", GetTableClass());
            writer.WriteAttributeString("alias", Alias);
            writer.WriteAttributeString("schema", SchemaName);
            writer.WriteAttributeString("db", DBName);
            writer.WriteAttributeString("dsgnLayout", DesignLayout);
            writer.WriteAttributeString("priority", this.priority.ToString());
            if (Category != null)
                writer.WriteAttributeString("category", Category.Name);
            if (!Utils.IsStrNullOrEmpty(this.extraCondition))
                writer.WriteAttributeString("extraCond", extraCondition);
        }

        protected virtual void SaveNodes(XmlWriter writer) {
            if (Params.Count > 0)
                Params.SaveToXmlWriter(writer);
        }
        #endregion

        #region IComparable Members

        int IComparable<Table>.CompareTo(Table tbl) {
            return CompareToTable(tbl);
        }

        /// <summary>
        /// Culture-sensitive ordering by FullName; a null argument throws.
        /// </summary>
        protected virtual int CompareToTable(Table tbl) {
            return string.Compare(FullName, tbl.FullName);
        }

        /// <summary>
        /// Base class name "tbl" is not "virt", so CreateByClass recreates it as DbTable.
        /// </summary>
        protected virtual string GetTableClass() {
            return "tbl";
        }

        #endregion

        /// <summary>
        /// Base implementation has no table name and returns an empty string.
        /// </summary>
        public virtual string GetTableName() {
            return "";
        }


    }
}
