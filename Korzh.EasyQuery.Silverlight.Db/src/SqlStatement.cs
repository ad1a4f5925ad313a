/*
 * Assembles one SQL SELECT statement for a DbQuery from separate parts. SetRootTable and the Add
 * methods fill the stored root table, WHERE text and HAVING text. SELECT, FROM, GROUP BY and ORDER
 * BY are generated from the query on each read. GetSql joins the parts in order. Reading
 * FromClause resets and then sets wasSQL1Joins, which decides whether comma-style join conditions
 * go into WHERE, so FROM has to be generated before WHERE is written.
 */
using System;
using System.Text;


namespace Korzh.EasyQuery.Silverlight.Db
{
    public class SqlStatement
    {
        private SqlQueryBuilder builder;

        /// <summary>
        /// Set while FROM is generated in comma-separated syntax; GetSql then writes the link
        /// conditions into WHERE.
        /// </summary>
        private bool wasSQL1Joins = false;
        
        private string whereClause = "";

        /// <summary>
        /// Set from outside this class; when true, GroupClause lists the non-aggregate columns.
        /// </summary>
        internal bool needGroupBy = false;

        private string havingClause = "";

        /// <summary>
        /// Root of the join tree; null until SetRootTable gets a table, and FromClause throws while
        /// it is null.
        /// </summary>
        private ResultTable rootTable;

        /// <summary>
        /// Constructor With sql builder object parameter for configuration of internal logics
        /// </summary>
        /// <param name="builder">SqlQueryBuilder object for which we want to create an SQL.</param>
        public SqlStatement(SqlQueryBuilder builder)
        {
            this.Portion = new ResultSetPortion();
            this.builder = builder;
            // Every query-dependent property reads through builder, so null is rejected here.
            if (builder == null)
            {
                throw new ArgumentException("'builder' parameter can't be null");
            }
        }

        public DbQuery Query { 
            get 
            {
                return (DbQuery)builder.Query;
            }
        }

        /// <summary>
        /// Paging window. When the formats support paging, a Limit above zero adds the row-count
        /// column and the limit template.
        /// </summary>
        public ResultSetPortion Portion { get; private set; } 
        
        protected DbQueryFormats Formats
        {
            get 
            { 
                return Query.Formats; 
            }
        }

        protected DbQueryOptions Options
        {
            get 
            { 
                return Query.Options; 
            }
        }

