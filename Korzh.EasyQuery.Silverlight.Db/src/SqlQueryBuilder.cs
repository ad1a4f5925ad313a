using System;
using System.Collections.Generic;
using System.Text;

using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.DataModel;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class SqlQueryBuilder : BaseQueryBuilder
    {
        private TableList usedTables;

        private SqlStatement result;

        public SqlQueryBuilder(DbQuery query, QueryParamList queryParams = null)
            : base(query, queryParams)
        {
            result = new SqlStatement(this);
            ((DbModel)query.Model).ResetEntityContainer();
        }
        
        protected DbQuery Query { get { return (DbQuery)base.Query; } }
        
        public DbQueryFormats Formats { get { return (DbQueryFormats)base.Formats; } }
        
        public DbQueryOptions Options { get { return Query.Options; } }
        
        /// <summary>
        /// See SqlStatement comments.
        /// </summary>
        public SqlStatement Result { get { return result; } }
        
        public override object ResultObject   { get { return Result; } }

        /// <summary>
        /// Builds SQL query using default parameters for building procedure.
        /// </summary>
        /// <returns>true if query has been successfully builded. Otherwise returns false.</returns>
        public bool BuildSQL()
        {
            return BuildSQLEx("", "");
        }
        
        ///<summary>
        /// <p>This method can be used to check if query really contains any information needed for building result statements. E.g. if some columns are
        /// selected to retrieve or other conditions. The method returns <c>true</c> in the following cases:</p>
        /// <list type="bullet">
        /// <item> at least one column is added to the select clause (<see cref="Columns"/>, or<see cref="Korzh.EasyQuery.Query.QueryBase.JustSortedColumns">justSortedColumns</see>)</item>
        /// <item> there's at least one enabled condition (<see cref="Condition.Enabled"/>)</item>
        /// </list>
        /// </summary>
        public bool CanBuild
        {
            get
            {
                // Nothing can be built without a root predicate or any used table. Otherwise, any
                // column, sorted column or enabled top-level condition is enough.
                if (Query.Root == null || result == null || Query.GetUsedTables().Count == 0)
                    return false;

                if (Query.Columns.Count > 0)
                    return true;

                if (Query.JustSortedColumns.Count > 0)
                    return true;

                for (int i = 0; i < Query.Root.Conditions.Count; i++)
                {
                    if (Query.Root.Conditions[i].Enabled)
                        return true;
                }

                return false;
            }
        }
        
        public bool BuildParamSQL()
        {
            ResetSqlBuilder();
            bool res = false;
            // Parameter mode is on only during this build. The finally block switches it off even
            // when building throws.
            _isParamMode = true;
            try
            {
                res = BuildSQL();
            }
            finally
            {
                _isParamMode = false;
            }
            return res;
        }

        /// <summary>
        /// Creates SQL query output according to the format setup (<see cref="QueryFormats"/> and holds the output in <see cref="Result"/>.
        /// </summary>
        /// <param name="extraColumns">String with extra number of columns (used in Query Forms only)</param>
        /// <param name="extraConditions">String represented extra part for WHERE clause.</param>
        /// <returns>true if the query has been successfully built.</returns>
        /// <exception cref="QueryError"/>
        public bool BuildSQLEx(string extraColumns, string extraConditions)
        {
            // Entity SQL output is refused here; this builder throws for that syntax.
            if (Query.Formats.SqlSyntax == SqlSyntax.EntitySQL)
                throw new Query.Error("SqlQueryBuilder can't be used to build Entity SQL. Use EntitySqlQueryBuilder instead");

            Query.Validate();

            ResetSqlBuilder();

            usedTables = Query.GetUsedTables();
            
            // The root table is cleared so that BuildJoins picks the first used table as the new
            // root on every build.
            result.SetRootTable(null);
            result.ClearAll();

            Query.ExtraColumns = extraColumns;

            BuildJoins();

            if (Formats.AddDirectJoins)
                AddDirectJoins();

            ProcessColumns();           //calculating if aggregates are used and whether we need to add GROUP BY to SQL
            
            // The predicate tree is walked twice over the same conditions, first for WHERE and
            // then for HAVING. Both passes must run after ProcessColumns, because a HAVING
            // condition also sets needGroupBy.
            ProcessPredicate(Query.Root, false, "  ");
            ProcessPredicate(Query.Root, true, "  ");

            // The query's ExtraConditions go through the WHERE pass. They are joined with AND only
            // when some WHERE text already exists, and the check trims the text so that whitespace
            // alone does not count.
            if (!Query.ExtraConditions.IsEmpty)
            {                
                if (!string.IsNullOrEmpty(result.WhereClause.Trim()))
                {
                    result.AddToWhereClause(" AND ");
                }
                
                ProcessPredicate(Query.ExtraConditions, false, "  ");
            }

            // Caller-supplied filter text is appended as it is, after all predicate output.
            if (!Utils.IsStrNullOrEmpty(extraConditions))
            {
                if (!string.IsNullOrEmpty(result.WhereClause.Trim()))
                {
                    result.AddToWhereClause(" AND ");
                }

                result.AddToWhereClause(extraConditions);
            }
            
            //Now add tables' ExtraCondition
            AddTablesExtraConditions(result.RootTable);

            // Success here means only that a root table was set. That is always the case once
            // BuildJoins has passed its empty check.
            return result.RootTable != null;
        }
        
        // this method goes through the result tables to find their ExtraCondition
        // and add it to the sql where clause
        // recursive
        private void AddTablesExtraConditions(ResultTable rtable)
        {
            Table table = rtable.Table;

            if (!Utils.IsStrNullOrEmpty(table.ExtraCondition))
            {
                if (!Utils.IsStrNullOrEmpty(result.WhereClause))
                {
                    // Each table's extra condition goes on a new line, preceded by AND whenever
                    // the WHERE clause already has content.
                    result.AddToWhereClause(Formats.GetEolSymbol() + " AND ");                     
                }

                AddExtraConditionToWhere(Formats, table.ExtraCondition);
            }

            foreach (ResultTable chTable in rtable.ChildTables)
                AddTablesExtraConditions(chTable);
        }
        
        // add an extra condition of a table to the where clause
        /* The following steps are made:
            - parse the supplied condition string and parse it to tokens
            - if a dot token occcurs then a valid table name is expected to stand before it.
        */
        private void AddExtraConditionToWhere(DbQueryFormats formats,  string cond)
        {
            StringBuilder str = new StringBuilder(30);
            
            Dictionary<string, string> foundTableNames = new Dictionary<string, string>();
            
            StringTokenizer tkn = new StringTokenizer(cond);
            
            Table tbl = null;
            
            string token = tkn.FirstToken();
            while (token != null)
            {                
                // A dot ends a possible table reference. The text gathered before it is looked up
                // by alias first and then by name. For example, "Orders.Status = 1" maps "Orders."
                // to the table's SQL expression followed by ".". An unknown prefix keeps its dot
                // and goes on collecting text.
                if (token == ".")
                {
                    tbl = ((DbModel)Model).Tables.FindByAlias(str.ToString());
                    if (tbl == null)
                    {
                        tbl = ((DbModel)Model).Tables.FindByName(str.ToString());
                    }
                    
                    if (tbl != null)
                    {
                        string oldName = str.ToString() + ".";
                        if (!foundTableNames.ContainsKey(oldName))
                        {
                            foundTableNames.Add(oldName, tbl.GetSqlExpr(formats) + ".");
                        }

                        str.Length = 0;
                    }
                    else
                    {
                        str.Append(".");
                    }
                }
                else
                {
                    // A string literal token clears the buffer, so quoted text is not joined to
                    // the text before it to form a table name. A word not after a dot starts a
                    // new name.
                    if (tkn.LastBreak == StringTokenizer.TokenType.String || !str.ToString().EndsWith("."))
                    {
                        str.Length = 0;
                    }
                    if (tkn.LastBreak != StringTokenizer.TokenType.String)
                    {
                        str.Append(token);
                    }
                }

                token = tkn.NextToken();
            }

            // Each distinct found prefix is replaced throughout the whole condition text, not only
            // at the position where it was found.
            if (foundTableNames.Count > 0)
            { 
                foreach (string name in foundTableNames.Keys)
                {
                    cond = cond.Replace(name, foundTableNames[name]);
                }
            }

            result.AddToWhereClause(cond);
        }

        /// <summary>
        /// resets the SQL Builder: sets all structures that hold the result to the initial state
        /// </summary>
        protected void ResetSqlBuilder()
        {
            base.ResetParamsIfNeeded();
            // needGroupBy is cleared on reset because the columns and HAVING conditions set it
            // again on each build.
            result.needGroupBy = false;
        }
        
        /// <summary>
        /// this method gets all tables involved from the query (QueryColumns, Query.Conditions and JustSortedColumns) and
        /// puts these tables together with Joins. If we can't join some of the tables (there is no path between the tables)
        /// then we can orhterwise:
        ///     <list type="bullet">
        ///         <item>we can throw an exception of DataModelError type</item>
        ///         <item>we can append the appropriate table as the one which depends on the rest of the used tables</item>
        ///     </list>
        /// </summary>
        private void BuildJoins()
        {
            // An empty table set throws here, before any root table is needed.
            if (Query.GetUsedTables().Count == 0)
                throw new Query.Error(Query.Texts.Get("MsgNotInfoToBuild"));
                        
            if (result.RootTable == null )
                result.SetRootTable(usedTables[0]);

            foreach (Table table in usedTables)
                JoinTable(table);
        }
        
        /// <summary>
        /// this method attempts to put 2 certain tables together
        /// </summary>
        private void JoinTable(Table table)
        {
            TableList excludeTables = new TableList();
            excludeTables.Add(table);

            JoinTableEx(table, excludeTables);

            // A virtual table's expression can hold parameters, so they are collected here as well
            // as from conditions.
            if (table is VirtualTable)
            {
                _queryParams.ExtractFromExpr(((VirtualTable)table).Expr);
            }
        }
        
        /// <summary>
        /// this method attempts to put 2 certain tables together
        /// </summary>
        /// <param name="excludeTables">list of table that already exist in the query output.</param>
        /// <exception cref="DataModelError"/>
        private void JoinTableEx(Table table, TableList excludeTables)
        {
            Query.CheckDataModel();

            // A table already present in the result tree is never joined twice. This also ends the
            // recursion through chosenPath[0].
            if (result.RootTable.FindTableByAlias(table.Alias) != null)
                return;

            Path chosenPath = null;

            DbModel dataColl = (DbModel)Model;

            foreach (Table curTable in usedTables)
                if (excludeTables.IndexOf(curTable) < 0)
                {
                    Path curPath = dataColl.CalcPath(curTable, table);

                    if ((object)curPath != null)
                    {
                        // The shortest path from any other used table is chosen. When two paths
                        // have the same length, the one found first in usedTables wins, because
                        // only a strictly shorter path replaces it.
                        if ((chosenPath == null) || (chosenPath.Count > curPath.Count))
                            chosenPath = curPath;
                    }
                }

            // With no path and NoPathResolution set to AutoLink, the table is attached to the root
            // through an empty cross link. With any other setting except Error, the table is left
            // out of the joins.
            if (chosenPath == null)
            {
                if (Query.NoPathResolution == NoPathResolution.Error)
                {
                    throw new DataModel.Error(string.Format(Query.Texts.Get("errPathBetweenTables"), 
                        result.RootTable.Table.FullName, table.FullName));
                }

                if (Query.NoPathResolution == NoPathResolution.AutoLink)
                {
                    TableLink emptyLink = new TableLink();
                    //do not use SetTable1, because it tries to CalcPath
                    emptyLink.SetTable1Silently(result.RootTable.Table);
                    emptyLink.SetTable2Silently(table);
                    emptyLink.LnkType = TableLink.LinkType.Cross;

                    result.RootTable.AddChildTable(table, emptyLink);
                }
            }
            else
            {
                // If the start of the chosen path is not in the result tree yet, it is joined
                // first by recursion. The loop below can then always find chosenPath[i] as a
                // parent when it attaches chosenPath[i + 1]. The start table is added to
                // excludeTables so this recursion cannot pick a path back through it.
                if (result.RootTable.FindTableByAlias(chosenPath[0].Alias) == null)
                {
                    excludeTables.Add(chosenPath[0]);
                    JoinTableEx(chosenPath[0], excludeTables);
                }

                for (int i = 0; i < chosenPath.Count - 1; i++)
                {
                    TableLink curTblLink = dataColl.Links.FindByTables(chosenPath[i], chosenPath[i + 1]);

                    // Only path steps not yet in the tree are attached, so paths that share a
                    // prefix reuse the joins already built.
                    if (result.RootTable.FindTableByAlias(chosenPath[i + 1].Alias) == null)
                    {
                        ResultTable resTable = result.RootTable.FindTableByAlias(chosenPath[i].Alias);

                        resTable.AddChildTable(chosenPath[i + 1], curTblLink);

                        // Parameters named inside a link's condition expression must be
                        // registered, or they would be missing from the parameter list of the
                        // statement.
                        if (curTblLink != null && !string.IsNullOrEmpty(curTblLink.ConditionExpr))
                        {
                            _queryParams.ExtractFromExpr(curTblLink.ConditionExpr);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// This method is only used if the <see cref="DbQueryFormats.AddDirectJoins"/> property 
        /// is set to <see langword="true"/>. 
        /// It just adds joins for tables that already occur in the FROM clause by conditions 
        /// (that are described as table links). This can help to produce less complicated SQL statements in some cases.
        /// </summary>
        private void AddDirectJoins()
        {
            TableLinkList links = new TableLinkList();
            
            CollectResultLinks(Result.RootTable, links);
            
            AddDirectJoinsForTable(Result.RootTable, new TableList(), links);
        }
        
        private void CollectResultLinks(ResultTable rtable, TableLinkList links)
        {                        
            foreach (ResultTable cTable in rtable.ChildTables)
            {
                links.Add(cTable.Link);
                CollectResultLinks(cTable, links);
            }
        }

        private bool IsUsedLink(TableLinkList usedLinks, TableLink link)
        {
            foreach (TableLink tblLink in usedLinks)
            {
                if (tblLink.IsEqualTo(link)) return true;
            }

            return false;
        }

        private void AddDirectJoinsForTable(ResultTable rtable, TableList processedTables, TableLinkList usedLinks)
        {
            DbModel dataColl = (DbModel)Model;

            // processedTables is shared across the whole walk. It holds ancestors and tables
            // visited earlier, so a child gets extra conditions from every link it has with any of
            // them.
            processedTables.Add(rtable.Table);

            foreach (ResultTable cTable in rtable.ChildTables)
            {
                foreach (Table pTable in processedTables)
                {
                    TableLink curLink = dataColl.Links.FindByTables(pTable, cTable.Table);

                    // A link already used in the tree, or already merged, is skipped. This keeps a
                    // condition from being added to the same join twice.
                    if (curLink != null && !IsUsedLink(usedLinks, curLink))
                    {
                        foreach (TableLink.Condition curCond in curLink.Conditions)
                        {
                            // The conditions of the other link are copied into this child's own
                            // join link. They keep the tables of the source link, so the names
                            // resolve correctly.
                            TableLink.Condition newCond = cTable.Link.AddCondition(curCond.CondType, curCond.Expr1, curCond.Expr2, curCond.Operator);

                            newCond.Table1 = curLink.Table1;
                            newCond.Table2 = curLink.Table2;
                        }

                        usedLinks.Add(curLink);
                    }
                }

                AddDirectJoinsForTable(cTable, processedTables, usedLinks);
            }
        }

        private void ProcessColumns()
        {            
            foreach (Column column in Query.Columns)
            {
                if (column.IsAggregate)
                {
                    result.needGroupBy = true;
                }
            }                        
        }

        /// <summary>
        /// This method produces the SQL output using data from the predicate (CompoundCondition of Query.Conditions condition). 
        /// It recursively calls to expand nested predicates within this predicate. 
        /// It adds join conditions to the appropriate items of the FROM clause.
        /// </summary>
        /// <param name="predicate">the predicate to expand into SQL</param>
        /// <param name="processHavingRows">if set to <c>true</c> then only use productively having rows. In WHERE clause this parameter should be set to false.</param>        
        private void ProcessPredicate(Predicate predicate, bool processHavingRows, string ident)
        {
            if (predicate.Conditions.Count == 0) return;

            string linkText;

            switch (predicate.Linking)
            {
                case Condition.LinkType.Or:
                case Condition.LinkType.Not:
                    // Not is written as NOT (a OR b) and AndNot as NOT (a AND b). The prefix is
                    // chosen where the opening bracket is written below.
                    linkText = "OR";
                    break;
                default:
                    linkText = "AND";
                    break;
            }
            
            bool addedRows = false;
            string addPrefix;

            TableList list;

            foreach (Condition condition in predicate.Conditions)
                if (condition.Enabled && !(condition is DbPredicate && ((DbPredicate)condition).IsEmpty) && !(processHavingRows ^ condition.IsHaving))
                {
                    if (condition.IsHaving)
                        result.needGroupBy = true;

                    // Conditions placed in a join's ON part add no link word to WHERE. addedRows
                    // stays false until a condition really opens the WHERE bracket.
                    if (addedRows)
                    {
                        if (processHavingRows)
                            result.AddToHavingClause(" " + linkText + " ");
                        else if (! condition.IsInJoin)
                            result.AddToWhereClause(" " + linkText + " ");
                    }
                    else
                    {
                        if (predicate.Linking == Condition.LinkType.Not || predicate.Linking == Condition.LinkType.AndNot)
                            addPrefix = "NOT (";
                        else
                            addPrefix = "(";

                        if (processHavingRows)
                        {
                            result.AddToHavingClause(addPrefix);
                            addedRows = true;
                        }
                        else
                        {
                            // If every condition of a predicate goes into joins, no bracket is
                            // opened, and the closing bracket at the end is skipped as well.
                            if (!condition.IsInJoin)
                            {
                                result.AddToWhereClause(addPrefix);
                                addedRows = true;
                            }
                        }
                    }

                    if (condition is DbPredicate)
                        ProcessPredicate((DbPredicate)condition, processHavingRows, ident + "  ");
                    else if (condition is DbSimpleCondition)
                    {
                        DbSimpleCondition cond = (DbSimpleCondition)condition;

                        list = new TableList();
                        cond.GetUsedTables(list);
                        
                        StringBuilder condBuilder = new StringBuilder(cond.Operator.Expr);
                        
                        for (int expIndex = 0; expIndex < cond.Expressions.Count; expIndex++)
                        {
                            escapeDef = "";
                            
                            EqExpression expr = cond.Expressions[expIndex];
                            string exprSql = CalcSQLExpr(cond, expIndex);

                            exprSql = EqExpression.ApplyCustomFunc(expr.CustomFunc, exprSql);

                            string exprTable = "";
                            string exprField = "";
                            
                            if (expr is DbEntityAttrExpr)
                            {
                                DbEntityAttr attr = ((DbEntityAttrExpr)expr).Attribute;
                                if (attr.Tables.Count > 0)
                                    exprTable = attr.Tables[0].GetSqlName(Formats);
                                    
                                exprField = attr.GetSqlName(Formats, false);
                                condFieldName = exprField;
                            }

                            // The operator's SQL template uses numbered placeholders. For example,
                            // "{expr1} = {expr2}" with expression 1 as T.A and expression 2 as 5
                            // becomes "T.A = 5". The .table and .field forms give the parts of an
                            // attribute expression. They become empty for other kinds of
                            // expression.
                            condBuilder.Replace("{expr" + (expIndex + 1).ToString() + "}", exprSql);
                            condBuilder.Replace("{expr" + (expIndex + 1).ToString() + ".table}", exprTable);
                            condBuilder.Replace("{expr" + (expIndex + 1).ToString() + ".field}", exprField);
                            condBuilder.Replace("{mainTable}", Result.RootTable.Table.GetSqlExpr(Formats));

                            // escapeDef is cleared before each expression. Whatever CalcSQLExpr
                            // leaves in it is appended after that expression's text.
                            condBuilder.Append(escapeDef);
                        }
                        
                        ScalarExprOptions options = ScalarExprOptions.MultiStringCheck;
                        if (cond.IsParameterized) 
                            options |= ScalarExprOptions.AllowParam;
                        
                        ProcessMacros(cond, condBuilder, cond.DefaultOperand.DataType, options);
                        
                        CondSqlGenEventArgs args = new CondSqlGenEventArgs(cond, condBuilder.ToString());
                        
                        OnCondSqlGen(args);
                        // A handler of the query, or one of the builder that changed args.SQL,
                        // replaces the generated text completely with args.SQL.
                        if (Query.OnCondSqlGen(args) || args.SQL != condBuilder.ToString())
                        {
                            condBuilder.Length = 0;
                            condBuilder.Append(args.SQL);
                        }

                        if (processHavingRows)
                            result.AddHavingCondition(ident + condBuilder);
                        else if (condition.IsInJoin)                            
                            result.AddToAppropriateJoin(list[0], condBuilder.ToString(), linkText);
                        else
                            result.AddCondition(ident + condBuilder);                            
                    }
                }
            
            // The bracket opened for this predicate is closed in the same clause where it was
            // opened.
            if (addedRows)
            {
                if (processHavingRows)
                    result.AddToHavingClause(" )");
                else
                    result.AddToWhereClause(" )");
            }
        }
        
        private string CalcSQLExpr(DbSimpleCondition cnd, int expIndex)
        {
            ScalarExprOptions exprOptions = 0;
            if (cnd.Operator.CaseInsensitive) 
                exprOptions |= ScalarExprOptions.CaseInsensitive;

            if (cnd.IsParameterized) 
                exprOptions |= ScalarExprOptions.AllowParam;

            EqExpression expr = cnd.Expressions[expIndex];
            
            string value = expr.Value;
            // Wildcards are added only to the operand values, meaning the second and later
            // expressions. They are never added to the first expression or to attribute
            // expressions.
            if ((expIndex > 0) && !(expr is EntityAttrExpr)) 
                value = AddWildSymbols(cnd.Operator, value); 

            if (expr is ConstExpr) 
            {
                if (expr.Kind == DataKind.Array) 
                {
                    // Array constants are split on commas and semicolons. Each item becomes its
                    // own scalar SQL value, and the items are joined with commas. For example,
                    // "1;2,3" gives three values separated by ",".
                    string breakers = ",;";
                    StringTokenizer tkn = new StringTokenizer(new StringBuilder(value), breakers, "");
                    StringBuilder resValue = new StringBuilder(value.Length);
                    
                    string token = tkn.FirstToken();
                    while (token != null)
                    {
                        if (breakers.IndexOf(token) < 0)
                        {
                            if (resValue.Length > 0)
                                resValue.Append(",");
                            
                            resValue.Append(CalcScalarExpr(cnd, token, expr.DataType, exprOptions));
                        }
                        token = tkn.NextToken();
                    }                    
                    
                    value = resValue.ToString();                    
                }
                else if (expr.Kind == DataKind.Scalar)
                {
                    value = CalcScalarExpr(cnd, value, expr.DataType, exprOptions);
                }
            }
            else if (expr is ISqlExpression)
            {
                SqlExtras extras = new SqlExtras(_isParamMode, _queryParams);
                value = ((ISqlExpression)expr).GetSqlExpr(Formats, extras);
                // For case-insensitive operators, a non-constant expression is wrapped in the
                // lower function. This matches the CaseInsensitive option passed for constants.
                if (cnd.Operator.CaseInsensitive)
                {
                    value = Formats.LowerFuncName + "(" + value + ")";
                }
            }
            
            return value;
        }

        public override string GetParamExpr(string id)
        {
            // A parameter reference is the format's parameter prefix followed directly by the id.
            return Formats.ParameterPrefix + id;
        }
                
        protected override string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions)
        {
            string result = base.ProcessScalarValue(cnd, value, dataType, exprOptions);

            // String constants holding non-ASCII characters get the N prefix when
            // PrefixUnicodeConsts is set. ASCII-only strings are left as they are.
            if (dataType == DataType.String && Formats.PrefixUnicodeConsts && Utils.ContainsNonAscii(value))
                result = "N" + result;

            return result;
        }
        
        public event CondSqlGenEventHandler CondSqlGen;
        
        protected virtual void OnCondSqlGen(CondSqlGenEventArgs e)
        {
            if (CondSqlGen != null)
                CondSqlGen(this, e);
        }
    }

    /// <summary>
    /// This type holds an offset and a limit. The default constructor sets both to 0.
    /// </summary>
    public class ResultSetPortion
    {
        public long Offset { get; set; }
        
        public long Limit { get; set; }
        
        public ResultSetPortion() : this(0, 0) { }
        
        public ResultSetPortion(long offset, long limit)
        {
            Offset = offset; 
            Limit = limit; 
        }
    }

    /// <summary>
    /// Event data for customising one condition. Setting SQL lets a handler supply replacement
    /// text.
    /// </summary>
    public class CondSqlGenEventArgs: EventArgs
    {
        private Condition condition;
        
        private string sql;
        
        public Condition Condition { get { return condition; } }
        
        public string SQL { get { return sql; } set { sql = value; } }
            
        public CondSqlGenEventArgs(Condition cond, string sql)
            
        {
            condition = cond;
            this.sql = sql;
        }
    }

}
