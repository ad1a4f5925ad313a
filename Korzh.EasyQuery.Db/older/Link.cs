/*
 * Describes a join between two tables as a join type plus a list of comparison conditions, and
 * renders it as SQL. Setting Table1 or Table2 keeps the tables' Links collections in step by
 * removing the link from the old table and adding it to the new one. GetSqlExpr wraps each
 * condition in parentheses and joins them with " and ". Under SQL1 syntax, outer joins are marked
 * with "(+)" on the side that may be missing. LinkList finds the link between two tables in either
 * order.
 */
namespace Korzh.EasyQuery.Db
{
    using System;
    using System.Text;
    using System.Collections.ObjectModel;

    public class Link
    {
        public enum LinkType { Inner, Left, Right, Full, Cross };

        /// <summary>
        /// Case-insensitive Enum.Parse; an unknown name throws ArgumentException.
        /// </summary>
        public static LinkType StrToLinkType(string s)
        {
            return (LinkType)Enum.Parse(typeof(LinkType), s, true);
        }


        #region ---------------- Condition -----------------

        public class Condition
        {
            private Link link;
            private LinkCondType condType;
            private string expr1 = "";
            private string expr2 = "";
            private string operation = "=";

            /// <summary>
            /// Maps two-letter codes; any other string, including "FF", gives FieldField, and
            /// LinkCondTypeToStr is its inverse.
            /// </summary>
            public static LinkCondType StrToLinkCondType(string s)
            {
                switch(s)
                {
                    case "FE" : return LinkCondType.FieldExpr;
                    case "EF" : return LinkCondType.ExprField;
                    case "EE" : return LinkCondType.ExprExpr;
                    case "UE" : return LinkCondType.CustomExpr;
                    default   : return LinkCondType.FieldField;
                }
            }

            public static string LinkCondTypeToStr(LinkCondType type)
            {
                switch(type)
                {
                    case LinkCondType.FieldExpr : return "FE";
                    case LinkCondType.ExprField : return "EF";
                    case LinkCondType.ExprExpr  : return "EE";
                    case LinkCondType.CustomExpr : return "UE";
                    default                     : return "FF";
                }
            }

            public string Expr1 
            {
                get
                {
                    return expr1;
                }
                set
                {
                    expr1 = value;
                }
            }
            public string Expr2
            {
                get
                {
                    return expr2;
                }
                set
                {
                    expr2 = value;
                }
            }
            public string Operator
            {
                get
                {
                    return operation;
                }
                set
                {
                    operation = value;
                }
            }

            public LinkCondType CondType 
            {
                get
                {
                    return condType;
                }
                set
                {
                    condType = value;
                }
            }

            /// <summary>
            /// Defaults to FieldField with operator "="; the owning link supplies the tables and
            /// the quoting flag.
            /// </summary>
            public Condition(Link aLink)
            {
                link = aLink;
                condType = LinkCondType.FieldField;
            }

            public Table Table1
            {
                get 
                {
                    return link.Table1;
                }
            }

            public Table Table2
            {
                get 
                {
                    return link.Table2;
                }
            }

            /// <summary>
            /// Field sides are qualified with their table's SQL expression and optionally quoted,
            /// while expression sides are inserted as they are. CustomExpr falls in neither
            /// expression-left branch, so it renders like FieldExpr. Example: FieldField, Expr1
            /// CustomerID, Expr2 ID, quotes [ and ] give "&lt;t1&gt;.[CustomerID] = &lt;t2&gt;.[ID]
            /// ".
            /// </summary>
            public string GetSqlExpr(DbQueryFormats formats)
            {
      
                string result = "";
                // SQL1 outer syntax: a Right link marks the left field with "(+)" and a Left link
                // marks the right field.
                string leftTail = (formats.SqlSyntax == SqlSyntax.SQL1 && link.Type == LinkType.Right) ? " (+) " : " ";
                string rightTail = (formats.SqlSyntax == SqlSyntax.SQL1 && link.Type == LinkType.Left)  ? " (+) " : " ";

      
                string q1 = link.QuoteFields ? formats.SqlQuote1.ToString() : "";
                string q2 = link.QuoteFields ? formats.SqlQuote2.ToString() : "";

                if((CondType == LinkCondType.ExprExpr) || (CondType == LinkCondType.ExprField))
                    result = Expr1 + " ";
                else
                    result = Table1.GetSqlExpr(formats) + "." + q1 + Expr1 + q2 + leftTail;

                result += Operator + " ";

                if((CondType == LinkCondType.FieldField) || (CondType == LinkCondType.ExprField))
                    result += Table2.GetSqlExpr(formats) + "." + q1 + Expr2 + q2 + rightTail;
                else
                    result += Expr2;
      
                return result;  
            }