        /// <summary>
        /// Emits the DISTINCT and TOP prefixes, then the explicit columns and the raw extra
        /// columns; two columns plus ExtraColumns x give "c1, c2, x". With neither, MS SQL Server
        /// syntax expands the used tables into attribute columns, and other syntaxes use *.
        /// </summary>
        public string SelectClause 
        {
            get
            {
                StringBuilder sb = new StringBuilder(Options.SelectDistinct ? "DISTINCT " : "");
                
                if (!Utils.IsStrNullOrEmpty(Options.SelectTop))
                {
                    sb.Append("TOP " + Options.SelectTop + " ");
                }

                if(Query.Columns.Count > 0 || !Utils.IsStrNullOrEmpty(Query.ExtraColumns))
                {
                    for (int i = 0; i < Query.Columns.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }                        
                        
                        DbColumn c = (DbColumn) Query.Columns[i];
                        sb.Append(c.GetSelectExpr(Formats));
                    }

                    if (!Utils.IsStrNullOrEmpty(Query.ExtraColumns))
                    {
                        if (Query.Columns.Count > 0) sb.Append(", ");
                        sb.Append(Query.ExtraColumns);
                    }
                }
                else if (Formats.SqlSyntax == SqlSyntax.MsSqlServer)
                {
                    //MsSqlServer style of generating '*' - all tables columns.
                    var commaStrings = new System.Collections.Generic.List<string>();
                    // Only first-level sub-entities are walked, matched by table alias, so an
                    // attribute mapped to two used tables is added once for each. Items are joined
                    // with a bare comma.
                    foreach (var table in Query.GetUsedTables())
                    {
                        string alias = table.Alias;
                        foreach (DbEntity entity in Query.Model.EntityRoot.SubEntities)
                        {
                            foreach (DbEntityAttr entAttr in entity.Attributes)
                            {
                                if (entAttr.UseInResult && entAttr.Tables.FindByAlias(alias) != null)
                                {
                                    DbColumn co = (DbColumn)Query.CreateColumn();
                                    co.Expr = Query.CreateEntityAttrExpr(Query.Model, entAttr);
                                    commaStrings.Add(co.GetSelectExpr(Formats));
                                }
                            }
                        }
                    }

                    sb.Append(string.Join(",", commaStrings.ToArray()));
                }
                else
                {
                    sb.Append("*");
                }

                if (Formats.SupportPaging && Portion.Limit > 0 && !Options.SelectDistinct &&            // can't be combined with DISTINCT in MS SQL
                    !string.IsNullOrEmpty(Formats.RecordCountTemplate))
                {
                    sb.Append(", " + Formats.RecordCountTemplate + " as " + Formats.RecordCountAlias);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Renders one join-tree node and its children recursively. With ODBC or MS SQL Server
        /// syntax, children become JOIN clauses with ON conditions. Other syntaxes list children
        /// after commas with no ON and set wasSQL1Joins. Without LazyJoins a node's ON follows its
        /// table directly; with LazyJoins it follows the node's children. BracketJoins adds one "("
        /// per join to a buffer that is prepended at the root, or at each node under LazyJoins.
        /// Root A with children B and C gives ((A INNER JOIN B ON ( x )) INNER JOIN C ON ( y )).
        /// </summary>
        private string GenTableJoins(ResultTable table, TableLink link, StringBuilder leftBrackets)
        {
            var eol = Formats.GetEolSymbol();
            var isANSI = (Formats.SqlSyntax == SqlSyntax.ODBC || Formats.SqlSyntax == SqlSyntax.MsSqlServer);

            var eName = ((DbModel)Query.Model).EntityContainerName;
            var b = new StringBuilder(400);
            // add table
            var fromExprStr = table.Table.GetFromExpr(Formats);
            // The container name is concatenated with no separator of its own.
            if (Formats.UseEntityContainerName)
            {
                fromExprStr = eName + fromExprStr;
            }
            b.Append(fromExprStr);
            
            if (link != null && !Options.LazyJoins) 
            {
                if(isANSI) 
                {
                    if(link.LnkType != TableLink.LinkType.Cross)
                    {
                        b.Append(" ON ( " + link.GetSqlExpr(Formats) + " )");
                    }

                    if (Formats.BracketJoins && leftBrackets != null)
                    {
                        b.Append(")");
                        leftBrackets.Append("(");
                    }
                }
            } 

            StringBuilder childLeftBrackets = (Options.LazyJoins || link == null) ? new StringBuilder(20) : leftBrackets;
            foreach(ResultTable childTable in table.ChildTables) {
                if(!isANSI)
                {
                    b.Append(", " + eol); 
                    b.Append("     " + GenTableJoins(childTable, null, null));

                    wasSQL1Joins = true;
                }
                else
                {
                    string LinkText = "";
                    // Outer-join direction is relative to the link's Table1. A Left link reads
                    // LEFT OUTER JOIN when the current table is Table1 and RIGHT OUTER JOIN when
                    // the child is. Either way Table1 is the preserved side.
                    switch(childTable.Link.LnkType)
                    {
                        case TableLink.LinkType.Left : 
                            
                            if (table.Table.Alias == childTable.Link.Table1.Alias)
                            {
                                LinkText = "LEFT OUTER JOIN";
                            }
                            else
                            {
                                LinkText = "RIGHT OUTER JOIN";
                            }

                            break;
                        case TableLink.LinkType.Right : 

                            if (table.Table.Alias == childTable.Link.Table1.Alias)
                            {
                                LinkText = "RIGHT OUTER JOIN";
                            }
                            else
                            {
                                LinkText = "LEFT OUTER JOIN";
                            }

                            break;

                        case TableLink.LinkType.Full : LinkText = "FULL JOIN"; break;
                        case TableLink.LinkType.Cross : LinkText = "CROSS JOIN"; break;
                        case TableLink.LinkType.CrossApply : LinkText = "CROSS APPLY"; break;
                        default : LinkText = "INNER JOIN"; break;
                    }

                    string leftText = GenTableJoins(childTable, childTable.Link, childLeftBrackets);

                    b.Append(eol);
                    b.Append("     " + LinkText + " ");
                    b.Append(leftText);
                }
            }

            // In lazy mode the ON goes after all children and is not wrapped in the parentheses
            // used in eager mode.
            if (link != null && Options.LazyJoins)
            {
                if(isANSI) 
                {
                    if (link.LnkType != TableLink.LinkType.Cross)
                    {
                        b.Append(" ON " + link.GetSqlExpr(Formats));
                    }

                    if (Formats.BracketJoins && leftBrackets != null)
                    {
                        leftBrackets.Append("(");
                        b.Append(")");
                    }
                }
            }

            if (Options.LazyJoins || link == null) {
                if (Formats.BracketJoins && childLeftBrackets != null) 
                {
                    b.Insert(0, childLeftBrackets.ToString());
                }
            }
            
            return b.ToString();
        }

        /// <summary>
        /// Throws when no root table is set. The flag is reset first, so it reflects only this FROM
        /// text.
        /// </summary>
        public string FromClause
        {
            get
            {
                if (RootTable == null)
                {
                    throw new DbQuery.Error(TextResources.Get("errQueryBuilt"));
                }
                this.wasSQL1Joins = false;

                string expr = GenTableJoins(RootTable, null, null);
                
                return expr; 
            }
        }

        /// <summary>
        /// Concatenates s num times; zero or a negative num gives an empty string.
        /// </summary>
        private string Replicate(string s, int num)
        {
            string res = "";
            for (int i = 0; i < num; i++)
            {
                res += s;
            }
            return res;
        }

        public string WhereClause
        {
            get { return whereClause; }
        }

        protected bool NeedGroupBy
        {
            get { return needGroupBy; }
        }

        /// <summary>
        /// Empty unless NeedGroupBy is set. Non-aggregate columns are taken in column order, and a
        /// comma goes only before a non-empty expression once text exists. Example: a, SUM(b), c
        /// give "a, c".
        /// </summary>
        public string GroupClause
        {
            get
            {
                StringBuilder sb = new StringBuilder(200);

                if (NeedGroupBy)
                {
                    foreach (DbColumn c in Query.Columns)
                    {
                        if (!c.IsAggregate)
                        {
                            string grExpr = c.GetGroupByExpr(Formats);
                            if (sb.Length > 0 && !string.IsNullOrEmpty(grExpr))
                                sb.Append(", ");
                            sb.Append(grExpr);
                        }
                    }
                }

                return sb.ToString();
            }
        }

        public string HavingClause
        {
            get { return havingClause; }
        }

        public string OrderClause
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                SortedColumnList sortedColumns = Query.SortedColumns;
                foreach(DbColumn c in sortedColumns) 
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(c.GetOrderByExpr(Formats));
                }

                if (Formats.SupportPaging && Portion.Limit > 0)
                {
                    //if we have not selected any fields in the result we MUST
                    //explicitly define order for our subselect for paging which depends on it
                    if(sb.Length == 0)
                    {
                        sb.Append("1");
                    }
                   
                    // The template gets Limit as {0} and Offset as {1}, for example 20 and 40, and
                    // is appended directly, so it must supply its own leading space.
                    sb.Append(string.Format(Formats.LimitClauseTemplate, Portion.Limit, Portion.Offset));
                }

                return sb.ToString();
            }
        }

