/*
 * Builds the text of a SQL SELECT statement from a DbQuery. The select list comes from the query's
 * columns, and the FROM part comes from a tree of ResultTable nodes rooted at RootTable. Callers
 * build up the WHERE and HAVING text through the Add* methods, and GetSql joins all clauses with
 * the formats' end-of-line symbol. SetRootTable must be called before FromClause or SQL, or they
 * throw. FromClause clears and then sets the wasSQL1Joins flag while it walks the tree, so GetSql
 * must render FROM before it decides on the WHERE part.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    public class DbResult
    {
        private DbQuery query;
        /// <summary>
        /// Set when SQL1 comma syntax lists a child table; GetSql then writes the link conditions
        /// into WHERE, because SQL1 joins have no ON.
        /// </summary>
        private bool wasSQL1Joins = false;
   
        private string whereClause = "";
        /// <summary>
        /// Set outside this class; when true, GroupClause lists every non-aggregate column.
        /// </summary>
        internal bool needGroupBy = false;
        private string havingClause = "";
        private ResultTable rootTable = null;

        /// <summary>
        /// Rejects null, then casts to DbQuery, so a Query that is not a DbQuery fails here with an
        /// invalid cast.
        /// </summary>
        public DbResult(Query query) 
        {
            if (query == null)
            {
                throw new Query.Error("Query parameter can not be null for QResult constructor");
            }
            this.query = (DbQuery)query;
        }

        protected DbQueryFormats Formats 
        {
            get
            {
                return query.Formats;
            }
        }

        protected DbOptions Options 
        {
            get 
            {
                return query.Options;
            }
        }

        #region  Build methods

        /// <summary>
        /// Starts with optional DISTINCT and TOP prefixes, then adds the query columns and
        /// ExtraColumns joined by ", ". With no columns and no ExtraColumns it builds an
        /// entity-based list or "*". Example: columns a and b, ExtraColumns "x" and SelectDistinct
        /// give "DISTINCT a, b, x".
        /// </summary>
        public string SelectClause 
        {
            get 
            { 
                StringBuilder selectClause = new StringBuilder(Options.SelectDistinct ? "DISTINCT " : "");
                if (!Utils.IsStrNullOrEmpty(Options.SelectTop))
                    selectClause.Append("TOP " + Options.SelectTop + " ");
                if ((query.Columns.Count > 0) || (!Utils.IsStrNullOrEmpty(query.ExtraColumns)))
                {
                    for (int i = 0; i < query.Columns.Count; i++)
                    {
                        if (i > 0) 
                            selectClause.Append(", ");
                        DbColumn column = (DbColumn)query.Columns[i];
                        selectClause.Append(column.GetSelectExpr(this.Formats));
                    }
                    if (!Utils.IsStrNullOrEmpty(query.ExtraColumns))
                    {
                        if (query.Columns.Count > 0)
                            selectClause.Append(", ");
                        selectClause.Append(query.ExtraColumns);
                    }
                }
                else
                {
                    // With an entity container, each used table's alias is paired with the caption
                    // of every UseInResult attribute mapped to that alias, and the names are
                    // joined by "," with no space.
                    bool hasEntityContainer = !string.IsNullOrEmpty(((DbModel)query.Model).EntityContainerName);
                    if (hasEntityContainer)
                    {
                        List<string> attrNames = new List<string>();
                        string alias;
                        
                        // Every sub-entity is scanned for every table, so an attribute mapped to
                        // several used aliases is listed once per alias.
                        foreach (Table table in query.GetUsedTables()) {
                            alias  = table.Alias;
                            
                            foreach (Entity entity in query.Model.EntityRoot.SubEntities) {
                                foreach (EntityAttr attr in entity.Attributes) {
                                    if (attr.UseInResult && ((DbEntityAttr)attr).Tables.FindByAlias(alias) != null) {
                                        attrNames.Add(alias + "." + attr.Caption);
                                    }                                 
                                }
                            }
                        }

                        selectClause.Append(string.Join(",", attrNames.ToArray()));
                        
                       
                    }
                    else
                    {
                        selectClause.Append("*"); 
                    }
                }
                return selectClause.ToString();
            }
        }

        /// <summary>
        /// Renders a table and its subtree recursively. Under SQL2 each child follows as
        /// "&lt;type&gt; JOIN &lt;child&gt;" with the child's link as ON; under SQL1 children are
        /// comma-separated and wasSQL1Joins is set. leftBrackets collects the "(" that the top of
        /// the subtree prepends when BracketJoins is on. Example, eager mode, A with children B and
        /// C: "((A INNER JOIN B ON b) INNER JOIN C ON c)".
        /// </summary>
        private string GenTableJoins(ResultTable table, Link link, StringBuilder leftBrackets)
        {
            string EOLSym = Formats.GetEolSymbol();
            bool isSql2 = (Formats.SqlSyntax == SqlSyntax.SQL2);
            
            StringBuilder result = new StringBuilder(400);
            
            result.Append(
                ((DbModel)query.Model).EntityContainerName +
                table.Table.GetFromExpr(Formats)
            );
    
            // Eager mode puts this table's ON right after its name. The ")" closes an "(" added to
            // the parent's collector, and cross links get no ON.
            if (link != null && !Options.LazyJoins)
            {
                if (isSql2)
                {
                    if (link.Type != Link.LinkType.Cross)
                    {
                        result.Append(" ON " + link.GetSqlExpr(Formats));
                    }
                    
                    if ((Formats.BracketJoins) && (leftBrackets != null))
                    {
                        result.Append(")");
                        leftBrackets.Append("(");
                    }
                }
            }   
            
            // In eager mode descendants share the root's collector, so all opening brackets pile
            // up at the start. In lazy mode, or at the root, this table starts its own collector.
            StringBuilder tmpLeftBrackets = leftBrackets;
            
            if (Options.LazyJoins || link == null) 
            {
                
                tmpLeftBrackets = new StringBuilder(20);
            }

            foreach (ResultTable childTable in table.ChildTables)
            {
                if (!isSql2)
                {
                    result.Append((", ") + (EOLSym));
                    result.Append("     " + GenTableJoins(childTable, null, null));
                    wasSQL1Joins = true;
                }
                else 
                {
                    // The link direction is read from Table1. If the parent is Table1 the type is
                    // kept, otherwise it is flipped. Example: a Left link whose Table1 is the
                    // child becomes "RIGHT OUTER".
                    string sJoinType = "";
                    switch (childTable.Link.Type)
                    {
                        case Link.LinkType.Left : {
                            if (table.Table.Alias == childTable.Link.Table1.Alias)
                                sJoinType = "LEFT OUTER";
                            else
                                sJoinType = "RIGHT OUTER";
                            break;
                        }
                        case Link.LinkType.Right: {
                            if (table.Table.Alias == childTable.Link.Table1.Alias)
                                sJoinType = "RIGHT OUTER";
                            else
                                sJoinType = "LEFT OUTER";
                            break;
                        }
                        case Link.LinkType.Full : {
                            sJoinType = "FULL";
                            break;
                        }
                        case Link.LinkType.Cross : {
                            sJoinType = "CROSS";
                            break;
                        }
                        default : {
                            sJoinType = "INNER";
                            break;
                      }
                  }
                    string childTableSql = GenTableJoins(childTable, childTable.Link, tmpLeftBrackets);
                    result.Append((EOLSym) + "     " + sJoinType + " JOIN ");
                    result.Append(childTableSql);
            }
            }
   
            // Lazy mode puts the ON after this table's own joins, which nests them: A with child
            // B, and B with child C, gives "(A INNER JOIN (B INNER JOIN C ON c) ON b)".
            if (link != null && Options.LazyJoins)
            {
                if (isSql2)
                {
                    if (link.Type != Link.LinkType.Cross)
                    {
                        result.Append(" ON " + link.GetSqlExpr(Formats));
                    }
            
                    if((Formats.BracketJoins) && (leftBrackets != null))
                    {
                        leftBrackets.Append("(");
                        result.Append(")");
                    }
                }
            }

            // Prepends the brackets collected for this subtree; the collector is empty unless
            // BracketJoins added to it.
            if (Options.LazyJoins || link == null) 
            {
                if((Formats.BracketJoins) && (tmpLeftBrackets != null))
            result.Insert(0, tmpLeftBrackets.ToString());
            }

            return result.ToString();
        }

        /// <summary>
        /// Clears wasSQL1Joins before the walk, so the flag reflects only this rendering.
        /// </summary>
        public string FromClause 
        {
            get 
            {
                if (RootTable == null)
                {
                    throw new Query.Error("Query was not built");
                }
                wasSQL1Joins = false;
                string result = GenTableJoins(RootTable, null, null);
                return result;
            }
        }

        /// <summary>
        /// Concatenates s num times; a num of zero or less returns "".
        /// </summary>
        private string Replicate(string s, int num)
        {
            string result="";
            for (int i = 0; i < num; i++) 
            {
                result +=  s;
            }
            return result;
        }

        public string WhereClause 
        {
            get 
            {
                return whereClause;
            }
        }

        protected bool NeedGroupBy
        {
            get
            {
                return needGroupBy;
            }
        }


        /// <summary>
        /// Empty unless NeedGroupBy is set; otherwise the SQL of each non-aggregate column,
        /// separated by ", ".
        /// </summary>
        public string GroupClause 
        {
            get 
            {
                string result = string.Empty;
                if (NeedGroupBy)
                {
                    foreach (Column column in query.Columns)
                        if (!((DbColumn)column).Aggregate)
                        {
                            if (result != string.Empty) result += ", "; 
                            result += ((ISqlExpression)column.Expr).GetSqlExpr(Formats);
                        }
                }
                return result;
            }
        }

        public string HavingClause 
        {
            get 
            {
                return havingClause;
            }
        }

        /// <summary>
        /// Follows the order of query.SortedColumns; empty when there are no sorted columns.
        /// </summary>
        public string OrderClause
        {
            get
            {
                string result = "";
                SortedColumnList columns = query.SortedColumns;
                foreach (Column c in columns)
                {
                    if (result != "") result += ", ";
                    result += ((DbColumn)c).GetOrderByExpr(Formats);
                }
                return result;
            }
        }

        public ResultTable RootTable
        {
            get { return rootTable; }
        }

        /// <summary>
        /// Replaces any earlier tree with a fresh root that has no link; null clears it so
        /// FromClause throws.
        /// </summary>
        internal void SetRootTable(Table ATable)
        {
            if (ATable != null) rootTable = new ResultTable(ATable, null);
            else rootTable = null;
        }

        /// <summary>
        /// Appends raw text with no separator, so the caller supplies spacing and connectives.
        /// </summary>
        public void AddToWhereClause(string s) 
        {
            whereClause += s;
        }

        public void AddToHavingClause(string s) 
        {
            havingClause += s;
        }

        /// <summary>
        /// Adds only the end-of-line symbol before the condition, never AND or OR; connectives come
        /// through AddToWhereClause.
        /// </summary>
        public void AddCondition(string s)
        {
            string EOLSym = Formats.GetEolSymbol();

            whereClause = whereClause + EOLSym + AdjustCondition(s);
        }

        /// <summary>
        /// Same as AddCondition for HAVING, with a single space as separator.
        /// </summary>
        public void AddHavingCondition(string s)
        {
            havingClause = havingClause + " " + AdjustCondition(s);

        }

        /// <summary>
        /// Returns its input unchanged; WHERE, HAVING and SQL1 link conditions all pass through it.
        /// </summary>
        private string AdjustCondition(string s)
        {
            return s;
        }

        /// <summary>
        /// Resets WHERE and HAVING only; the root table and needGroupBy stay.
        /// </summary>
        public void ClearAll() 
        {
            ClearWhereClause();
            ClearHavingClause();
        }

        public void ClearWhereClause() 
        {
            whereClause = "";
        }

        public void ClearHavingClause()
        {
            havingClause = "";
        }

        /// <summary>
        /// FromClause is read before wasSQL1Joins is tested, because reading it sets the flag.
        /// Under SQL1 the link conditions come first in WHERE, followed by " AND" and the user
        /// conditions. Empty clauses are left out, and LIMIT is added only when Options.LimitClause
        /// is non-empty.
        /// </summary>
        public virtual string GetSql(string selectExpr, string orderExpr)
        {
            string eolSymbol = Formats.GetEolSymbol();

            StringBuilder result = new StringBuilder(
                "SELECT " + selectExpr + " " + eolSymbol
                );
            result.Append(
                "FROM " + FromClause + eolSymbol
            );
            if (wasSQL1Joins || WhereClause != "") 
            {
                result.Append(
                    "WHERE" + eolSymbol
                );
                if (wasSQL1Joins) 
                {
                    result.Append(AddSQL1Joins());
                    if (WhereClause != "") 
                        result.Append(" AND" + eolSymbol);
                }
                result.Append(
                    WhereClause + eolSymbol
                );
            }
            if (GroupClause != "") 
            {
                result.Append("GROUP BY " + GroupClause + eolSymbol);
            }

            if (HavingClause != "")
            {
                result.Append(
                    "HAVING " + HavingClause + eolSymbol
                );
            }
            if (orderExpr != "") 
            {
                result.Append(
                    "ORDER BY  " + orderExpr + eolSymbol
                );
            }
            if (!Utils.IsStrNullOrEmpty(Options.LimitClause))
                result.Append("LIMIT " + Options.LimitClause + eolSymbol);
    
            return result.ToString();
        }

        /// <summary>
        /// Virtual, so derived results can replace how the statement is produced.
        /// </summary>
        public virtual string SQL {
            get {
                return GetSql(SelectClause, OrderClause);
            } 
        }

     

        /// <summary>
        /// Gives the same text as GetSql with the current select and order clauses; an override of
        /// SQL does not affect it.
        /// </summary>
        public string EntitySql
        {
            get
            {
                
                return GetSql(SelectClause, OrderClause);
            }
        }

    #endregion

        #region Private methods

        /// <summary>
        /// Walks the tree depth-first and emits each child's link condition. Siblings are joined by
        /// " AND " and each subtree by "AND ", so every link of the tree becomes one conjunction.
        /// </summary>
        private string AddTableLinkConditions(ResultTable table)
        {
            string eolSymbol = Formats.GetEolSymbol();
            
            StringBuilder result = new StringBuilder(200);
            foreach (ResultTable childTable in table.ChildTables)
            {
                if (result.Length > 0)
                {
                    result.Append(" AND ");
                }
                result.Append("    " + AdjustCondition(childTable.Link.GetSqlExpr(Formats)) + eolSymbol);

                string subLinkExpr = AddTableLinkConditions(childTable);
                if (subLinkExpr != "")
                {
                    result.Append("AND " + subLinkExpr + eolSymbol);
                }
            }

            return result.ToString();
        }

        private string AddSQL1Joins()
        {
            return (AddTableLinkConditions(RootTable));
        }


        #endregion

    }
}
