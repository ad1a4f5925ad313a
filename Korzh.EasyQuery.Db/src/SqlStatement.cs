/*
 * Holds the clause texts the builder produces and assembles them into a SELECT statement. WHERE
 * and HAVING text is accumulated by the builder's Add calls. SELECT, FROM, GROUP BY and ORDER BY
 * are computed on each read from the query, its formats and options, and the result-table tree.
 * Generating FROM sets wasSQL1Joins when comma-style joins are used, so GetSql reads FromClause
 * before deciding whether link conditions go into WHERE. Portion drives paging: a positive Limit
 * adds a record-count column and a limit template after ORDER BY when the formats support paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Korzh.EasyQuery.Db
{
	public class SqlStatement
	{
		#region Private vars =============
		private SqlQueryBuilder builder = null;

		/// <summary>
		/// Set while generating FROM when children are listed with commas instead of JOIN; GetSql
		/// then writes their link conditions into WHERE.
		/// </summary>
		private bool wasSQL1Joins = false;

		private string whereClause;

		/// <summary>
		/// Set by the builder for aggregate columns or HAVING conditions; cleared by
		/// ResetSqlBuilder.
		/// </summary>
		internal bool needGroupBy = false;
		
		private string havingClause;

		/// <summary>
		/// Root of the join tree; while it is null, FromClause throws.
		/// </summary>
		private ResultTable rootTable = null;

        #endregion

        #region Construstors =============

        public SqlStatement(SqlQueryBuilder builder) {
			whereClause = "";
			havingClause = "";
			Portion = new ResultSetPortion();

			this.builder = builder;

			// The check comes after the fields are set, but a null builder still throws before the
			// object is returned.
			if (builder == null) {
				throw new System.ArgumentException("'builder' parameter can't be null");
			}
		}
#endregion

		#region Public & protected props =====
		
		public DbQuery Query 
		{
			get
			{
				return (DbQuery) ((BaseQueryBuilder) builder).Query;
			}
		}

		public ResultSetPortion Portion { get; private set; }

         /// <summary>
		/// Dictionary with all SQL syntax elements formats (db specific)
		/// </summary>
		protected DbQueryFormats Formats
		{
			get
			{
				return Query.Formats;
			}
		}

		/// <summary>
		/// Options to be used by query builder
		/// </summary>
		protected DbQueryOptions Options
		{
			get
			{
				return Query.Options;
			}
		}

		/// <summary>
		/// Contains expression to be used in SQL SELECT clause.
		/// </summary>
		public string SelectClause {
			get {
				// Built in order: DISTINCT, TOP n, then the column list with the query's extra
				// columns, or every result attribute of the used tables for Entity SQL, or '*'
				// when neither applies.
				var builder = new StringBuilder(Options.SelectDistinct ? "DISTINCT " : "");

				if (!Utils.IsStrNullOrEmpty(Options.SelectTop)) {
					builder.Append("TOP " + Options.SelectTop + " ");
				}

				if (Query.Columns.Count > 0 || !Utils.IsStrNullOrEmpty(Query.ExtraColumns) ) {

					for (int i = 0; i < Query.Columns.Count; i++) {
						if (i > 0) {
							builder.Append(", ");
						}
						var column = (DbColumn) Query.Columns[i];
						builder.Append(column.GetSelectExpr(Formats));
					}

                    if (!Utils.IsStrNullOrEmpty(Query.ExtraColumns)) {
                        if (Query.Columns.Count > 0) {
                            builder.Append(", ");
                        }
                        builder.Append(Query.ExtraColumns);
                    }
				}
                else if (Formats.SqlSyntax == SqlSyntax.EntitySql) {
                    //in case of Entity SQL we have to specify all columns
                    var aliases = new List<string>();
                    foreach (var table in Query.GetUsedTables()) {
                        var tableAlias = table.Alias;
                        // For each used table, attributes marked UseInResult that belong to it
                        // become temporary columns only to obtain their select expressions.
                        foreach (DbEntity entity in Query.Model.EntityRoot.SubEntities) {
                            foreach (DbEntityAttr attr in entity.Attributes) {
                                if (attr.UseInResult && attr.Tables.FindByAlias(tableAlias) != null) {
                                    var column = (DbColumn)Query.CreateColumn();
                                    column.Expr = Query.CreateEntityAttrExpr(Query.Model, attr);
                                    aliases.Add(column.GetSelectExpr(Formats));
                                }
                            }                            
                        } 
                    }
                    builder.Append(String.Join(",", aliases.ToArray()));
                }   
                else {
					builder.Append("*");
				}

                // With paging, a record-count column is added, except for DISTINCT queries or when
                // no count template is defined.
                if (Formats.SupportPaging && Portion.Limit > 0 && !Options.SelectDistinct 
                    && !string.IsNullOrEmpty(Formats.RecordCountTemplate)) {
                    builder.Append(", " + Formats.RecordCountTemplate + " as " + Formats.RecordCountAlias);
                }

                return builder.ToString();
			}
		}

		/// <summary>
		/// Recursively renders a result table and its children into FROM text. For SQL2 and Entity
		/// SQL, children become JOIN clauses with ON conditions; otherwise they follow commas and
		/// wasSQL1Joins is set. With BracketJoins and non-lazy joins, root A with children B and C
		/// gives '((A INNER JOIN B ON ( x )) INNER JOIN C ON ( y ))': each child adds ')' after its
		/// ON and '(' to a shared buffer inserted before the root.
		/// </summary>
		private string GenTableJoins(ResultTable table, TableLink link, StringBuilder leftBrackets)
		{
			var rows = Formats.GetEolSymbol();
			bool useEntitySqlJoins = Formats.SqlSyntax == SqlSyntax.SQL2 || Formats.SqlSyntax == SqlSyntax.EntitySql;
			string entityContainerName = ((DbModel)Query.Model).EntityContainerName;
			var builder = new StringBuilder(400);
			var tableName = table.Table.GetFromExpr(Formats);
			if (Formats.UseEntityContainerName) {
				tableName = entityContainerName + tableName;
			}
			builder.Append(tableName);
			
			// Non-lazy mode puts the ON right after the table name, before this table's own child
			// joins; cross joins get no ON.
			if (link != null && !Options.LazyJoins && useEntitySqlJoins) {
				if (link.LnkType != TableLink.LinkType.Cross) {
					builder.Append(" ON ( " + link.GetSqlExpr(Formats) + " )");
				}
				if (Formats.BracketJoins && leftBrackets != null) {
					builder.Append (")");
					leftBrackets.Append ("(");
				}
            }

            // Lazy mode and the root call collect brackets in a fresh buffer that is inserted at
            // the start of this table's text at the end.
            StringBuilder maxLeftBrackets = leftBrackets;
            if (Options.LazyJoins || link == null) {
                maxLeftBrackets = new StringBuilder(20);
            }
			
			foreach(ResultTable childTable in table.ChildTables) {
				if (!useEntitySqlJoins) {
					builder.Append(", " + rows);
					builder.Append("     " + GenTableJoins(childTable, null, null));
					wasSQL1Joins = true;
				} else {
					string strJoinType = "";
					// Direction is read relative to Table1: a Left link whose Table1 is the parent
					// gives LEFT OUTER JOIN, otherwise RIGHT OUTER JOIN, and Right links mirror
					// this; any type not listed is INNER JOIN.
					switch (childTable.Link.LnkType) {
					case TableLink.LinkType.Left:
						if (table.Table.Alias == childTable.Link.Table1.Alias) {
							strJoinType = "LEFT OUTER JOIN";
						} else {
							strJoinType = "RIGHT OUTER JOIN";
						}
						break;
					case TableLink.LinkType.Right:
						if (table.Table.Alias == childTable.Link.Table1.Alias) {
							strJoinType = "RIGHT OUTER JOIN";
						} else {
							strJoinType = "LEFT OUTER JOIN";
						}
						break;
					case TableLink.LinkType.Full:
						strJoinType = "FULL JOIN";
						break;
					case TableLink.LinkType.Cross:
						strJoinType = "CROSS JOIN";
						break;
					case  TableLink.LinkType.CrossApply:
						strJoinType = "CROSS APPLY";
						break;
					default:
						strJoinType = "INNER JOIN";
						break;
					}
					var childTableExpr = GenTableJoins(childTable, childTable.Link, maxLeftBrackets);
					builder.Append(rows);
					builder.Append("     " + strJoinType + " ");
					builder.Append(childTableExpr);
				}
			}
			
            // Lazy mode writes the ON after all nested joins, so a child's own joins appear
            // between its name and its ON.
            if (link != null && Options.LazyJoins) {
                if (useEntitySqlJoins) {
                    if (link.LnkType != TableLink.LinkType.Cross) {
                        builder.Append(" ON " + link.GetSqlExpr(Formats));
                    }
                    if (Formats.BracketJoins && leftBrackets != null) {
                        leftBrackets.Append("(");
                        builder.Append(")");
                    }
                }
			}
			
            if (Options.LazyJoins || link == null) {
                if (Formats.BracketJoins && maxLeftBrackets != null) {
                    builder.Insert(0, maxLeftBrackets.ToString());
                }
			}
			return builder.ToString();
		}

		/// <summary>
		/// Contains expression to be used in SQL FROM clause.
		/// </summary>
		public string FromClause {
			get {
				if (RootTable == null) { //Nothing to build on
					throw new Query.Error(TextResources.Get("errQueryBuilt"));
				}
				// Reset before generating so the flag reflects only this FROM text.
				wasSQL1Joins = false;
				string result = GenTableJoins(RootTable, null, null);
				return result;
			}
		}

		/// <summary>
		/// Concatenates s num times; zero or a negative num gives an empty string.
		/// </summary>
		private string Replicate(string s, int num) {
			string result = "";
			for (int i = 0; i < num; i++) {
				result += s;
			}
			return result;
		}		
		
		/// <summary>
		/// Contains expression to be used in SQL WHERE clause.
		/// </summary>
		public string WhereClause {
			get {
				return whereClause;
			}
		}

		protected bool NeedGroupBy {
			get {
				return needGroupBy;
			}
		}

		/// <summary>
		/// Contains expression to be used in SQL GROUP BY clause.
		/// </summary>
		public string GroupClause {
			get {
				var sb = new StringBuilder(200);
				// Only non-aggregate columns are grouped, and only when grouping was flagged; an
				// empty group expression adds nothing, including no comma.
				if (NeedGroupBy) {
					foreach(DbColumn column in Query.Columns) {
						if (!column.IsAggregate){
							var groupByExpr = column.GetGroupByExpr(Formats);
							if (sb.Length > 0 && !string.IsNullOrEmpty(groupByExpr)) {
								sb.Append(", ");
							}
							sb.Append(groupByExpr);
						}
					}
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Contains expression to be used in SQL HAVING clause.
		/// </summary>
		public string HavingClause {
			get {
				return havingClause;
			}
		}

		/// <summary>
		/// Contains expression to be used in SQL ORDER BY clause.
		/// </summary>
		public string OrderClause {
			get {
				var builder = new StringBuilder();
				var sortedColumns = Query.SortedColumns;
				foreach(Column column in sortedColumns) {
					if (builder.Length > 0) {
						builder.Append(", ");
					}
					builder.Append(((DbColumn)column).GetOrderByExpr(Formats));
				}

				// Because the limit template is appended to the ORDER BY text, '1' is supplied
				// when nothing is sorted; the template receives Limit as {0} and Offset as {1}.
				if (Formats.SupportPaging && Portion.Limit > 0) {
					if (builder.Length == 0) {
						builder.Append("1");
					}
					builder.Append(string.Format(Formats.LimitClauseTemplate, Portion.Limit, Portion.Offset));
				}
				
				return builder.ToString();
			}
		}

		public ResultTable RootTable {
			get {
				return rootTable;
			}
		}
		#endregion

		#region Public & Protected methods =================

		/// <summary>
		/// A non-null table becomes a new root result table with no link; null clears the tree.
		/// </summary>
		internal void SetRootTable(Table ATable) {
			if (ATable != null) {
				rootTable = new ResultTable(ATable, null);
			} else {
				rootTable = null;
			}
		}

		public void AddToWhereClause(string s) {
			whereClause += s;
		}


		public void AddToHavingClause(string s) {
			havingClause += s;
		}

		/// <summary>
		/// Each condition starts on a new line; operator and bracket text added with
		/// AddToWhereClause stays on the current line.
		/// </summary>
		public void AddCondition(string s) {
			string rows = Formats.GetEolSymbol();
			whereClause += rows + AdjustCondition(s);
		}

		public void AddHavingCondition(string s) {
			// HAVING conditions are separated by a space instead of a line break.
			havingClause += " " + AdjustCondition(s);
		}

		private string AdjustCondition(string s) {
			// Returns s unchanged; WHERE, HAVING and link conditions all pass through here.
			return s;
		}

		/// <summary>
		/// Clear both WHERE and HAVING clauses
		/// </summary>
		public void ClearAll() {
            ClearWhereClause();
            ClearHavingClause();
		}

		public void ClearWhereClause() {
			whereClause = "";
		}

		public void ClearHavingClause() {
			havingClause = "";
		}

		/// <summary>
		/// Generates SQL back by using current members of SqlStatement instance.
		/// </summary>
		/// <returns>Generated SQL</returns>
		/// <example>
		/// <code>
		/// SqlQueryBuilder builder = new SqlQueryBuilder(query, null);
		/// builder.BuildSQL();
		/// SqlStatement stmt = builder.Result;
		/// string newSql = "SELECT * FROM persons, teams WHERE persons.teamid = teams.id AND teams.name like '%ox%' AND persons.name = 'Bill'";
		/// string gotSql = stmt.GetSql(stmt.SelectClause, stmt.OrderClause);
		/// Assert.AreEqual(newSql, gotSql);
		/// </code>
		/// </example>
		public virtual string GetSql(string selectExpr, string orderExpr) {
			// FromClause is built first because it sets wasSQL1Joins. WHERE appears when there is
			// WHERE text or comma joins, with link conditions first and joined to the WHERE text
			// by AND. GROUP BY, HAVING, ORDER BY and LIMIT are each added only when non-empty.
			string rows = Formats.GetEolSymbol();
			var builder = new StringBuilder("SELECT " + selectExpr + " " + rows);
			builder.Append("FROM " + FromClause + rows);
			
			if (wasSQL1Joins || WhereClause != "") {
				builder.Append("WHERE" + rows);
								
				if (wasSQL1Joins) {
					builder.Append(AddSQL1Joins());
					if (WhereClause != "") {
						builder.Append(" AND" + rows);
					}
				}
				builder.Append(WhereClause + rows);
			}

			if (GroupClause != "") {
				builder.Append("GROUP BY " + GroupClause + rows);
			}

			if (HavingClause != "") {
				builder.Append("HAVING " + HavingClause + rows);
			}

			if (orderExpr != "") {
				builder.Append("ORDER BY  " + orderExpr + rows);
			}

			if (!Utils.IsStrNullOrEmpty(Options.LimitClause)) {
				builder.Append("LIMIT " + Options.LimitClause + rows);
			} 
			return builder.ToString();
		}

        /// <summary>
        /// Execute 
        /// </summary>
        public virtual string SQL {
			get {
				// Clauses are recomputed on each read, so changing Portion or options between
				// reads changes the text.
				return GetSql(SelectClause, OrderClause);
			}
		}

        public string EntitySql {
			get {
                // Calls GetSql directly, so an override of SQL does not change this text.
                return GetSql(SelectClause, OrderClause);
			}
		}

		/// <summary>
		/// Execute 
		/// </summary>
		public override string ToString ()
		{
			return SQL;
		}

		/// <summary>
		/// Recursively writes each child table's link condition on its own line, joined with AND; a
		/// child's subtree follows after 'AND '. For root A with child B and grandchild C the text
		/// is the A–B condition, then AND and the B–C condition.
		/// </summary>
		private string AddTableLinkConditions(ResultTable table) {
			string rows = Formats.GetEolSymbol();
			var builder = new StringBuilder(200);
			foreach(ResultTable resultTable in table.ChildTables) {
				if (builder.Length > 0) {
					builder.Append(" AND ");
				}
				builder.Append("    " + AdjustCondition(resultTable.Link.GetSqlExpr(Formats)) + rows);
				string childCondExpr = AddTableLinkConditions(resultTable);
				if (childCondExpr != "") {
					builder.Append("AND " + childCondExpr + rows);
				}				
			}
			return builder.ToString();
		}

		private string AddSQL1Joins() {
			return AddTableLinkConditions(RootTable);
		}

        internal void AddToAppropriateJoin(Table table, string condExpr, string boolOp) {
		    AddJoinToAppropriateResultTable(RootTable, table, condExpr, boolOp);
		}

        internal bool AddJoinToAppropriateResultTable(ResultTable resTable, Table table, string condExpr, string boolOp) {
			// The root has no link, so the search starts at its children; the first link
			// containing the table, depth-first, gets the condition with the given operator and
			// the search stops. Returns false when no link in the subtree contains the table.
			if (resTable.Link != null && resTable.Link.ContainsTable(table)) {
                resTable.Link.AddConditionExpr(condExpr, boolOp);
				return true;
			}
			foreach(ResultTable childResTable in resTable.ChildTables) {
				if (AddJoinToAppropriateResultTable(childResTable, table, condExpr, boolOp)) {
					return true;
				}
			}
			return false;
		}
		#endregion
	}
}