        public ResultTable RootTable
        {
            get { return rootTable; }
        }

        /// <summary>
        /// Creates a fresh root node without a link, dropping any child tree built before. Null
        /// clears the root, so FromClause throws afterward.
        /// </summary>
        internal void SetRootTable(Table ATable)
        {
            if (ATable != null)
            {
                rootTable = new ResultTable(ATable, null);
            }
            else {
                rootTable = null;
            }
        }

        /// <summary>
        /// Appends raw text with no separator; AddCondition instead prefixes an end-of-line symbol.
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
        /// Each condition starts on a new line. No boolean operator is inserted, so the text passed
        /// in must carry any AND or OR.
        /// </summary>
        public void AddCondition(string s)
        {
            var eol = Formats.GetEolSymbol();
            whereClause = whereClause + eol + AdjustCondition(s);
        }

        /// <summary>
        /// Puts a space before the condition and inserts no boolean operator.
        /// </summary>
        public void AddHavingCondition(string s)
        {
            havingClause = havingClause + " " + AdjustCondition(s);
        }

        /// <summary>
        /// Returns its input unchanged. WHERE conditions, HAVING conditions and link conditions all
        /// pass through it.
        /// </summary>
        private string AdjustCondition(string s)
        {
            return s;
        }

        /// <summary>
        /// Resets only the stored WHERE and HAVING text; the root table, needGroupBy and Portion
        /// stay as they are.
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
        /// Writes SELECT, FROM, WHERE, GROUP BY, HAVING, ORDER BY and LIMIT in that order, skipping
        /// empty parts. FROM is built first so wasSQL1Joins is current. Comma-join link conditions
        /// lead the WHERE part and are joined to the stored conditions with AND. ORDER BY comes
        /// from orderExpr, while GROUP BY and HAVING come from this object's state.
        /// </summary>
        public virtual string GetSql(string selectExpr, string orderExpr)
        {
            string eol = Formats.GetEolSymbol();

            StringBuilder query = new StringBuilder("SELECT " + selectExpr + " " + eol);
        
            query.Append("FROM " + FromClause + eol); 

            if (wasSQL1Joins || WhereClause != "")
            {
                query.Append("WHERE" + eol);
                if (wasSQL1Joins)
                {
                    query.Append(AddSQL1Joins());
                    if(WhereClause != "")
                    {
                        query.Append(" AND" + eol);
                    }
                }
                query.Append(WhereClause + eol);
            }
        
            if (GroupClause != "") query.Append("GROUP BY " + GroupClause + eol); 
            if (HavingClause != "") query.Append("HAVING " + HavingClause + eol); 

            if (orderExpr != "")
            {
                query.Append("ORDER BY  " + orderExpr + eol);
            }

            // This LIMIT comes from the query options, apart from the paging template used in
            // OrderClause.
            if (!Utils.IsStrNullOrEmpty(Options.LimitClause))
            {
                query.Append("LIMIT " + Options.LimitClause + eol);
            }

            return query.ToString();
        }

