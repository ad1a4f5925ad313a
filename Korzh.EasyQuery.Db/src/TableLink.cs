/*
 * Describes a join between two tables and renders its condition text. A link holds both tables, a
 * join type, an optional raw condition string and a list of Condition objects. Each Condition
 * renders one comparison, taking its tables from the link unless overridden, with Oracle (+)
 * markers and EntitySql Key/ROW forms. GetSqlExpr joins the raw text and all conditions with AND,
 * bracketing consecutive custom expressions joined by their own BoolOp. While a link has a parent
 * list, setting a table registers the link in that table's Links; ClearParent removes it from both
 * tables.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db {
    public class TableLink {

        /// <summary>
        /// Represents a condition as a part of link
        /// </summary>
        public class Condition {

            /// <summary>
            /// Owning link, which supplies the default tables, the join type for Oracle markers and
            /// the QuoteFields flag.
            /// </summary>
            private TableLink _link;

            public Condition(TableLink link) {
                _link = link;
                condType = LinkCondType.FieldField;
            }

            /// <summary>
            /// Copies expressions, operator and BoolOp but not Info or table overrides, so the copy
            /// falls back to the new link's tables.
            /// </summary>
            public Condition(TableLink link, Condition cond) : this(link) {
                this.CondType = cond.CondType;
                this.CustomExpr = cond.CustomExpr;
                this.Expr1 = cond.Expr1;
                this.Expr2 = cond.Expr2;
                this.Operator = cond.Operator;
                this.BoolOp = cond.BoolOp;
            }

            private Dictionary<string, object> info = new Dictionary<string, object>();

            public IDictionary<string, object> Info => info;

            /// <summary>
            /// Two-letter codes; any value not listed maps to "FF", so every defined type
            /// round-trips through StrToLinkCondType.
            /// </summary>
            public static string LinkCondTypeToStr(LinkCondType type) {
                switch (type) {
                    case LinkCondType.FieldExpr: return "FE";
                    case LinkCondType.ExprField: return "EF";
                    case LinkCondType.ExprExpr: return "EE";
                    case LinkCondType.CustomExpr: return "CE";
                    default: return "FF";
                }
            }

            /// <summary>
            /// Case-sensitive; null, empty or unknown codes give FieldField.
            /// </summary>
            public static LinkCondType StrToLinkCondType(string s) {
                switch (s) {
                    case "FE": return LinkCondType.FieldExpr;
                    case "EF": return LinkCondType.ExprField;
                    case "EE": return LinkCondType.ExprExpr;
                    case "CE": return LinkCondType.CustomExpr;
                    default: return LinkCondType.FieldField;
                }
            }

            private string _expr1 = "";
            public string Expr1 {
                get {
                    return _expr1;
                }
                set {
                    _expr1 = value;
                }
            }

            private string _expr2 = "";
            public string Expr2 {
                get { return _expr2; }
                set { _expr2 = value; }
            }

            private string _customExpr = "";
            public string CustomExpr {
                get { return _customExpr; }
                set { _customExpr = value; }
            }

            private string _operation = "=";
            public string Operator {
                get { return _operation; }
                set { _operation = value; }
            }

            private LinkCondType condType;
            public LinkCondType CondType {
                get { return condType; }
                set { condType = value; }
            }

            /// <summary>
            /// A null override means the link's current Table1 is used, so the condition follows
            /// later changes to the link.
            /// </summary>
            private Table _table1 = null;
            public Table Table1 {
                get {
                    if (_table1 == null)
                        return _link.Table1;
                    else
                        return _table1;
                }
                set {
                    _table1 = value;
                }
            }

            private Table _table2 = null;
            public Table Table2 {
                get {
                    if (_table2 == null)
                        return _link.Table2;
                    else
                        return _table2;
                }
                set {
                    _table2 = value;
                }
            }

            /// <summary>
            /// Joins this condition to a preceding custom expression inside a bracket group in
            /// TableLink.GetSqlExpr; it is null unless set.
            /// </summary>
            public string BoolOp { get; set; }

            /// <summary>
            /// Example: FieldField with tables rendering as "o" and "c", Expr1 "CustId", Expr2 "Id"
            /// and "=" and no quoting needed gives "o.CustId  = c.Id ". Each column side carries a
            /// trailing space before the operator spacing.
            /// </summary>
            public string GetSqlExpr(DbQueryFormats formats) {
                StringBuilder result = new StringBuilder(200);

                if (CondType != LinkCondType.CustomExpr) {
                   // Oracle marks the optional side: a right join puts (+) after the left column,
                   // and a left join puts it after the right column, e.g. "o.CustId = c.Id (+) ".
                   var table1Space = (formats.SqlSyntax == SqlSyntax.Oracle && _link.LnkType == LinkType.Right) ? " (+) " : " ";
                    var table2Space = (formats.SqlSyntax == SqlSyntax.Oracle && _link.LnkType == LinkType.Left) ? " (+) " : " ";

                    string table1Expr = Expr1;
                    string table2Expr = Expr2;
                    bool hasNavigator = false;


                    // For EntitySql, stored property names replace the column expressions, and a
                    // "navprop" entry switches to the Key(...) = ROW(...) form.
                    if (formats.SqlSyntax == SqlSyntax.EntitySql) {
                        if (Info.TryGetValue("property1",out var prop)) {
                            table1Expr = (string)prop;
                        }
                        if (Info.TryGetValue("property2", out prop)) {
                            table2Expr = (string)prop;
                        }
                        hasNavigator = Info.TryGetValue("navprop", out prop);
                    }

                    // If either side needs quoting, both column names get the identifier quotes;
                    // expression sides never receive them.
                    bool needsQuoting = _link.QuoteFields || DbUtils.NeedQuoting(table1Expr) || DbUtils.NeedQuoting(table2Expr);
                    string q1 = needsQuoting ? formats.IdentQuote1.ToString() : "";
                    string q2 = needsQuoting ? formats.IdentQuote2.ToString() : "";

                    string lPart;
                    // Expression sides are emitted as written, without table prefix, quotes or
                    // Oracle marker.
                    if (CondType == LinkCondType.ExprExpr || CondType == LinkCondType.ExprField) {
                        lPart = table1Expr;
                    } else {
                        lPart = Table1.GetSqlExpr(formats) + '.' + q1 + table1Expr + q2 + table1Space;
                    }

                    if (formats.SqlSyntax == SqlSyntax.EntitySql) {
                        if (hasNavigator) {
                            lPart = $"Key({lPart})";
                        }
                    }

                    result.Append(lPart + ' ' + Operator + ' ');

                    string rPart;
                    if (CondType == LinkCondType.FieldField || CondType == LinkCondType.ExprField) {
                        rPart = Table2.GetSqlExpr(formats) + '.' + q1 + table2Expr + q2 + table2Space;
                    } else {
                        rPart = table2Expr;
                    }

                    if (formats.SqlSyntax == SqlSyntax.EntitySql) {
                        if (hasNavigator) {
                            rPart = $"ROW({rPart})";
                        }
                    }
                    

                    result.Append(rPart);

                }
                else
                {
                    // Custom expressions are emitted verbatim, ignoring Operator, tables and
                    // formats.
                    result.Append(CustomExpr);
                }
                return result.ToString();
            }

            /// <summary>
            /// Short text only; it omits tables and custom expressions.
            /// </summary>
            public override string ToString() {
                return Expr1 + ' ' + Operator + ' ' + Expr2;
            }

        }

        /// <summary>
        /// Only Left and Right change Oracle condition text here; StrToLinkType parses these names
        /// case-insensitively.
        /// </summary>
        public enum LinkType { Inner, Left, Right, Full, Cross, CrossApply }

        /// <summary>
        /// Represents a set of conditions that are applyed to a link
        /// </summary>
        public class ConditionList : Collection<Condition> { }


        // TableLink's Parent keeps reference to a TableLinks 
        private TableLinkList _parentList = null;


        private Table table1;
        private Table table2;

        private ConditionList conditions;

        private LinkType _linkType;

        /// <summary>
        /// Forces quoting of column names in every field-based condition of this link.
        /// </summary>
        private bool quoteFields;

        /// <summary>
        /// Appends a raw custom condition; GetSqlExpr brackets consecutive ones together and joins
        /// them by their BoolOp.
        /// </summary>
        internal void AddConditionExpr(string condExpr, string boolOp = "AND") {
            var cond = new Condition(this) {
                BoolOp = boolOp,
                CondType = LinkCondType.CustomExpr,
                CustomExpr = condExpr
            };
            this.Conditions.Add(cond);
        }


        /// <summary>
        /// Compares the link's own tables by reference, ignoring per-condition overrides.
        /// </summary>
        public bool ContainsTable(Table table) {
            return this.table1 == table || this.table2 == table;
        }

        /// <summary>
        /// Case-insensitive name parse; an unknown name throws ArgumentException.
        /// </summary>
        public static LinkType StrToLinkType(string s) {
            return (LinkType)Enum.Parse(typeof(LinkType), s, true);
        }

        private string conditionExpr = null;

        /// <summary>
        /// Called by LinkStore after insertion; registers the link in both tables' Links.
        /// </summary>
        protected internal void SetParent(TableLinkList parent) {
            _parentList = parent;
            EnsureExistenceInTables();
        }

        // Used when link is removed from a TLinks list
        protected internal void ClearParent() {
            _parentList = null;
            RemoveFromTables();
        }

        /// <summary>
        /// The setter always detaches the link from the old table. It attaches the link to the new
        /// table only while the link has a parent list.
        /// </summary>
        public Table Table1 {
            get {
                return table1;
            }
            set {
                if (table1 != null) {
                    table1.Links.Remove(this);
                }
                table1 = value;

                if ((table1 != null) && (_parentList != null)) {
                    table1.EnsureLinkExistence(this);
                }
            }
        }

        /// <summary>
        /// Replaces the table without touching either table's Links, leaving registration to the
        /// caller.
        /// </summary>
        internal void SetTable1Silently(Table tbl1) {
            table1 = tbl1;
        }

        internal void SetTable2Silently(Table tbl2) {
            table2 = tbl2;
        }

        public Table Table2 {
            get {
                return table2;
            }
            set {
                if (table2 != null) {
                    table2.Links.Remove(this);
                }
                table2 = value;
                if ((table2 != null) && (_parentList != null)) {
                    table2.EnsureLinkExistence(this);
                }
            }
        }

        /// <summary>
        /// Read-only reference; the list is created once in the constructor and changed in place.
        /// </summary>
        public ConditionList Conditions {
            get {
                return conditions;
            }
        }

        [Obsolete("Use LnkType property instead")]
        public LinkType Type {
            get {
                return _linkType;
            }
            set {
                _linkType = value;
            }
        }

        public LinkType LnkType {
            get {
                return _linkType;
            }
            set {
                _linkType = value;
            }
        }

        public bool QuoteFields {
            get {
                return quoteFields;
            }
            set {
                quoteFields = value;
            }
        }

        public TableLink() {
            conditions = new ConditionList();
            _linkType = LinkType.Inner;
        }

        /// <summary>
        /// The table setters register this link only if it already has a parent. Conditions are
        /// recreated bound to this link, so their default tables become this link's tables.
        /// </summary>
        public TableLink CopyFrom(TableLink link) {
            this.ConditionExpr = link.ConditionExpr;
            this.LnkType = link.LnkType;
            this.QuoteFields = link.QuoteFields;

            this.Table1 = link.Table1;
            this.Table2 = link.Table2;

            Conditions.Clear();
            foreach (TableLink.Condition cond in link.Conditions) {
                Conditions.Add(new Condition(this, cond));
            }
            return this;

        }

        /// <summary>
        /// The new condition is bound to this link and has BoolOp left null.
        /// </summary>
        public Condition AddCondition(LinkCondType condType, string expr1, string expr2, string operation) {
            Condition cond = new Condition(this);
            cond.CondType = condType;
            cond.Expr1 = expr1; cond.Expr2 = expr2;
            cond.Operator = operation;
            Conditions.Add(cond);
            return cond;
        }


        /// <summary>
        /// Example: ConditionExpr "a.x = b.y", then a field condition F, then custom "p" and "q"
        /// with BoolOp "OR" give "a.x = b.y AND F AND ( p OR q ) ". The first custom's BoolOp is
        /// not used.
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats) {
            StringBuilder sb = new StringBuilder();


            if (!string.IsNullOrEmpty(ConditionExpr)) {
                var condExpr = ConditionExpr;
                // In a subquery, table-name and alias prefixes in the raw text are rewritten to
                // composed aliases, e.g. "o." becomes "oSQ1." at level 1.
                if (formats.SubQueryLevel > 0) {
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, Table1, formats);
                    condExpr = AdjustConditionToSubQueryLevel(condExpr, Table2, formats);
                }
                sb.Append( condExpr );
            }

            bool inbracket = false;

            foreach (Condition cond in Conditions) {
                

                // A non-custom condition after custom ones closes the bracket group first, so it
                // is joined with AND outside the group.
                if (inbracket && cond.CondType != LinkCondType.CustomExpr) {
                    sb.Append(" ) ");
                    inbracket = false;
                }

                if (sb.Length > 0) {
                    if (inbracket)
                        sb.Append(' ' + cond.BoolOp + ' ');
                    else
                        sb.Append(" AND ");
                }

                if (cond.CondType == LinkCondType.CustomExpr) {
                    if (!inbracket) {
                        inbracket = true;
                        sb.Append("( ");
                    }
                }

                sb.Append(cond.GetSqlExpr(formats));

            }

            if (inbracket)
                sb.Append(" ) ");
            
            return sb.ToString();
        }

        /// <summary>
        /// Plain string replacement of "name." and then "alias." with the composed alias plus ".";
        /// a null table leaves the text unchanged.
        /// </summary>
        private string AdjustConditionToSubQueryLevel(string condExpr, Table tbl, DbQueryFormats formats) {
            if (!(tbl is null)) {

                string rw_name = tbl.GetTableName();
                string rw_alias = tbl.Alias;
                string qrw_alias = tbl.GetComposedAlias(formats);

                if (!string.IsNullOrEmpty(rw_name))
                    condExpr = condExpr.Replace(rw_name + ".", qrw_alias + ".");

                condExpr = condExpr.Replace(rw_alias + ".", qrw_alias + ".");

            }
            return condExpr;
        }

        public string ConditionExpr {
            get {
                return conditionExpr;
            }
            set {
                conditionExpr = value;
            }
        }

        protected internal void RemoveFromTables() {
            if (Table1 != null)
                Table1.Links.Remove(this);
            if (Table2 != null)
                Table2.Links.Remove(this);
        }

        /// <summary>
        /// Table.EnsureLinkExistence adds no duplicates, so repeated calls leave Links unchanged.
        /// </summary>
        protected internal void EnsureExistenceInTables() {
            if (Table1 != null)
                Table1.EnsureLinkExistence(this);
            if (Table2 != null)
                Table2.EnsureLinkExistence(this);
        }

        /// <summary>
        /// Display like "Orders (o).CustId -&gt; Customers (c).Id" for a left join; only the first
        /// condition's expressions appear.
        /// </summary>
        public override string ToString() {
            string sign;
            switch (_linkType) {
                case LinkType.Full: sign = " <-> "; break;
                case LinkType.Left: sign = " -> "; break;
                case LinkType.Right: sign = " <- "; break;
                default: sign = " - "; break;
            }
            Condition cond = Conditions.Count > 0 ? Conditions[0] : null;

            StringBuilder sb = new StringBuilder(100);
            if (table1 != null) {
                sb.Append(table1.FullName);
                if (cond != null)
                    sb.Append('.' + cond.Expr1);
            }
            sb.Append(sign);
            if (table2 != null) {
                sb.Append(table2.FullName);
                if (cond != null)
                    sb.Append('.' + cond.Expr2);
            }
            return sb.ToString();
        }


        #region HotFixes
        /// <summary>
        /// Compares tables by reference in the given order, so a reversed pair is not equal, unlike
        /// TableLinkList.FindByTables.
        /// </summary>
        internal bool IsEqualTo(TableLink link) {
            return (this.Table1 == link.Table1 && this.Table2 == link.Table2);
        }
        #endregion

    }
}
