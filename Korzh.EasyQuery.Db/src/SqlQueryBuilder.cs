/*
 * Turns a DbQuery into the clause texts held by a SqlStatement. BuildSQLEx validates the query and
 * resets state. It picks the first used table as root and joins every other used table along the
 * shortest model path. It can copy extra direct links into those joins, then walks the condition
 * tree twice, once for WHERE and once for HAVING, before appending extra and per-table conditions.
 * Each simple condition is rendered from its operator template, run through macros and the
 * CondSqlGen event, then placed in WHERE, HAVING or a join's ON condition. All text accumulates in
 * the one result object, which is why BuildSQLEx clears it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Korzh.EasyQuery.Db
{
	public class SqlQueryBuilder : BaseQueryBuilder
	{
		/// <summary>
		/// Tables referenced by the query, captured at the start of each build; the first becomes
		/// the root and the rest are joined to it.
		/// </summary>
		private TableList usedTables;
		/// <summary>
		/// Single statement object created with the builder and reused by every build; its clauses
		/// are cleared at the start of BuildSQLEx.
		/// </summary>
		private SqlStatement result;
		
		public SqlQueryBuilder(DbQuery query, QueryParamList queryParams = null) : base(query, queryParams) {
			result = new SqlStatement(this);
			DbModel model = query.Model as DbModel;
			model.ResetEntityContainer();
		}

		/// <summary>
		/// Source Query object (our privately defined Query property is converted into DbQuery)
		/// </summary>
		protected DbQuery Query
		{
			get
			{
				return (DbQuery) base.Query;
			}
		}

		/// <summary>
		/// Dictionary with all SQL syntax elements formats (db specific)
		/// </summary>
		public DbQueryFormats Formats
		{
			get
			{
				return (DbQueryFormats) base.Formats;
			}
		}

		/// <summary>
		/// Options to be used by query builder
		/// </summary>
		public DbQueryOptions Options
		{
			get
			{
				return Query.Options;
			}
		}

		public SqlStatement Result
		{
			get
			{
				return result;
			}
		}

		public override object ResultObject
		{
			get
			{
				return Result;
			}
		}

		#region Execution

		/// <summary>
		/// Builds the SQL-query for all data of this EasyQuery <see cref="SqlQueryBuilder.Result"/>
		/// </summary>
		/// <returns>True in case of success (false otherwise)</returns>
		/// <example>
		/// <code>
		/// SqlQueryBuilder builder = new SqlQueryBuilder(query, null);
		/// builder.BuildSQL();
		/// Console.WriteLine(builder.Result.SQL);
		/// </code>
		/// </example>
		public bool BuildSQL() {
			// Passes empty extras, so no additional columns or WHERE text are added.
			return BuildSQLEx("", "");
		}


		

		/// <summary>
		/// Using this method you can check if the query builder is able to produce sql query
		/// with its current settings from EasyQuery instance <see cref="SqlQueryBuilder.Query"/>.
		/// </summary>
		public bool CanBuild {
			get {
				// Building needs a root condition, a result object and at least one used table;
				// beyond that, any column, sorted-only column or enabled top-level condition is
				// enough.
				if (Query.Root == null || result == null || Query.GetUsedTables().Count == 0) {
					return false;
				}
				
				if (Query.Columns.Count > 0) {
					return true;
				}
				
				if (Query.JustSortedColumns.Count > 0) {
					return true;
				}
				
				// Only top-level conditions are checked for Enabled; nested predicates are not
				// inspected here.
				for (int i = 0; i < Query.Root.Conditions.Count; i++) {
					if (Query.Root.Conditions[i].Enabled) {
						return true;
					}
				}
				
				return false;
			}
		}

		/// <summary>
		/// Builds parametrized SQL
		/// </summary>
		public bool BuildParamSQL() {
			ResetSqlBuilder();
			bool result = false;
			// Parameter mode lasts only for this build; the finally block turns it off even if
			// building throws, so later builds start with it off.
			_isParamMode = true;
			try {
				result = BuildSQL();
			} finally {
				_isParamMode = false;
			}
			return result;
		}

		public bool BuildSQLEx(string extraColumns, string extraConditions) {
			
			// Entity SQL is refused before any builder state is changed.
			if (Query.Formats.SqlSyntax == SqlSyntax.EntitySql) {
				throw new Query.Error ("SqlQueryBuilder can't be used to build Entity SQL. Use EntitySqlQueryBuilder instead");
			}

			// Validation runs before the result is touched, so a query that fails it leaves the
			// previous clauses in place.
			Query.Validate();
			
			ResetSqlBuilder();
		  	
			usedTables = Query.GetUsedTables();

			// Clearing the root makes BuildJoins choose a new root from usedTables[0].
			result.SetRootTable(null);
			result.ClearAll();

            // Stored on the query so SelectClause can append it after the regular columns.
            Query.ExtraColumns = extraColumns;

            BuildJoins();

			if (Formats.AddDirectJoins) { 
				AddDirectJoins();
			}

			ProcessColumns();
			// The tree is walked twice: the first pass writes WHERE and join conditions from
			// non-HAVING items, the second writes HAVING items only.
			ProcessPredicate(Query.Root, false, "  ");
			ProcessPredicate(Query.Root, true, "  ");

            // Extra conditions and the extraConditions text are each joined to existing WHERE text
            // with AND; the trim check avoids a leading AND while WHERE is still blank.
            if (!Query.ExtraConditions.IsEmpty) {
                if (!string.IsNullOrEmpty(result.WhereClause.Trim())) {
                    result.AddToWhereClause(" AND ");
                }
                ProcessPredicate(Query.ExtraConditions, false, "  ");
            }
            
            if (!Utils.IsStrNullOrEmpty(extraConditions)) {
                if (!string.IsNullOrEmpty(result.WhereClause.Trim())) {
                    result.AddToWhereClause(" AND ");
                }
                result.AddToWhereClause(extraConditions);
            }

			//add extra conditions from tables
			AddTablesExtraConditions(result.RootTable);

			// Success means a root table exists; BuildJoins throws instead of returning when no
			// tables are used.
			return result.RootTable != null;
		}
		
		/// <summary>
		/// Visits the result-table tree depth-first, appending each table's ExtraCondition to
		/// WHERE, preceded by an end-of-line symbol and AND when WHERE already has text.
		/// </summary>
		private void AddTablesExtraConditions(ResultTable rtable) {
			var table = rtable.Table;
			
			if (!Utils.IsStrNullOrEmpty(table.ExtraCondition)) {
				if (!Utils.IsStrNullOrEmpty(result.WhereClause)) {
					result.AddToWhereClause(Formats.GetEolSymbol() + " AND ");
				}
				AddExtraConditionToWhere(Formats, table.ExtraCondition);
			}
			//checki in every result table
			foreach (var childTable in rtable.ChildTables) {
				AddTablesExtraConditions(childTable);
			}
		}

		/// <summary>
		/// Rewrites table prefixes in a raw condition: the text gathered before each '.' token is
		/// looked up first as a table alias, then as a table name, and every occurrence of that
		/// prefix plus '.' is replaced by the table's SQL expression plus '.'. For a table with
		/// alias Orders, 'Orders.Id &gt; 0' maps 'Orders.' to Orders' GetSqlExpr result followed by
		/// '.'.
		/// </summary>
		private void AddExtraConditionToWhere(DbQueryFormats formats, string cond) {
			var sbTableAlias = new StringBuilder (30);
			var aliasToTable = new Dictionary<string, string> ();
			var tokenizer = new StringTokenizer (cond);
			Table table = null;
			string tok = tokenizer.FirstToken ();
			while (tok != null) {
				if (tok == ".") {
					//alias to table name
					table = ((DbModel) Model).Tables.FindByAlias (sbTableAlias.ToString ());
					if (table == null) {
						table = ((DbModel) Model).Tables.FindByName(sbTableAlias.ToString());
					}
					if (table != null) {
						string tableAlias = sbTableAlias.ToString() + ".";
						if (!aliasToTable.ContainsKey(tableAlias)) {
							aliasToTable.Add (tableAlias, table.GetSqlExpr (formats) + ".");
						}
						// Reset after a match so the next identifier starts fresh.
						sbTableAlias.Length = 0;
					}
					else {
						// An unknown prefix keeps its dot, so a dotted name such as schema.table
						// can still be matched as one string at the next dot.
						sbTableAlias.Append (".");
					}
				} else {
					// A delimiter breaks the identifier, so only the text directly before a dot is
					// taken as the prefix.
					if (tokenizer.LastBreak == StringTokenizer.TokenType.Break) {
						//delimiters found
						sbTableAlias.Length = 0;
					}
					else {
						sbTableAlias.Append(tok);
					}
				}
				tok = tokenizer.NextToken ();
			}
			if (aliasToTable.Count > 0) {
				foreach (var key in aliasToTable.Keys) {
					// Each distinct prefix is replaced across the whole string, so repeated uses
					// of one alias are all rewritten.
					cond = cond.Replace (key, aliasToTable [key]);
				}
			}
			result.AddToWhereClause (cond);
		}
		#endregion

		#region Protected methods

		/// <summary>
		/// Resets parameter state where the base class decides it is needed and drops the GROUP BY
		/// flag; aggregate columns or HAVING conditions set it again during the build.
		/// </summary>
		protected void ResetSqlBuilder() {
			base.ResetParamsIfNeeded();
			result.needGroupBy = false;
		}

		
		/// <summary>
		/// Throws when the query uses no tables; otherwise joins each used table into the result
		/// tree rooted at the first one.
		/// </summary>
		private void BuildJoins() {
			if (Query.GetUsedTables().Count == 0) {
				throw new Query.Error(Query.Texts.Get("MsgNotInfoToBuild"));
			}
			
			//specifying rootTable
			if (result.RootTable == null) {
				// The root is set only if none exists, and BuildSQLEx clears it first.
				result.SetRootTable(usedTables[0]);
			}

			foreach(Table table in usedTables) {
				JoinTable(table);
			}
		}

		/// <summary>
		/// Joins one table, excluding it from path sources so it is not routed from itself, then
		/// registers any parameters in a virtual table's expression.
		/// </summary>
		private void JoinTable(Table table) {
			var excludeTables = new TableList();
			excludeTables.Add(table);
			JoinTableEx(table, excludeTables);
			var virtualTable = table as VirtualTable;
			//!find all params in virtual table conditional expr and add to params list.
			if (virtualTable != null) {
				_queryParams.ExtractFromExpr(virtualTable.Expr);
			}
		}

		/// <summary>
		/// Finds the shortest model path to this table from any used table not yet excluded, joins
		/// the path's start table first, then adds each missing table along the path as a child of
		/// its predecessor. Tables already in the tree are skipped, and excludeTables grows during
		/// recursion so a start table is not reconsidered as a source.
		/// </summary>
		private void JoinTableEx(Table table, TableList excludeTables) 
		{
			Query.CheckDataModel();

			var model = (DbModel) Model;
			if (result.RootTable.FindTableByAlias(table.Alias) != null) {
				return;
			}

			Path minPath = null;

			foreach(var curTable in usedTables) {
				if (excludeTables.IndexOf(curTable) < 0) {
					Path path = model.CalcPath(curTable, table);
					if (path != null) {
						// Strict less-than keeps the first path found among equal lengths, so
						// usedTables order breaks ties.
						if (minPath == null || minPath.Count > path.Count) {
								minPath = path;
						}
					}
				}
			}

			// With no path, NoPathResolution decides: throw, or cross join the table directly
			// under the root; any other setting leaves it out of the tree.
			if (minPath == null) {
				if (Query.NoPathResolution == NoPathResolution.Exception) {
					throw new DataModel.Error(
						string.Format(Query.Texts.Get(
						"errPathBetweenTables"), result.RootTable.Table.FullName, table.FullName));
				}
				if (Query.NoPathResolution == NoPathResolution.UseCrossJoin) {
					var link = new TableLink();
					link.SetTable1Silently(result.RootTable.Table);
					link.SetTable2Silently(table);
					link.LnkType = TableLink.LinkType.Cross;
					result.RootTable.AddChildTable(table, link);
				}
				return;
			}

			// The path's start must be in the tree before children can hang from it, so it is
			// joined first, recursively.
			if (result.RootTable.FindTableByAlias(minPath[0].Alias) == null) {
			    excludeTables.Add(minPath[0]);
				JoinTableEx(minPath[0], excludeTables);
			}

			// Walks consecutive pairs: for a path A, B, C it adds B under A and C under B unless
			// they are already present, registering parameters in each added link's condition
			// expression.
			for (int i = 0; i < minPath.Count - 1 ; i++) {
				var link = model.Links.FindByTables(minPath[i], minPath[i+1]);
				if (result.RootTable.FindTableByAlias(minPath[i+1].Alias) == null) {
					var parentTable = result.RootTable.FindTableByAlias(minPath[i].Alias);
					parentTable.AddChildTable(minPath[i + 1], link);
                    if (link != null && !string.IsNullOrEmpty(link.ConditionExpr)) {
                        _queryParams.ExtractFromExpr(link.ConditionExpr);
                    }
				}
			}
		}

		/// <summary>
		/// Gathers the links the join tree already uses, then walks the tree adding conditions from
		/// any other model link between an earlier-visited table and a child to that child's join.
		/// </summary>
		private void AddDirectJoins() {
			var links = new TableLinkList();
			CollectResultLinks(Result.RootTable, links);

			AddDirectJoinsForTable(Result.RootTable, new TableList(), links);
		}
		
		private void CollectResultLinks(ResultTable rtable, TableLinkList links) {

			foreach (var childTable in rtable.ChildTables) {
				links.Add(childTable.Link);
				CollectResultLinks(childTable, links);
			}
		}



		/// <summary>
		/// Compares with IsEqualTo rather than by reference, so an equal link found again in the
		/// model counts as used.
		/// </summary>
		private bool IsUsedLink(TableLinkList usedLinks, TableLink link) {
            foreach(var l in usedLinks) 
				if (l.IsEqualTo(link)) 
					return true;
			return false;
		}

		/// <summary>
		/// processedTables is shared across the whole recursion, so a child can receive link
		/// conditions from any table visited before it depth-first, not only from its parent.
		/// </summary>
		private void AddDirectJoinsForTable(ResultTable rtable, TableList processedTables, TableLinkList usedLinks) {
			var model = (DbModel) Model;
			//adding rtable only
			processedTables.Add(rtable.Table);
			
			//then we walk children
			foreach (var childTable in rtable.ChildTables) {
				//we walk all tables already processed
				foreach (var processedTable in processedTables) {
					//and check if there's a direct link between processed table and ones that is a child now
					var link = model.Links.FindByTables(processedTable, childTable.Table);

					if (link != null && !IsUsedLink(usedLinks, link)) {						
                        //if so we make a copy and add it to the result table
						foreach(var cond in link.Conditions) {
							// Each condition is copied onto the child's existing join link,
							// keeping the source link's Table1 and Table2.
							var newCond = childTable.Link.AddCondition(cond.CondType, cond.Expr1, cond.Expr2, cond.Operator);
							newCond.Table1 = link.Table1;
							newCond.Table2 = link.Table2;
						}
						// Marking the link used keeps it from being copied again for a later
						// child.
						usedLinks.Add(link);
					}					
				}

				AddDirectJoinsForTable(childTable, processedTables, usedLinks);
			}
		}

		private void ProcessColumns() {
			foreach(var collumn in Query.Columns) {
				// Any aggregate column turns on GROUP BY; GroupClause then lists the non-aggregate
				// columns.
				if (collumn.IsAggregate) {
					result.needGroupBy = true;
				}
			}
		}

		/// <summary>
		/// Renders one predicate into WHERE or HAVING text depending on processHavingRows, wrapping
		/// its conditions in '(' and ' )', or 'NOT (' for AndNot and OrNot, with AND or OR between
		/// them. Nested predicates recurse with deeper indentation; simple conditions are built
		/// from their operator template. An empty predicate writes nothing.
		/// </summary>
		private void ProcessPredicate(Predicate predicate, bool processHavingRows, string ident) {
			if (predicate.Conditions.Count == 0) {
				return;
			}

			string boolOp;
			// Only And and AndNot use AND; every other linking value uses OR.
			if (predicate.Linking == Condition.LinkType.And || predicate.Linking == Condition.LinkType.AndNot) {
				boolOp = "AND";
			} else {
				boolOp = "OR";
			};

			String openTag;
			var tablesUsed = new TableList();
			var localtOpen = false;
			foreach(Condition cond in predicate.Conditions) {
				if (cond.HasEnabledContent) {
					// Only conditions of the current pass are handled: HAVING ones in the second
					// pass, all others in the first.
					if (processHavingRows == cond.IsHaving) {

						if (cond.IsHaving) {
							result.needGroupBy = true;
						}

						// The bracket is opened by the first condition that writes to the clause,
						// and later ones are preceded by the operator. In the WHERE pass, join
						// conditions add neither, since their SQL goes into an ON clause.
						if (localtOpen) {
							if (processHavingRows) {
								result.AddToHavingClause(" " + boolOp + " ");
							} else {
								//do not try to add where conditions if the condition is just part of JOIN
								if (!cond.IsInJoin) {
									result.AddToWhereClause(" " + boolOp + " ");
								}
							}
						} else { // !LocalOpen
							openTag = predicate.Linking == Condition.LinkType.OrNot || predicate.Linking == Condition.LinkType.AndNot ? "NOT (" : "("; 

							if (processHavingRows) {
								result.AddToHavingClause(openTag);
								localtOpen = true;
							} else { //we have not to resel processHavingRows is False
								//do not try to add where conditions if the condition is just part of JOIN
								if (!cond.IsInJoin) {
									result.AddToWhereClause(openTag);
									localtOpen = true;
								}
							}								
						}

						// A nested predicate writes its own brackets, so it appears as one
						// operand, as in '(A AND (B OR C) )'.
						if (cond is DbPredicate) {
							ProcessPredicate((DbPredicate)cond, processHavingRows, ident + "  ");
						} else if (cond is DbSimpleCondition) {

							var simpCond = (DbSimpleCondition)cond;

							// tablesUsed is cleared per condition; its first entry picks which
							// join receives a join condition.
							tablesUsed.Clear();
							simpCond.GetUsedTables(tablesUsed);
							
							// The operator's Expr is a template whose {exprN}, {exprN.table},
							// {exprN.field} and {mainTable} placeholders are filled per operand, N
							// counting from 1.
							var sb = new StringBuilder(simpCond.Operator.Expr);
							string sql;

							string namesField;
							for (int exprIndex = 0; exprIndex < simpCond.Expressions.Count; exprIndex++){
								//we must use different query params for Left and Right parts of the SQL condition
								escapeDef = ""; //will be setup in CalcSqlExpr
                                var expr = simpCond.Expressions[exprIndex];
								sql = CalcSQLExpr(simpCond, exprIndex);
                                sql = EqExpression.ApplyCustomFunc(expr.CustomFunc, sql);
								string tnameField = "";
								namesField = "";

								// Only entity attribute operands fill the .table and .field
								// placeholders; other operands replace them with empty text.
								var attrExpr = expr as DbEntityAttrExpr;
								if (attrExpr != null) {
									var attr = attrExpr.Attribute;
									if (attr.Tables.Count > 0) {
										tnameField = attr.Tables[0].GetSqlName(Formats);
									}
									namesField = attr.GetSqlName(Formats, false);
									condFieldName = namesField;
								}

								// With template '{expr1} = {expr2}' and operand SQL 'Orders.Id'
								// and '5', the buffer becomes 'Orders.Id = 5'.
								sb.Replace("{expr" + (exprIndex + 1).ToString() + "}", sql);
								sb.Replace("{expr" + (exprIndex + 1).ToString() + ".table}", tnameField);
								sb.Replace("{expr" + (exprIndex + 1).ToString() + ".field}", namesField);
								sb.Replace("{mainTable}", Result.RootTable.Table.GetSqlExpr(Formats));
								sb.Append(escapeDef);
							}

							// Underscore escaping is on for every macro pass here; UseParams is
							// added for parameterized conditions.
							ScalarExprOptions scalarExprOptions = ScalarExprOptions.EscapeUnderscore;
							if (cond.IsParameterized) {
								scalarExprOptions |= ScalarExprOptions.UseParams;
							}

							ProcessMacros(simpCond, sb, simpCond.DefaultOperand.DataType, scalarExprOptions);

							var eventArgs = new CondSqlGenEventArgs(cond, sb.ToString());
							//prepos for the event
							OnCondSqlGen(eventArgs);
							if (Query.OnCondSqlGen(eventArgs) || eventArgs.SQL != sb.ToString()) {
								sb.Length = 0; //resetting SQL buffer to build SQL anew
								sb.Append(eventArgs.SQL);
							}

							// HAVING-pass text goes to HAVING; in the WHERE pass, join conditions
							// are added to the first join whose link contains the condition's
							// first table, combined with the predicate's operator, and the rest
							// become WHERE lines.
							if (processHavingRows) {
								result.AddHavingCondition(ident + sb.ToString());
							}
							else if (cond.IsInJoin) {
                                result.AddToAppropriateJoin(tablesUsed[0], sb.ToString(), boolOp);
							} else { 
								result.AddCondition(ident + sb.ToString());
							}															
						} //SimpleCondition						
					}
				}
			}
			// Closes the bracket only if this predicate opened one.
			if (localtOpen) {
				if (processHavingRows) {
					result.AddToHavingClause(" )");
				} else {
					result.AddToWhereClause(" )");
				}
			}
		}		

		/// <summary>
		/// Computes the SQL for one operand. Operands after the first that are not attribute
		/// references get the operator's wildcard symbols; constants are then formatted as a scalar
		/// or as a list, while SQL-expression operands render themselves and are wrapped in the
		/// lower-case function for case-insensitive operators.
		/// </summary>
		private string CalcSQLExpr(DbSimpleCondition cnd, int expIndex) {
			ScalarExprOptions scalarExprOptions = ScalarExprOptions.None;
			if (cnd.Operator.CaseInsensitive) {
				scalarExprOptions |= ScalarExprOptions.CaseInsensitive;
			}
			if (cnd.IsParameterized) {
				scalarExprOptions |= ScalarExprOptions.UseParams;
			}
			EqExpression expr = cnd.Expressions[expIndex];
			string sql = expr.Value;

			if (expIndex > 0 && !(expr is EntityAttrExpr))  {
					sql = AddWildSymbols(cnd.Operator, sql);
            }


			if (expr is ConstExpr) {
				if (expr.Kind == DataKind.ConstList) {
					// A list such as '1;2,3' splits on commas and semicolons; delimiter tokens are
					// skipped, each value is formatted by CalcScalarExpr, and the results are
					// joined with commas.
					const string delimList = ",;";

					var tokenizer = new StringTokenizer(new StringBuilder(sql), delimList, "");

					var exprBuilder = new StringBuilder(sql.Length);
					string tok = tokenizer.FirstToken();
					while (tok != null) {
						if (delimList.IndexOf(tok) < 0) {
							if (exprBuilder.Length > 0) {
								exprBuilder.Append(",");
							}
							exprBuilder.Append(CalcScalarExpr(cnd, tok, expr.DataType, scalarExprOptions));
						}
						tok = tokenizer.NextToken();
					}
					sql = exprBuilder.ToString();
				} else if (expr.Kind == DataKind.Scalar) {
					sql = CalcScalarExpr(cnd, sql, expr.DataType, scalarExprOptions);
				}
			} else if (expr is ISqlExpression) {
				SqlExtras sqlExtras = new SqlExtras(_isParamMode, _queryParams);
			    sql = ((ISqlExpression) expr).GetSqlExpr(Formats, sqlExtras);
                if (cnd.Operator.CaseInsensitive) {
                    sql = Formats.LowerFuncName + "(" + sql + ")";
                }
            }
			return sql;
		}


		public override string GetParamExpr(string id) {
			return Formats.ParameterPrefix + id;
		}

		protected override string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions) {
			var result = base.ProcessScalarValue(cnd, value, dataType, exprOptions);
			// When the formats ask for it, string constants containing non-ASCII characters get an
			// N in front of the base result.
			if (dataType == DataType.String && Formats.PrefixUnicodeConsts && Utils.ContainsNonAscii(value)) {
				result = "N" + result;
			}
			return result;
		}
		#endregion

		#region Events ==================
        
        /// <summary>
		/// Occures after a single SQL condition in where clause has been generated.
		/// </summary>
		public event CondSqlGenEventHandler CondSqlGen;

		/// <summary> 
		/// Protected Event-invoking Methods
		/// </summary> 
		protected virtual void OnCondSqlGen(CondSqlGenEventArgs e)
		{
			// Raises the event only when handlers are attached; a derived class can override this
			// to change or extend it.
			if (CondSqlGen != null) {
                CondSqlGen(this, e);
			}
		}
		#endregion
	}
}
