/*
 * Builds an Entity SQL statement for a DbQuery and stores the result in a single
 * EntitySqlStatement that is reused across builds. The constructor copies the query's formats and
 * then overrides them with Entity SQL settings. BuildSQLEx runs in a fixed order: it validates the
 * query and resets parameter state. It then joins every used entity into a tree rooted at the
 * first one, using shortest paths. Next it flags GROUP BY when needed and writes the WHERE part
 * and then the HAVING part of the root predicate. Finally it appends extra conditions with AND.
 * Each generated simple condition passes through the CondSqlGen event and the query's own hook,
 * and either may replace its text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// The SQL code builder class.
    /// </summary>
    public class EntitySqlQueryBuilder : BaseQueryBuilder 
    {
        /// <summary>
        /// Captured at the start of each BuildSQLEx run. The first entry becomes the join root, and
        /// JoinEntityEx searches all entries for path start points.
        /// </summary>
        private List<Entity> usedEntities;

        /// <summary>
        /// Created once in the constructor and cleared by every BuildSQLEx, so it only holds the
        /// output of the most recent build.
        /// </summary>
        private EntitySqlStatement result;


        /// <summary>
        /// Initializes the instance of the class.
        /// </summary>
        /// <param name="query">The query to build.</param>
        public EntitySqlQueryBuilder(DbQuery query) : base(query, null)
        {
            result = new EntitySqlStatement(this);
            // The query's formats are copied first so that the Entity SQL overrides below win over
            // them.
            Formats.CopyFrom(query.Formats);
            SetEntitySqlFormats();
        }


        /// <summary>
        /// These are fixed Entity SQL settings: square brackets quote identifiers and names,
        /// literals are unquoted true/false, money constants get an M suffix, table aliases and the
        /// entity container name are used, and paging is turned off.
        /// </summary>
        private void SetEntitySqlFormats()
        {
            Formats.SqlSyntax = SqlSyntax.EntitySql;
            Formats.DateFormat = "\"DATETIME\"\\'yyyy-MM-dd\\'";
            Formats.DateTimeFormat = "\"DATETIME\"\\'yyyy-MM-dd HH:mm\\'";
            Formats.TimeFormat = "\"TIME\"\\'HH:mm\\'";
            Formats.OrderByStyle = OrderByStyles.Compact;
            Formats.TrueValue = "true";
            Formats.FalseValue = "false";
            Formats.QuoteTime = false;
            Formats.QuoteBool = false;
            Formats.QuoteColumnAlias = true;
            Formats.SqlQuote1 = '[';
            Formats.SqlQuote2 = ']';
            Formats.IdentQuote1 = '[';
            Formats.IdentQuote2 = ']';
            Formats.MoneySuffix = "M";
            Formats.UseDbName = false;
            Formats.UseSchema = false;
            Formats.UseAsInFrom = true;
            Formats.UseTableAlias = true;
            Formats.UseEntityContainerName = true;
            Formats.GroupByCalcColumns = true;
            Formats.SupportPaging = false;
        }


        /// <summary>
        /// Hides the base property with a cast, so the members below can use DbQuery-specific
        /// members.
        /// </summary>
        protected new DbQuery Query
        {
            get { return (DbQuery)base.Query; }
        }

        public new DbQueryFormats Formats
        {
            get { return (DbQueryFormats)base.Formats; }
        }

        public DbQueryOptions Options
        {
            get { return Query.Options; }
        }

        /// <summary>
        /// The object that contains built SQL code and parameters.
        /// </summary>
        public EntitySqlStatement Result
        {
            get { return result; }
        }

        /// <summary>
        /// Exposes Result through the base type's untyped property.
        /// </summary>
        public override object ResultObject
        {
            get { return Result; }
        }

        /// <summary>
        /// Generates SQL code for the current query.
        /// </summary>
        public bool BuildSQL()
        {
            return BuildSQLEx("", "");
        }

        /// <summary>
        /// Tests whether the sql genertation can be made by the builder.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                // Building needs a root, a result object and at least one used table. It then
                // needs at least one column, a sort-only column or an enabled top-level condition.
                // Conditions nested inside child predicates are not checked here.
                if (Query.Root == null || result == null || Query.GetUsedTables().Count == 0)
                    return false;
                else
                    if (Query.Columns.Count > 0)
                        return true;
                    else
                        if (Query.JustSortedColumns.Count > 0)
                            return true;
                        else
                        {
                            for (int i = 0; i < Query.Root.Conditions.Count; i++)
                                if (Query.Root.Conditions[i].Enabled)
                                    return true;
                            return false;
                        }
            }
        }

        /// <summary>
        /// Generates "parameterized" SQL code for the current query.
        /// </summary>
        public bool BuildParamSQL()
        {
            ResetSqlBuilder();
            bool r = false;
            // The finally block clears the flag even if BuildSQL throws, so a later plain build is
            // not left in parameter mode.
            _isParamMode = true;
            try
            {
                r = BuildSQL();
            }
            finally
            {
                _isParamMode = false;
            }
            return r;
        }

        /// <summary>
        /// Generates SQL code using addition <code>where</code> clauses.
        /// </summary>
        public bool BuildSQLEx(string extraColumns, string extraConditions)
        {
            // Validation runs before any builder state is reset or the result is cleared.
            Query.Validate();

            ResetSqlBuilder();

            // Must be set before BuildJoins, because the root choice and the path search both read
            // this list.
            usedEntities = Query.GetUsedEntities();

            // Clearing the root lets BuildJoins choose usedEntities[0] as the root for this build.
            result.SetRootEntity(null);
            result.ClearAll();

            // Stored on the query itself, so the value stays there after this call returns.
            Query.ExtraColumns = extraColumns;

            BuildJoins();

            ProcessColumns();

            // Two passes over the same predicate tree. The first writes only non-HAVING conditions
            // and the second writes only HAVING conditions, so WHERE and HAVING text never mix.
            ProcessPredicate(Query.Root, false, @"  ");
            ProcessPredicate(Query.Root, true, @"  ");

            // Query-level extra conditions go only into WHERE. They are preceded by AND when
            // earlier conditions already produced WHERE text.
            if (!Query.ExtraConditions.IsEmpty)
            {
                if (!result.WhereClause.Trim().Equals(string.Empty))
                    result.AddToWhereClause(" AND ");

                ProcessPredicate(Query.ExtraConditions, false, @"  ");
            }


            if (!Utils.IsStrNullOrEmpty(extraConditions))
            {
                if (!result.WhereClause.Trim().Equals(string.Empty))
                    result.AddToWhereClause(" AND ");

                // The caller's raw condition string is appended verbatim, with no formatting or
                // parameter extraction.
                result.AddToWhereClause(extraConditions);
            }


            // BuildJoins throws when there are no entities, so reaching this line normally means a
            // root exists.
            return result.RootEntity != null;
        }

        protected void ResetSqlBuilder()
        {
            // Parameter ids restart for each build and previously generated parameters are
            // dropped, so repeated builds do not accumulate them. The GROUP BY flag is reset
            // because ProcessColumns and ProcessPredicate set it again.
            Query.Params.ResetParamIdGenerator();
            Query.Params.ClearGeneratedParams();
            result.needGroupBy = false;
        }

        private void BuildJoins()
        {
            // Throws a Query.Error with the MsgNotInfoToBuild text when the query references no
            // entities.
            if (Query.GetUsedEntities().Count == 0)
                throw new Query.Error(Query.Texts.Get("MsgNotInfoToBuild"));

            if (result.RootEntity == null)
                result.SetRootEntity(usedEntities[0]);

            // The root is included in this loop, but JoinEntityEx returns at once for any entity
            // already in the tree.
            foreach (Entity entity in usedEntities)
                JoinEntity(entity);
        }


        private void JoinEntity(Entity entity)
        {
            List<Entity> excludeEntities = new List<Entity>();
            // The target is excluded so it is never chosen as the start of a path to itself.
            excludeEntities.Add(entity);
            JoinEntityEx(entity, excludeEntities);
        }


        private void JoinEntityEx(Entity entity, List<Entity> excludeEntities)
        {
            Query.CheckDataModel();
            DbModel dm = (DbModel)Model;
            
            // Entities already present in the join tree are skipped, which also stops repeated
            // joins during recursion.
            if (result.RootEntity.FindEntityByName(entity.Name) != null)
                return;

            List<Entity> path, pathMin = null;
            //нужно сначала найти самый короткий путь среди возможных; уже выбранные таблицы в поиск не попадают
            foreach (Entity ent in usedEntities)
                if (excludeEntities.IndexOf(ent) < 0) //который не обрабатывался ранее
                {
                    path = dm.CalcEntityPath(ent, entity);
                    if (path != null)
                    {
                        // Keeps the path with the fewest entities. Because the comparison is
                        // strict, the first path found wins a tie. Example: candidate paths of 3
                        // and 2 entities leave the 2-entity path in pathMin.
                        if ((pathMin == null) || pathMin.Count > path.Count)
                            pathMin = path;
                    }
                }

            if (pathMin == null)
            {
                // When no path exists, Exception throws, and Cross attaches the entity to the root
                // with a cross link. Any other setting leaves the entity out of the tree.
                if (Query.NoPathResolution == NoPathResolution.Exception)
                    throw new DataModel.Error(string.Format(Query.Texts.Get("errPathBetweenTables"), result.RootEntity.Entity.Name, entity.Name));
                else if (Query.NoPathResolution == NoPathResolution.Cross)
                {
                    EntityLink lnk = new EntityLink();
                    lnk.Entity1 = result.RootEntity.Entity;
                    lnk.Entity2 = entity;
                    lnk.LnkType = TableLink.LinkType.Cross;
                    result.RootEntity.AddChildEntity(entity, lnk);
                }
            }
            else
            {
                // If the path's start entity is not yet joined, it is joined recursively first. It
                // is added to the exclusion list so the recursive search cannot route back through
                // it.
                if (result.RootEntity.FindEntityByName(pathMin[0].Name) == null)
                {
                    //сначала проверяем, нет ли первой таблицы в цепочке в проинициализированном списке
                    //если нет, то инициализируем здесмя, как дочернюю от корневой
                    excludeEntities.Add(pathMin[0]);
                    JoinEntityEx(pathMin[0], excludeEntities);
                }
                // Walks consecutive pairs in the path and attaches each missing entity under its
                // predecessor, which is already in the tree at that point. Example: for [A, B, C]
                // with A joined, B goes under A and then C goes under B. Parameters used in a
                // link's condition expression are extracted from it.
                for (int j = 0; j < pathMin.Count - 1; j++)
                {
                    EntityLink link = dm.FindLinkByEntities(pathMin[j], pathMin[j + 1]);
                    if (result.RootEntity.FindEntityByName(pathMin[j + 1].Name) == null)
                    {
                        ResultEntity t = result.RootEntity.FindEntityByName(pathMin[j].Name);
                        t.AddChildEntity(pathMin[j + 1], link);
                        if (link != null && !string.IsNullOrEmpty(link.ConditionExpr))
                            Query.Params.ExtractFromExpr(link.ConditionExpr);
                    }
                }
            }
        }

        private void ProcessColumns()
        {
            // Any aggregate column makes the statement need GROUP BY.
            foreach (Column col in Query.Columns)
                if (col.IsAggregate) result.needGroupBy = true;
        }

        /// <summary>
        /// Writes one predicate group into WHERE or HAVING, depending on processHavingRows, and
        /// recurses into nested predicates with a deeper indent.
        /// </summary>
        private void ProcessPredicate(Predicate predicate, Boolean processHavingRows, string ident)
        {
            if (predicate.Conditions.Count == 0) return;

            string str;
            string opening;
            TableList tables = new TableList();

            switch (predicate.Linking)
            {
                case DbPredicate.LinkType.Or:
                // Or and NotOr join their conditions with OR; every other linking type uses AND.
                case DbPredicate.LinkType.NotOr: str = " OR "; break;
                default: str = " AND "; break;
            }

            // Tracks whether the group's opening parenthesis has been written. After that, a
            // separator goes before each further condition.
            bool opened = false;

            foreach (Condition cnd in predicate.Conditions)
            {
            
                // The XOR skips any condition whose IsHaving does not match the current pass.
                // Conditions without enabled content are skipped in both passes.
                if (!cnd.HasEnabledContent || (processHavingRows ^ cnd.IsHaving)) continue;

                if (cnd.IsHaving) result.needGroupBy = true;

                // Join conditions add no WHERE separator or parenthesis, because their text goes
                // into the join instead of WHERE.
                if (opened)
                {
                    if (processHavingRows)
                        result.AddToHavingClause(str);
                    else
                        if (!cnd.IsInJoin) result.AddToWhereClause(str);
                }
                else
                {
                    // Not and NotOr groups open with "NOT (", and all other groups open with "(".
                    opening = (predicate.Linking == DbPredicate.LinkType.Not ||
                           predicate.Linking == DbPredicate.LinkType.NotOr) ?
                           "NOT (" : "(";
                    if (processHavingRows)
                    {
                        result.AddToHavingClause(opening);
                        opened = true;
                    }
                    else
                        if (!cnd.IsInJoin)
                        {
                            result.AddToWhereClause(opening);
                            opened = true;
                        }
                }

                // A nested predicate writes its own parenthesized group inside this one.
                if (cnd is DbPredicate)
                    ProcessPredicate((DbPredicate)cnd, processHavingRows, ident + @"  ");

                else if (cnd is DbSimpleCondition)
                {

                    DbSimpleCondition sCnd = (DbSimpleCondition)cnd;

                    // Holds the tables used by this condition. For an in-join condition, the first
                    // table decides which join receives the text.
                    tables.Clear();
                    sCnd.GetUsedTables(tables);
                    // The operator's template contains 1-based placeholders {exprN}, {exprN.table}
                    // and {exprN.field}. Example: in "{expr1} = {expr2}", pass j=0 fills {expr1}
                    // and j=1 fills {expr2}.
                    StringBuilder val = new StringBuilder(sCnd.Operator.Expr);
                                                  
                    for (int j = 0; j < sCnd.Expressions.Count; j++)
                    {
                        // Reset before each expression. Whatever it holds after CalcSQLExpr is
                        // appended after that expression's substitution.
                        escapeDef = "";
                        EqExpression expr = sCnd.Expressions[j];
                        string scalarValue = CalcSQLExpr(sCnd, j);
                        scalarValue = EqExpression.ApplyCustomFunc(expr.CustomFunc, scalarValue);
                        string tableName = "", fieldName = "";
                        if (expr is DbEntityAttrExpr){
                            DbEntityAttr attr = ((DbEntityAttrExpr)expr).Attribute;
                            // The table placeholder gets the attribute's first table, or stays
                            // empty when it has no tables.
                            if (attr.Tables.Count > 0)
                                tableName = attr.Tables[0].GetSqlName(Formats);
                            fieldName = attr.GetSqlName(Formats, false);
                        }
                        val.Replace("{expr" + (j+1).ToString() + "}", scalarValue);
                        val.Replace("{expr" + (j + 1).ToString() + ".table}", tableName);
                        val.Replace("{expr" + (j + 1).ToString() + ".field}", fieldName);
                        val.Append(escapeDef);
                    }
                    
                    ScalarExprOptions options = ScalarExprOptions.None;
                    if (cnd.IsParameterized) options |= ScalarExprOptions.Parameterised;
                    
                    // Formatting is always requested, and parameterization is added when the
                    // condition is parameterized.
                    ProcessMacros(sCnd, val, sCnd.DefaultOperand.DataType, options | ScalarExprOptions.UseFormatting);

                    var eventArgs = new CondSqlGenEventArgs(cnd, val.ToString());
                    OnCondSqlGen(eventArgs);
                    // The builder's own event is raised first and the query's hook second. Their
                    // SQL replaces the generated text if the hook returns true or if the SQL was
                    // changed.
                    if (Query.OnCondSqlGen(eventArgs) || eventArgs.SQL != val.ToString())
                    {
                        val.Length = 0;
                        val.Append(eventArgs.SQL);
                    }
                    
                    // HAVING conditions go to the HAVING clause. Join conditions are attached to
                    // the join of their first table. All others are added to WHERE with
                    // indentation.
                    if (processHavingRows)
                        result.AddHavingCondition(ident + val.ToString());
                    else
                        if (cnd.IsInJoin)
                            result.AddToAppropriateJoin(tables[0], val.ToString());
                        else
                            result.AddCondition(ident + val.ToString());

                }
            }
            // The group is closed only if it was opened, so a group made only of join conditions
            // adds nothing to WHERE.
            if (opened)
            {
                if (processHavingRows)
                    result.AddToHavingClause(" )");
                else
                    result.AddToWhereClause(" )");
            }
        }

        /// <summary>
        /// Returns the SQL text for one operand. Constants are formatted according to their kind,
        /// SQL-capable expressions render themselves, and anything else keeps its raw Value.
        /// </summary>
        private string CalcSQLExpr(DbSimpleCondition cnd, int expIndex)
        {
            ScalarExprOptions options = ScalarExprOptions.None;
            
            // Case-insensitive operators make constants formatted with that option and wrap SQL
            // expressions in the lower-case function.
            if (cnd.Operator.CaseInsensitive)
                options |= ScalarExprOptions.CaseInsensitive;

            EqExpression exp = cnd.Expressions[expIndex];
            string scalarValue = exp.Value;

            
            //1. adding wildcard symbols if needed
            if (expIndex > 0 && !(exp is EntityAttrExpr))
                scalarValue = AddWildSymbols(cnd.Operator, scalarValue);
           
            //2. calculating the SQL expression
            // Calculating of "in ( 1, 2, 3)" condition   
            if (exp is ConstExpr)
            {
                if (exp.Kind == DataKind.List)
                {
                    // List constants are split on commas and semicolons, and separator tokens are
                    // dropped. Each item is formatted separately and the results are rejoined with
                    // commas. Example: "1;2" becomes formatted "1", a comma, then formatted "2".
                    string separators = ",;";
                    StringTokenizer strTok = new StringTokenizer(new StringBuilder(scalarValue), separators, @"");
                    StringBuilder t = new StringBuilder(scalarValue.Length);
                    string s = strTok.FirstToken();
                    while (!Utils.IsStrNull(s))
                    {
                        if (separators.IndexOf(s) < 0)
                        {
                            if (t.Length > 0)
                                t.Append(@",");
                            t.Append(CalcScalarExpr(cnd, s, exp.DataType, options));
                        }
                        s = strTok.NextToken();
                    }
                    scalarValue = t.ToString();
                }
                else if (exp.Kind == DataKind.Scalar)
                    scalarValue = CalcScalarExpr(cnd, scalarValue, exp.DataType, options);                

            }
            else if (exp is ISqlExpression)
            {
                // Only the formats are passed, so the SQL expression gets no SqlExtras.
                scalarValue = ((ISqlExpression)exp).GetSqlExpr(Formats);
                if (cnd.Operator.CaseInsensitive)
                    scalarValue = Formats.LowerFuncName + "(" + scalarValue + ")";
            }
            return scalarValue;
        }

        /// <summary>
        /// Returns the SQL expression for the query parameter
        /// </summary>
        /// <param name="id">Parameter ID</param>
        /// <returns>String representation of the parameter with the parameter prefix</returns>
        public override string GetParamExpr(string id)
        {
            // Example: with a prefix of "@", id "p1" becomes "@p1".
            return Formats.ParameterPrefix + id;
        }

        protected override string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions)
        {
            string val = base.ProcessScalarValue(cnd, value, dataType, exprOptions);
             // The check looks at the raw value, not the formatted one. Text constants with any
             // non-ASCII character get an N prefix when PrefixUnicodeConsts is set.
             if (dataType == DataType.Text && Formats.PrefixUnicodeConsts && Utils.ContainsNonAscii(value)) 
                val = "N" + val;

            return val;
        }

        #region The necessary events

        /// <summary>
        /// Raised once for each simple condition, before the query's own OnCondSqlGen hook.
        /// </summary>
        public event CondSqlGenEventHandler CondSqlGen;

        protected virtual void OnCondSqlGen(CondSqlGenEventArgs e)
        {
            if (CondSqlGen != null)
                CondSqlGen(this, e);
        }

        #endregion
    }
}
