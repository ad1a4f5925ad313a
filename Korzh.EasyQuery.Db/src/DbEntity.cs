/*
 * Maps query-model entities and attributes onto database tables and SQL text. DbEntity finds
 * attributes by ID, caption or SQL name, and searches its sub-entities when its own list has no
 * match. In entity-container mode it reads Property elements itself. DbEntityAttr keeps the tables
 * an attribute draws on and turns its Expr into SQL: either a possibly quoted column prefixed by a
 * table, or a virtual expression whose {tableN} tags are replaced with table SQL. EntityLink joins
 * two entities through a list of conditions, each rendered as its own parenthesised term. Loading
 * takes the entity-container path whenever DbModel.EntityContainerName is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery.Db {

    /// <summary>
    /// Entity whose attributes are DbEntityAttr and which can also hold a collection of EntityLink
    /// joins.
    /// </summary>
    public class DbEntity : Entity {

        /// <summary>
        /// Created with the entity and exposed only as a read-only reference, so callers add links
        /// to this same list.
        /// </summary>
        private List<EntityLink> entityLinks = new List<EntityLink>();

        /// <summary>
        /// Looks the value up by the chosen property: Caption matches Caption exactly, DbName uses
        /// CompareSqlName, and every other EntityAttrProp value matches ID. Each loop casts the
        /// attributes to DbEntityAttr, so Attributes is expected to hold only that type. The first
        /// match wins, because the break inside a loop leaves only that foreach.
        /// </summary>
        public override EntityAttr FindAttribute(EntityAttrProp what, string val) {
            EntityAttr attr = null;
            switch (what) {
                default:
                    foreach (DbEntityAttr eattr in Attributes)
                        if (eattr.ID == val) {
                            attr = eattr;
                            break;
                        }
                    break;
                case EntityAttrProp.Caption:
                    foreach (DbEntityAttr eattr in Attributes)
                        if (eattr.Caption == val) {
                            attr = eattr;
                            break;
                        }
                    break;
                case EntityAttrProp.DbName: {
                        foreach (DbEntityAttr eattr in Attributes) {
                            if (eattr.CompareSqlName(val)) {
                                attr = eattr;
                                break;
                            }
                        }
                    }
                    break;
            } //end switch
            // No local match, so the search recurses depth-first into sub-entities and returns the
            // first hit; null means nothing matched anywhere below.
            if (attr == null) {
                EntityAttr found = null;
                foreach (Entity se in SubEntities) {
                    found = se.FindAttribute(what, val);
                    if (found != null) {
                        attr = found;
                        break;
                    }
                }
            }
            return attr;
        }

        public ICollection<EntityLink> EntityLinks {
            get { return entityLinks; }
        }

        /// <summary>
        /// Without an entity container the base loader runs unchanged. Otherwise each Property
        /// element becomes a new DbEntityAttr, and reading stops at the closing EntityType element.
        /// </summary>
        protected override void LoadNodes(XmlReader reader) {
            if (string.IsNullOrEmpty(((DbModel)this.Model).EntityContainerName)) {
                base.LoadNodes(reader);
                return;
            }
            DbModel dbm = (DbModel)Model;
            while (reader.Read()) {
                if (Utils.TextEq(reader.Name, "Property")) {
                    DbEntityAttr Attr = new DbEntityAttr();
                    this.Attributes.Add(Attr);
                    Attr.LoadFromXmlReader(reader);
                    // The "name" attribute was stored as Caption by LoadAttribute, so the column
                    // expression becomes that same property name.
                    Attr.Expr = Attr.Caption;
                    try {
                        // The entity's Name is mapped to a table name through EntitySetNameType,
                        // and that table is added. Any exception from this lookup or the add is
                        // swallowed, so the attribute is still registered even when it gets no
                        // table.
                        Attr.Tables.Add(GetTableByName(dbm.EntitySetNameType[this.Name]));
                    }
                    catch { }
                    // The ID is assigned only after the XML is read, so the model sees the
                    // attribute's final caption and type.
                    this.Model.AssignEntityAttrID(Attr);
                }
                else if (reader.NodeType == XmlNodeType.EndElement && Utils.TextEq(reader.Name, "EntityType")) {
                    return;
                }
            }
        }
        /// <summary>
        /// Linear search over the model's tables that matches only DbTable instances by exact,
        /// case-sensitive Name; returns null when nothing matches.
        /// </summary>
        private Table GetTableByName(string name) {
            DbModel dbm = (DbModel)Model;
            foreach (Table t in dbm.Tables) {
                DbTable tt = t as DbTable;
                if (tt != null && tt.Name == name)
                    return tt;
            }
            return null;
        }
    }

    /// <summary>
    /// Attribute bound to one or more tables. Data attributes render as a table-prefixed column,
    /// while virtual ones render as an expression with table placeholders.
    /// </summary>
    public class DbEntityAttr : EntityAttr {

        #region private variables

        private TableList tables = new TableList();
        private bool quote;
        private bool useAlias = true;
        /// <summary>
        /// Static, so the counter is shared by every DbEntityAttr in the process; the first
        /// generated ID is "1".
        /// </summary>
        static int nextId;
        bool isAggregate;
        #endregion

        #region properties

        public bool Quote {
            get { return quote; }
            set { quote = value; }
        }

        public bool UseAlias {
            get { return useAlias; }
            set { useAlias = value; }
        }

        /// <summary>
        /// An attribute counts as parameterised if the base says so or if any of its tables has at
        /// least one query parameter.
        /// </summary>
        public override bool HasParams() {
            if (base.HasParams()) return true;

            foreach (Table t in this.Tables) {
                if (t.Params.Count > 0) {
                    return true;
                }
            }
            return false;
        }
       
        #endregion

        #region save and load

        /// <summary>
        /// Booleans are written with bool.ToString ("True"/"False"), which bool.Parse reads back in
        /// LoadAttribute. The table list is written as comma text.
        /// </summary>
        protected override void SaveXmlAttributes(XmlWriter writer) {
            base.SaveXmlAttributes(writer);
            writer.WriteAttributeString("quote", Quote.ToString());
            writer.WriteAttributeString("UAL", UseAlias.ToString());
            writer.WriteAttributeString("aggr", IsAggregate.ToString());
            writer.WriteAttributeString("tables", Tables.GetCommaText());
        }

        /// <summary>
        /// Each known property is handled and then returns. "name" sets Caption in both modes, and
        /// "type" is converted from an EDM type name only in entity-container mode. Anything else
        /// reaches the base loader only outside that mode, so in entity-container mode unknown
        /// properties are dropped.
        /// </summary>
        protected override void LoadAttribute(string propname, string propvalue) {
            //Note: the order is neccesary!
            DbModel dbModel = (Model as DbModel);
            bool onlyEntity = !string.IsNullOrEmpty(((DbModel)this.Model).EntityContainerName);
            if (Utils.TextEq(propname, "tables")) {
                char[] delims = { ',' };
                string[] ts = propvalue.Split(delims);
                Table t = null;
                foreach (String t1 in ts) {
                    // Names are resolved by alias first; models whose FormatVersion is below 7
                    // also fall back to the table name. Unresolved names are skipped and
                    // duplicates are not added twice.
                    t = dbModel.Tables.FindByAlias(t1);
                    if (t == null && (Model as DbModel).FormatVersion < 7) {
                        t = dbModel.Tables.FindByName(t1);
                    }
                    if (t != null && !this.Tables.Contains(t))
                        this.Tables.Add(t);
                }
                return;
            }

            // Single-table form resolves by alias only and adds no duplicate check.
            if (Utils.TextEq(propname, "table")) {
                Table t = dbModel.Tables.FindByAlias(propvalue);
                if (t != null) {
                    this.Tables.Add(t);
                }
                return;
            }
            if (Utils.TextEq(propname, "UAL")) {
                // bool.Parse accepts only true/false in any letter case; any other text throws
                // FormatException.
                this.UseAlias = bool.Parse(propvalue);
                return;
            }
            if (Utils.TextEq(propname, "aggr")) {
                // Goes through the IsAggregate setter, so the value only sticks if the attribute
                // is already Virtual at this point.
                this.IsAggregate = bool.Parse(propvalue);
                return;
            }
            if (Utils.TextEq(propname, "quote")) {
                this.Quote = bool.Parse(propvalue);
                return;
            }
            if (Utils.TextEq(propname, "name")) {
                Caption = propvalue;
                return;
            }
            if (Utils.TextEq(propname, "type") && onlyEntity) {
                    DataType = DbUtils.EdmxTypeToDataType(propvalue);
                return;
            }

            if (!onlyEntity) {
                base.LoadAttribute(propname, propvalue);
            }
        }


        /// <summary>
        /// Outside entity-container mode the base reads child nodes. Inside it, no child nodes are
        /// read: an attribute without an ID gets the next counter value and default operators.
        /// </summary>
        protected override void LoadNodes(XmlReader reader) {
            if (string.IsNullOrEmpty(((DbModel)this.Model).EntityContainerName)) {
                base.LoadNodes(reader);
                return;
            }
            else {
                if (string.IsNullOrEmpty(ID)) {
                    ID = GetNextId().ToString();
                    FillOperatorsWithDefaults(this.Model);
                }
            }
        }

        /// <summary>
        /// Pre-increment, so successive calls return 1, 2, 3 and so on.
        /// </summary>
        static int GetNextId() {
            return ++nextId;
        }

        #endregion

        /// <summary>
        /// The setter ignores writes unless the attribute kind is Virtual, so data attributes
        /// always report false.
        /// </summary>
        public bool IsAggregate {
            get { return isAggregate; }
            set {
                if (kind == EntAttrKind.Virtual)
                    isAggregate = value;
            }
        }

        /// <summary>
        /// Virtual attributes reference tables only through their expression, so once a model is
        /// attached, the tables are extracted from Expr into the table list.
        /// </summary>
        public override void OnModelAssignment() {
            base.OnModelAssignment();
            if (kind == EntAttrKind.Virtual) {
                (Model as DbModel).ExtractTablesByExpr(Expr, tables);
            }
        }

        /// <summary>
        /// Re-extracts tables whenever the virtual expression is processed, but only once a model
        /// is present to resolve them.
        /// </summary>
        protected override void ProcessVirtualExpr() {
            base.ProcessVirtualExpr();
            if (Model != null)
                (Model as DbModel).ExtractTablesByExpr(Expr, tables);
        }

        /// <summary>
        /// Appends the first table's FullName and the expression, so it needs at least one table.
        /// For example, base text "X" with table Orders and Expr OrderDate gives "X
        /// &lt;Orders.OrderDate&gt;".
        /// </summary>
        protected override string GetDataAttrFullExpr() {
            string result = base.GetDataAttrFullExpr();
            result += string.Format(" <{0}.{1}>", Tables[0].FullName, Expr);
            return result;
        }

        /// <summary>
        /// Under TSQL syntax the attribute's ID is returned as is. For data attributes, Expr is
        /// quoted when Quote is set or DbUtils.NeedQuoting says so, then prefixed with the first
        /// table's SQL alias unless FilterMode is on or there are no tables.
        /// </summary>
        public virtual string GetSqlExpr(DbQueryFormats formats) {
            if (formats.SqlSyntax == SqlSyntax.TSQL) {
                return ID;
            }
            // Entity SQL names the conceptual property ("Customer.Name"), not the store column.
            if (formats.SqlSyntax == SqlSyntax.EntitySql && !string.IsNullOrEmpty(ObjInfo.PropertyName))
                return ObjInfo.PropertyName;
            // Example: Expr "Order Date", identifier quotes [ and ], first table alias Orders,
            // giving "Orders.[Order Date]".
            if (Kind == EntAttrKind.Data) {
                string result = Expr;

                if (Quote || DbUtils.NeedQuoting(result))
                    result = formats.IdentQuote1 + result + formats.IdentQuote2;

                if (tables.Count > 0 && !formats.FilterMode)
                    result = tables[0].GetSqlExpr(formats) + "." + result;
                return result;
            }
            else {
                // For non-data attributes, each {tableN} tag (N counting from 1) is replaced by
                // the SQL of table N-1, and {table} by the first table. For example,
                // "{table1}.Price * {table2}.Qty" with tables Orders and Lines gives "Orders.Price
                // * Lines.Qty".
                string result = Expr;
                for (int i = 0; i < tables.Count; i++) {
                    result = result.Replace("{table" + (i + 1) + "}", tables[i].GetSqlExpr(formats));
                    ////////////////////////////////////////////////////////////////////////////////
                    // support for {table} tag 
                    // currently {table} = {table1} used for backward compatibility
                    if (i == 0) {
                        result = result.Replace("{table}", tables[i].GetSqlExpr(formats));
                    }
                    ////////////////////////////////////////////////////////////////////////////////
                }
                return result;
            }
        }

        /// <summary>
        /// Counterpart of GetSqlExpr that uses each table's GetSqlName instead of its alias. Under
        /// TSQL with a mapped property name, that name is returned. Passing includeTableName as
        /// false drops the table prefix for data attributes.
        /// </summary>
        public virtual string GetSqlName(DbQueryFormats formats, bool includeTableName = true) {
            if (formats.SqlSyntax == SqlSyntax.TSQL && !string.IsNullOrEmpty(this.ObjInfo.PropertyName)) {
                return this.ObjInfo.PropertyName;
            }
            if (Kind == EntAttrKind.Data) {
                string result = Expr;

                // Quoting here is triggered only by Quote or a space in Expr, a narrower test than
                // NeedQuoting in GetSqlExpr.
                if (Quote || result.IndexOf(' ') >= 0)
                    result = formats.IdentQuote1 + result + formats.IdentQuote2;

                if (includeTableName && tables.Count > 0 && !formats.FilterMode)
                    result = tables[0].GetSqlName(formats) + "." + result;
                return result;
            }
            else {
                string result = Expr;
                for (int i = 0; i < tables.Count; i++) {
                    result = result.Replace("{table" + (i + 1) + "}", tables[i].GetSqlName(formats));
                    ////////////////////////////////////////////////////////////////////////////////
                    // support for {table} tag 
                    // currently {table} = {table1} used for backward compatibility
                    if (i == 0) {
                        result = result.Replace("{table}", tables[i].GetSqlName(formats));
                    }
                    ////////////////////////////////////////////////////////////////////////////////
                }
                return result;
            }
        }

        /// <summary>
        /// Matches a plain SQL name case-insensitively against the attribute's SQL expression first
        /// and then against its SQL name.
        /// </summary>
        public bool CompareSqlName(string sqlName) {
            DbQueryFormats formats = new DbQueryFormats();
            formats.SqlQuote1 = '\0';
            formats.SqlQuote2 = '\0';
            formats.IdentQuote1 = '\0';
            formats.IdentQuote2 = '\0';
            // All quote characters were set to '\0' and are now stripped, so the comparison
            // ignores quoting. For example, Expr "Order Date" on table Orders becomes
            // "Orders.Order Date".
            string sqlExpr = this.GetSqlExpr(formats).Replace("\0", "");
            bool result = string.Compare(sqlName, sqlExpr, StringComparison.OrdinalIgnoreCase) == 0;
            if (!result) {
                sqlExpr = this.GetSqlName(formats).Replace("\0", "");
                result = string.Compare(sqlName, sqlExpr, StringComparison.OrdinalIgnoreCase) == 0;
            }
            return result;
        }

        public TableList Tables {
            get { return tables; }
        }

        /// <summary>
        /// IDictionary.Add is used, so the base must not already have written "sqlExpr".
        /// </summary>
        public override void SaveToDictionary(System.Collections.Generic.IDictionary<string, object> dict) {
            base.SaveToDictionary(dict);
            dict.Add("sqlExpr", GetSqlName(DbQueryFormats.Default));
        }

        /// <summary>
        /// The aggregate flag is copied through its setter, so it only carries over when this
        /// attribute is already Virtual. The tables are copied into this attribute's own list.
        /// </summary>
        public override void CopyFrom(EntityAttr attr) {
            base.CopyFrom(attr);
            DbEntityAttr dbattr = attr as DbEntityAttr;
            if (dbattr != null) {
                this.IsAggregate = dbattr.IsAggregate;
                this.UseAlias = dbattr.UseAlias;
                this.Tables.CopyFrom(dbattr.Tables);
            }
        }
    }

	/// <summary>
	/// Root entity whose Model is the DbModel passed to its constructor, not a value taken from a
	/// parent.
	/// </summary>
	public class DbRootEntity : DbEntity {

        private DbModel model;
        public override DataModel Model
        {
            get { return model; }
        }

        public DbRootEntity(DbModel model) {
            this.model = model;
        }

    }

    /// <summary>
    /// Join between two entities. It starts as an Inner link with no conditions, and its SQL comes
    /// either from the conditions or from a raw ConditionExpr.
    /// </summary>
    public class EntityLink {

        public EntityLink() {
            conditions = new ConditionList();
            _linkType = TableLink.LinkType.Inner;
        }

        #region Util methods

        /// <summary>
        /// Case-insensitive enum-name parse; unknown text throws ArgumentException.
        /// </summary>
        public static TableLink.LinkType StrToLinkType(string s) {
            return (TableLink.LinkType)Enum.Parse(typeof(TableLink.LinkType), s, true);
        }

        #endregion
        #region Condition class
        public class Condition {
            #region Static methods

            /// <summary>
            /// Two-letter codes used in saved models; any other value, including null, maps to
            /// FieldField.
            /// </summary>
            public static LinkCondType StrToLinkCondType(string s) {
                switch (s) {
                    case "FE":
                        return LinkCondType.FieldExpr;
                    case "EF":
                        return LinkCondType.ExprField;
                    case "EE":
                        return LinkCondType.ExprExpr;
                    case "CE":
                        return LinkCondType.CustomExpr;
                }
                return LinkCondType.FieldField;
            }

            #endregion

            public System.Collections.Generic.IDictionary<string, object> Info {
                get { return info; }
            }

            /// <summary>
            /// Per-condition bag of extra values, created empty with the condition.
            /// </summary>
            Dictionary<string, object> info = new Dictionary<string, object>();

            #region Variables
            private EntityLink link;
            private LinkCondType condType;
            private string _expr1 = "";
            private string _expr2 = "";
            private string _operation = "=";
            #endregion
            public Condition(EntityLink aLink) {
                this.link = aLink;
                this.condType = LinkCondType.FieldField;
            }

            /// <summary>
            /// Inverse of StrToLinkCondType; FieldField and any unlisted value map to "FF".
            /// </summary>
            public static string LinkCondTypeToStr(LinkCondType type) {
                LinkCondType t = type;
                switch (t) {
                    case LinkCondType.FieldExpr:
                        return "FE";
                    case LinkCondType.ExprField:
                        return "EF";
                    case LinkCondType.ExprExpr:
                        return "EE";
                    case LinkCondType.CustomExpr:
                        return "CE";
                }
                return "FF";
            }

            // public properties

            public string Expr1 {
                get { return _expr1; }
                set { _expr1 = value; }
            }

            public string Expr2 {
                get { return _expr2; }
                set { _expr2 = value; }
            }

            public string Operator {
                get { return _operation; }
                set { _operation = value; }
            }

            public LinkCondType CondType {
                get { return condType; }
                set { condType = value; }
            }

            public Entity Entity1 {
                get { return link.Entity1; }
            }

            public Entity Entity2 {
                get { return link.Entity2; }
            }

            /// <summary>
            /// A field side is written as EntityName.Expr and an expression side as raw text. The
            /// left side is raw for ExprExpr and ExprField; the right side is a field for
            /// FieldField and ExprField, so CustomExpr is formatted like FieldExpr here.
            /// </summary>
            public string GetEntitySqlExpr(DbQueryFormats formats) {
                StringBuilder sb = new StringBuilder(200);

                string space1 = " ";

                string space2 = " ";
                string dummy;

                string _firstExpr = this.Expr1;
                string _secondExpr = this.Expr2;

                // Quoting is decided once for both sides: if either expression needs quotes, both
                // field names get them.
                bool needQuote = DbUtils.NeedQuoting(_firstExpr) || DbUtils.NeedQuoting(_secondExpr);
                string quote1 = (needQuote) ? formats.IdentQuote1.ToString() : "";
                string quote2 = (needQuote) ? formats.IdentQuote2.ToString() : "";

                ///////////////////////////////////////////////////
                // Format the left part of the condition
                if (CondType == LinkCondType.ExprExpr || CondType == LinkCondType.ExprField)
                    dummy = _firstExpr;
                else
                    dummy = link.Entity1.Name + "." + quote1 + _firstExpr + quote2 + space1;
                // The trailing space on a field side plus this separator gives doubled spaces. For
                // example, Orders.CustomerID = Customers.ID under FieldField renders as
                // "Orders.CustomerID  = Customers.ID ".
                sb.Append(dummy + " " + this.Operator + " ");

                ///////////////////////////////////////////////////
                // Format the right part of the condition
                if (CondType == LinkCondType.FieldField || CondType == LinkCondType.ExprField) {
                    // With an empty Expr2, the right side is just the entity name.
                    dummy = link.Entity2.Name;
                    if (!string.IsNullOrEmpty(_secondExpr))
                        dummy += "." + quote1 + _secondExpr + quote2 + space2;
                }
                else
                    dummy = _secondExpr;
                sb.Append(dummy);
                return sb.ToString();
            }

            public override string ToString() {
                return Expr1 + " " + this.Operator + " " + Expr2;
            }

        }
        #endregion

        #region ConditionList class
        public class ConditionList : System.Collections.ObjectModel.Collection<EntityLink.Condition> {
        }
        #endregion

        #region Private variables

        private Entity entity1;
        private Entity entity2;

        private ConditionList conditions;

        private TableLink.LinkType _linkType;
        private string conditionExpr;

        #endregion
        public Entity Entity1 {
            get { return entity1; }
            set { entity1 = value; }
        }

        public Entity Entity2 {
            get { return entity2; }
            set { entity2 = value; }
        }

        public ConditionList Conditions {
            get { return conditions; }
        }

        public TableLink.LinkType LnkType {
            get { return _linkType; }
            set { _linkType = value; }
        }

        /// <summary>
        /// Creates a condition bound to this link (so Entity1 and Entity2 come from the link),
        /// fills it in and appends it.
        /// </summary>
        public Condition AddCondition(LinkCondType condType, string expr1, string expr2, string operation) {
            EntityLink.Condition cond = new EntityLink.Condition(this);
            cond.CondType = condType;
            cond.Expr1 = expr1;
            cond.Expr2 = expr2;
            cond.Operator = operation;
            this.Conditions.Add(cond);
            return cond;
        }

        /// <summary>
        /// With no conditions the raw ConditionExpr is returned, which may be null. Otherwise each
        /// condition is parenthesised and joined with " and ", for example "(a = b) and (c = d)".
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats) {
            if (this.Conditions.Count == 0)
                return ConditionExpr;
            else {
                string result = "";
                foreach (Condition cond in Conditions) {
                    if (result != "")
                        result = result + " and ";
                    result = result + "(" + cond.GetEntitySqlExpr(formats) + ")";
                }
                return result;
            }
        }

        public string ConditionExpr {
            get { return conditionExpr; }
            set { conditionExpr = value; }
        }

        /// <summary>
        /// Display text that picks an arrow by link type and shows only the first condition. For
        /// example, a Left link renders as "Orders.CustomerID -&gt; Customers.ID".
        /// </summary>
        public override string ToString() {
            string space;
            switch (_linkType) {
                case TableLink.LinkType.Full:
                    space = " <-> ";
                    break;
                case TableLink.LinkType.Left:
                    space = " -> ";
                    break;
                case TableLink.LinkType.Right:
                    space = " <- ";
                    break;
                default:
                    space = " - ";
                    break;
            }

            Condition cond = (this.Conditions.Count > 0) ? Conditions[0] : null;

            StringBuilder s = new StringBuilder(100);
            if (entity1 != null) {
                s.Append(entity1.Name);
                if (cond != null) {
                    s.Append("." + cond.Expr1);
                }
            }

            s.Append(space);

            if (entity2 != null) {
                s.Append(entity2.Name);
                if (cond != null) {
                    s.Append("." + cond.Expr2);
                }
            }
            return s.ToString();
        }
    }
}