        public virtual string SQL 
        {
            get
            {
                return GetSql(SelectClause, OrderClause);
            }
        }

        /// <summary>
        /// Builds the same text as SQL but is not virtual, so a subclass that overrides SQL does
        /// not change it.
        /// </summary>
        public string EntitySql
        {
            get
            {
                return GetSql(SelectClause, OrderClause);
            }
        }

        public override string ToString()
        {
            return SQL;
        }

        /// <summary>
        /// Walks the join tree depth-first and joins every link condition with AND. Example: root A
        /// with child B, and B with child C, gives B's link, then "AND " followed by C's link; a
        /// second child of A would be preceded by " AND ".
        /// </summary>
        private string AddTableLinkConditions(ResultTable table)
        {
            string eol = Formats.GetEolSymbol();
            StringBuilder sb = new StringBuilder(200);

            foreach (ResultTable inTable in table.ChildTables)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" AND ");
                }

                sb.Append("    " + AdjustCondition(inTable.Link.GetSqlExpr(Formats)) + eol);

                string s = AddTableLinkConditions(inTable);
                if (s != "")
                {
                    sb.Append("AND " + s + eol);
                }
            }
            return sb.ToString();
        }

        private string AddSQL1Joins()
        {
            return AddTableLinkConditions(RootTable); 
        }

        internal void AddToAppropriateJoin(Table table, string condExpr, string boolOp)
        {
            AddJoinToAppropriateResultTable(RootTable, table, condExpr, boolOp);
        }

        /// <summary>
        /// Attaches the condition to the first link, in depth-first order, that contains the table,
        /// joining it with boolOp. Returns false and changes nothing when no link contains the
        /// table.
        /// </summary>
        internal bool AddJoinToAppropriateResultTable(ResultTable resTable, Table table, string condExpr, string boolOp) 
        {
            if (resTable.Link != null && resTable.Link.ContainsTable(table))
            {
                resTable.Link.AddConditionExpr(condExpr, boolOp);
                return true;
            }

            foreach (ResultTable childTable in resTable.ChildTables)
            {
                if (AddJoinToAppropriateResultTable(childTable, table, condExpr, boolOp))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
