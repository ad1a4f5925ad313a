/*
 * Models a join between two tables and renders its ON text. A TableLink holds the two tables, a
 * join type, an optional raw ConditionExpr and an ordered list of Conditions. TableLink.GetSqlExpr
 * combines the raw text and each Condition's own GetSqlExpr output into one expression. Once a
 * link belongs to a parent list, setting Table1 or Table2 keeps each table's Links collection in
 * step, and SetParent and ClearParent register or unregister the link with both tables.
 * TableLinkList finds a link by its two tables in either order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class TableLink
    {
        /// <summary>
        /// One comparison within a link; its CondType decides which side is a table column and
        /// which is raw text.
        /// </summary>
        public class Condition {
            /// <summary>
            /// Parses the two-letter codes written by LinkCondTypeToStr; any other string,
            /// including "FF", yields FieldField.
            /// </summary>
            static public LinkCondType StrToLinkCondType(string s) {
                switch(s)
                {
                    case "FE":
                        return LinkCondType.FieldExpr;
                    case "EF":
                        return LinkCondType.ExprField;
                    case "EE":
                        return LinkCondType.ExprExpr;
                    case "CE":
                        return LinkCondType.CustomExpr;
                    default:
                        return LinkCondType.FieldField;
                }
             }
             
            /// <summary>
            /// Free-form extra data; under Entity Framework syntax, GetSqlExpr reads "property1",
            /// "property2" and "navprop" from it.
            /// </summary>
            Dictionary<string, object> info = new Dictionary<string, object>();
              
            string _expr1 = "";
            string _expr2 = "";
            string _customExpr = "";
            string _operation = "=";

            LinkCondType condType;
            Table _table1 = null;
            Table _table2 = null;
            TableLink _link = null;

            public IDictionary<string, object> Info
            {
                get { return info; }
            }

            static public string LinkCondTypeToStr(LinkCondType type)
            {
                switch (type)
                {
                    case LinkCondType.FieldExpr:
                        return "FE";
                    case (LinkCondType.ExprField):
                        return "EF";
                    case (LinkCondType.ExprExpr):
                        return "EE";
                    case (LinkCondType.CustomExpr):
                        return "CE";
                    default:
                        return "FF";
                }
            }

            public string Expr1 {
                get { return _expr1; }
                set { _expr1 = value; }
            }

            public string Expr2 {
                get { return _expr2; }
                set { _expr2 = value; }
            }

            public string CustomExpr {
                get { return _customExpr; }
                set { _customExpr = value; }
            }

            public string Operator {
                get { return _operation; }
                set { _operation = value;}
            }

            public LinkCondType CondType
            {
                get { return condType; }
                set { condType = value; }
            }

            /// <summary>
            /// Falls back to the owning link's table unless a table was set for this condition
            /// alone.
            /// </summary>
            public Table Table1 {
                get { return (_table1 == null) ? _link.Table1 : _table1; }
                set { _table1 = value; }
            }
            
            public Table Table2 {
                get { return (_table2 == null) ? _link.Table2 : _table2; }
                set { _table2 = value; }
            }

            public string BoolOp {get; set;}
            

            /// <summary>
            /// Defaults to a column-to-column comparison with the "=" operator.
            /// </summary>
            public Condition(TableLink link)
            {
                _link = link;
                condType = LinkCondType.FieldField;
            }
            
            /// <summary>
            /// Copies the comparison data and BoolOp but not the tables or Info, so the copy uses the
            /// new link's tables.
            /// </summary>
            public Condition(TableLink link, Condition cond)
                : this(link)
            {
                CondType = cond.CondType;
                BoolOp = cond.BoolOp;
                CustomExpr = cond.CustomExpr;
                Expr1 = cond.Expr1;
                Expr2 = cond.Expr2;
                Operator = cond.Operator;
            }
            

            public string GetSqlExpr(DbQueryFormats formats) 
            { 
                StringBuilder sb = new StringBuilder(200);
                // Every type except CustomExpr is built as left side, operator, right side;
                // CustomExpr text is copied as it is.
                if (CondType != LinkCondType.CustomExpr)
                {
                    // For Oracle outer joins, the (+) marker goes on the side that may be missing:
                    // after the first column for a Right link (lr) and after the second for a Left
                    // link (ll).
                    string lr = (formats.SqlSyntax == SqlSyntax.Oracle &&
                        (_link.LnkType == TableLink.LinkType.Right)) ? " (+) " : " ";

                    string ll = (formats.SqlSyntax == SqlSyntax.Oracle &&
                        (_link.LnkType == TableLink.LinkType.Left)) ? " (+) " : " ";

                    string propName1 = Expr1;
                    string propName2 = Expr2;

                    bool isSubQuery = false;
                    if (formats.SqlSyntax == SqlSyntax.EntityFramework)
                    {
                        object _tmp;
                        if (Info.TryGetValue("property1", out _tmp))
                        {
                            propName1 = (string)_tmp;
                        }
                        if (Info.TryGetValue("property2", out _tmp))
                        {
                            propName2 = (string)_tmp;
                        }
                        isSubQuery = Info.TryGetValue("navprop",out _tmp);
                    }

                    // Both names are quoted together when the link demands it or when either name
                    // needs quoting, so one name that needs quoting causes both columns to be
                    // quoted.
                    string ident1 = _link.QuoteFields 
                                        || DbUtils.NeedQuoting(propName1) 
                                        || DbUtils.NeedQuoting(propName2) 
                                    ? formats.IdentQuote1.ToString() 
                                    : "";
                    string ident2 = _link.QuoteFields 
                                        || DbUtils.NeedQuoting(propName1) 
                                        || DbUtils.NeedQuoting(propName2) 
                                    ? formats.IdentQuote2.ToString() 
                                    : "";
                    string expr1;
                    // Only field sides are prefixed with their table's SQL expression. Example:
                    // FieldField with Expr1 CustomerID, Operator = and Expr2 ID, where the tables'
                    // GetSqlExpr yields O and C, gives "O.CustomerID = C.ID" padded with extra
                    // spaces; under Oracle with a Left link, C.ID is followed by (+).
                    if ((CondType == LinkCondType.ExprExpr) || (CondType == LinkCondType.ExprField))
                        expr1 = propName1;
                    else
                        expr1 = Table1.GetSqlExpr(formats) + "." + ident1 + propName1 + ident2 + lr;

                    if (formats.SqlSyntax == SqlSyntax.EntityFramework)
                    {
                        // A navigation property is compared by key: the left side is wrapped in
                        // Key(...) and the right side in ROW(...).
                        if (isSubQuery)
                            expr1 = "Key(" + expr1 + ")";
                    }
                    
                    sb.Append( expr1 + ' ' + Operator + ' ' );
                    
                    string expr2;
                    if ((CondType == LinkCondType.FieldField) || (CondType == LinkCondType.ExprField))
                        expr2 = Table2.GetSqlExpr(formats) + '.' + ident1 + propName2 + ident2 + ll;
                    else
                        expr2 = propName2;
                    if (formats.SqlSyntax == SqlSyntax.EntityFramework)
                    {
                        if (isSubQuery)
                            expr2 = "ROW(" + expr2 + ")";
                    }
                    sb.Append(expr2);
                }
                else
                    sb.Append(CustomExpr);
              return sb.ToString(); 
            }

            
            /// <summary>
            /// Shows only the two expressions and the operator, without tables, even for CustomExpr
            /// conditions.
            /// </summary>
            public override string ToString()
            {
                return Expr1 + ' ' + Operator + ' ' + Expr2;
            }
        }
        
        public class ConditionList : Collection<Condition>
        {
          
        }

        /// <summary>
        /// ToString draws arrows for Full, Left and Right only; the other types show a plain dash.
        /// </summary>
        public enum LinkType
        {
            Inner = 0,
            Left = 1,
            Right = 2,
            Full = 3,
            Cross = 4,
            CrossApply = 5
        }


        /// <summary>
        /// Set by LinkStore while the link is in it; the Table1 and Table2 setters register the
        /// link with tables only while this is set.
        /// </summary>
        private TableLinkList _parentList;
        private Table table1;

        private Table table2;

        private TableLink.ConditionList conditions;

        private TableLink.LinkType _linkType;

        private bool quoteFields;

        /// <summary>
        /// Raw join text placed before all Conditions in GetSqlExpr.
        /// </summary>
        private string conditionExpr;


        /// <summary>
        /// GetSqlExpr groups custom conditions in parentheses and joins them by their BoolOp; the
        /// first condition in a group is still joined to earlier text with AND.
        /// </summary>
        internal void AddConditionExpr(string condExpr, string boolOp="AND")
        {
            var cond = new Condition(this);
            cond.BoolOp = boolOp;
            cond.CondType = LinkCondType.CustomExpr;
            cond.CustomExpr = condExpr;
            Conditions.Add(cond); 
        }

        public bool ContainsTable(Table table) {
            return ((Table1 == table) || (Table2 == table));
        }

        /// <summary>
        /// Matches enum member names while ignoring case, such as "left"; numeric text like "1"
        /// also parses, and unknown names throw ArgumentException.
        /// </summary>
        static public TableLink.LinkType StrToLinkType(string s) {

            return (TableLink.LinkType)(Enum.Parse(typeof(TableLink.LinkType), s, true));
        }

        /// <summary>
        /// Called by LinkStore on insert; registers the link with both current tables.
        /// </summary>
        protected internal void SetParent(TableLinkList parent)
        {
            _parentList = parent;
            EnsureExistenceInTables();
        }

        protected internal void ClearParent()
        {
            _parentList = null;
            RemoveFromTables();
        }

        public Table Table1 {
            get { return table1; }
            // The old table drops this link, but the new table learns of it only while the link
            // has a parent list, so a detached link leaves tables untouched.
            set {
                //Remove reference from old table
                if (table1 != null)
                {
                    table1.Links.Remove(this);
                }
                table1 = value;
                if ((table1 != null) && (_parentList != null)) {
                    table1.EnsureLinkExistence(this);
                }
            }
        }

        /// <summary>
        /// this method can be used from UI to correct a table. 
        /// It must not break the logic of links store
        /// </summary>
        /// <param name="tbl1"></param>
        internal void SetTable1Silently(Table tbl1)
        {
            table1 = tbl1;
        }

        /// <summary>
        /// Like SetTable1Silently, this changes the side without touching either table's Links.
        /// </summary>
        internal void SetTable2Silently(Table tbl2)
        {
            table2 = tbl2;
        }

        public Table Table2 {
            get { return table2; }
            set {
                //Remove reference from old table
                if (table2 != null)
                {
                    table2.Links.Remove(this);
                }
                table2 = value;
                if ((table2 != null) && (_parentList != null)) {
                    table2.EnsureLinkExistence(this);
                }
            }
        }

        public TableLink.ConditionList Conditions {
            get { return conditions; }
        }

        [Obsolete("Use LnkType property instead")]
        public LinkType Type {
            get { return _linkType; }
            set { _linkType = value; }
        }

        public LinkType LnkType
        {
            get { return _linkType; }
            set { _linkType = value; }
        }

        public bool QuoteFields
        {
            get { return quoteFields; }
            set { quoteFields = value; }
        }

        /// <summary>
        /// New links are inner joins with no conditions and no parent.
        /// </summary>
        public TableLink() 
        {
            conditions = new TableLink.ConditionList();
            _linkType = TableLink.LinkType.Inner;
        }

        /// <summary>
        /// Goes through the Table setters, so tables are registered only if this link already has a
        /// parent. Conditions are recreated with the copy constructor so that they belong to this
        /// link. Returns this for chaining.
        /// </summary>
        public TableLink CopyFrom(TableLink link)
        {
            ConditionExpr = link.ConditionExpr;
            LnkType = link.LnkType;
            QuoteFields = link.QuoteFields;
            Table1 = link.Table1;
            Table2 = link.Table2;
            Conditions.Clear();

            foreach (Condition condition in link.Conditions)
                Conditions.Add(new Condition(this, condition));
            return this;
        }

        public Condition AddCondition(LinkCondType condType, string expr1, string expr2, string operation) {
            Condition cond = new Condition(this);
            cond.CondType = condType;
            cond.Expr1 = expr1;
            cond.Expr2 = expr2;
            cond.Operator = operation;
            Conditions.Add(cond);
            return cond;
        }

        /// <summary>
        /// Trace: ConditionExpr "A.id = B.aid", then a FieldField condition F, then CustomExpr
        /// conditions X and Y with BoolOp OR, gives "A.id = B.aid AND F AND ( X OR Y ) ". A group
        /// of custom conditions opens with AND and "( ", joins its members by their BoolOp, and
        /// closes before the next non-custom condition or at the end.
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats)
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(ConditionExpr))
            {
                string condExpr = ConditionExpr;
                // Inside a subquery, the raw text's table-name and alias prefixes are rewritten to
                // each table's composed alias.
                if (formats.SubQueryLevel > 0)
                { 
                    
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, this.Table1, formats);
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, this.Table2, formats);
                }
                sb.Append(condExpr);
            }
            bool inAdditionalOps = false;
            foreach(var cond in this.Conditions)
            { 
                if (cond.CondType != LinkCondType.CustomExpr && inAdditionalOps)
                {
                    sb.Append(" ) ");
                    inAdditionalOps = false;
                }

                if (sb.Length > 0)
                {
                    if (inAdditionalOps)
                        sb.Append(" " + cond.BoolOp + " ");
                    else
                        sb.Append(" AND ");
                }
                
                if (cond.CondType == LinkCondType.CustomExpr)
                {
                    if (!inAdditionalOps)
                    {
                        inAdditionalOps = true;
                        sb.Append("( ");
                    }
                }
                
                sb.Append(cond.GetSqlExpr(formats));
            }
            if (inAdditionalOps)
                sb.Append(" ) ");
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every "name." and "alias." prefix in the text with the composed alias plus a
        /// dot; a null table leaves the text unchanged.
        /// </summary>
        private string AdjustConditionToSubQueryLevel(string condExpr, Table tbl, DbQueryFormats formats)
        {
            if (tbl != null)
            {
                string tblName = tbl.GetTableName();
                string tblAlias = tbl.Alias;
                string composedAlias = tbl.GetComposedAlias(formats);
                //The following two lines are needed to fix the old link models after the adding of table aliases
                if (!String.IsNullOrEmpty(tblName))
                    condExpr = condExpr.Replace(tblName + '.', composedAlias + '.');
                condExpr = condExpr.Replace(tblAlias + '.', composedAlias + '.');
            }
            return condExpr;
        }

		public string ConditionExpr {
			get { return conditionExpr; }
			set { conditionExpr = value; }
		}
	
        /// <summary>
        /// Called from ClearParent when the link leaves its list.
        /// </summary>
        protected internal void RemoveFromTables()
        {
            if (Table1 != null)
                Table1.Links.Remove(this);
            if (Table2 != null)
                Table2.Links.Remove(this);
        }

        /// <summary>
        /// Called from SetParent; registers the link with each side that is set.
        /// </summary>
        protected internal void EnsureExistenceInTables()
        {
            if (Table1 != null)
                Table1.EnsureLinkExistence(this);
            if (Table2 != null)
                Table2.EnsureLinkExistence(this);
        }

        /// <summary>
        /// Uses the first condition's expressions. For example, a Left link gives
        /// "Orders.CustomerID -&gt; Customers.ID" when both tables' FullName is just their name;
        /// any further conditions are not shown.
        /// </summary>
        public override string ToString()
        {
            string txt;
            switch (_linkType)
            {
                case LinkType.Full:
                    txt = " <-> ";
                    break;
                case LinkType.Left:
                    txt = " -> ";
                    break;
                case LinkType.Right:
                    txt = " <- ";
                    break;
                default:
                    txt = " - ";
                    break;
            }
            Condition cond = (Conditions.Count > 0) ? Conditions[0] : null;
            
            StringBuilder sb = new StringBuilder(100);
            if (table1 != null)
            {
                sb.Append(table1.FullName);
                if (cond != null)
                    sb.Append('.' + cond.Expr1);
            }
            sb.Append(txt);
            if (table2 != null)
            {
                sb.Append(table2.FullName);
                if (cond != null)
                    sb.Append('.' + cond.Expr2);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Order-sensitive, unlike TableLinkList.FindByTables, which matches the two tables in
        /// either order.
        /// </summary>
        internal bool IsEqualTo(TableLink link)
        {
            return (Table1 == link.Table1) && (Table2 == link.Table2);
        }
    }

    public class TableLinkList : Collection<TableLink> 
    {
        /// <summary>
        /// Returns the first link joining the two tables in either direction, or null.
        /// </summary>
        public TableLink FindByTables(Table table1, Table table2)
        {
            foreach (TableLink link in this)
            {
                if (
                    ((link.Table1 == table1) && (link.Table2 == table2)) ||
                    ((link.Table1 == table2) && (link.Table2 == table1))
                   )
                    return link;
            }
            return null;
        }
    }
}