            /// <summary>
            /// Unqualified and unquoted, for display only.
            /// </summary>
            public override string ToString()
            {
                return Expr1 + " " + Operator + " " + Expr2;
            }
        }

        #endregion

        #region ------------ ConditionList ------------

        public class ConditionList : Collection<Condition>
        {
        }

        #endregion

        private Table table1;
        private Table table2;
        private ConditionList conditions;
        private LinkType type;
        private bool quoteFields;

        #region ------------ Properties ------------

        /// <summary>
        /// Moves the link from the old table's Links to the new one; assigning null only detaches.
        /// </summary>
        public Table Table1
        {
            set 
            {
                if (table1 != null)
                    table1.Links.Remove(this);
                table1 = value;
                if (table1 != null)
                    table1.Links.Add(this);
            }
            get 
            {
                return table1;
            }
        }
    
        public Table Table2
        {
            set 
            {
                if (table2 != null)
                    table2.Links.Remove(this);
                table2 = value;
                if (table2 != null)
                    table2.Links.Add(this);
            }
            get 
            {
                return table2;
            }
        }
    
        /// <summary>
        /// Removes the link from both tables' Links but keeps the fields, so Table1 and Table2
        /// still return the tables.
        /// </summary>
        public void Detach()
        {
            if (table1 != null)
                table1.Links.Remove(this);
            if (table2 != null)
                table2.Links.Remove(this);
        }
    
        public ConditionList Conditions 
        {
            get 
            {
                return conditions;
            }
        } 

        public LinkType Type 
        {
            get 
            {
                return type;
            }
            set 
            {
                type = value;
            }
        }

        public bool QuoteFields 
        {
            get 
            {
                return quoteFields;
            }
            set 
            {
                quoteFields = value;
            }
        }

        #endregion

        #region ------------- Constructors -------------

        /// <summary>
        /// Starts as Inner with no tables, no conditions and QuoteFields off.
        /// </summary>
        public Link()
        {
            conditions = new ConditionList();
            type = LinkType.Inner;
        }

        #endregion

        #region ---------- Additional methods ----------
    
        public Condition AddCondition(LinkCondType condType, string expr1, string expr2, string operation)
        {
            Condition condition = new Condition(this);
            condition.CondType = condType;
            condition.Expr1 = expr1;
            condition.Expr2 = expr2;
            condition.Operator = operation;
            Conditions.Add(condition);
            return condition;
        }
    
        /// <summary>
        /// Example: two conditions give "(c1) and (c2)"; an empty list gives "".
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats)
        {
            string result = "";
            foreach (Condition cond in Conditions)
            {
                if (result != "") 
                    result += " and ";
                result += "(" + cond.GetSqlExpr(formats) + ")";
            }
            return result;
        }

        #endregion

        #region ---------- Internal methods ----------

        /// <summary>
        /// Same effect as Detach, but goes through the properties.
        /// </summary>
        protected internal void RemoveFromTables()
        {
            if (Table1 != null)
                Table1.Links.Remove(this);
            if (Table2 != null)
                Table2.Links.Remove(this);
        }

        #endregion

        #region Overridden methods

        /// <summary>
        /// Full is drawn as "&lt;-&gt;", Left "-&gt;", Right "&lt;-", and Inner or Cross "-". Only
        /// the first condition's fields are shown, as in "Orders.CustomerID -&gt; Customers.ID".
        /// </summary>
        public override string ToString()
        {
            string typeStr;
            switch(type)
            {
                case LinkType.Full : typeStr = " <-> "; break;
                case LinkType.Left : typeStr = " -> "; break;
                case LinkType.Right : typeStr = " <- "; break;
                default : typeStr = " - "; break;
            }
         
            Condition cond = (Conditions.Count > 0) ? Conditions[0] : null;

            StringBuilder result = new StringBuilder(100);
            if (table1 != null)
            {
                result.Append(table1.FullName);
                if (cond != null)
                    result.Append("." + cond.Expr1);
            }
            result.Append(typeStr);
            if (table2 != null)
            {
                result.Append(table2.FullName);
                if (cond != null)
                    result.Append("." + cond.Expr2);
            }
          
            return result.ToString();
        }

        #endregion
    }

    #region --------------- LinkList ---------------

    public class LinkList : Collection<Link>
    {
        /// <summary>
        /// Returns the first link joining the two tables in either order, or null when there is
        /// none.
        /// </summary>
        public Link FindByTables(Table table1, Table table2)
        {
            Link result = null;
            foreach (Link link in this) {
                if ((link.Table1 == table1 && link.Table2 == table2) ||
                   (link.Table1 == table2 && link.Table2 == table1))
                {
                    result = link;
                    break;
                }
            }
            return result;
        }
    }

    #endregion

}
