/*
 * Assembles an Entity SQL SELECT statement from a query's columns, its sort order and a tree of
 * joined entities. A builder supplies the WHERE and HAVING text through the AddCondition and
 * AddToWhereClause methods. SELECT, GROUP BY and ORDER BY are recomputed from the query on every
 * read. FROM comes from a recursive walk over the ResultEntity tree rooted by SetRootEntity, where
 * each child node carries the link that joins it to its parent. GetSql concatenates the clauses.
 * It reads FromClause before deciding on WHERE, because that read resets and sets the wasSQL1Joins
 * flag that the WHERE decision depends on.
 */
using System;
using System.Text;
using System.Collections.ObjectModel;

using System.Linq;






namespace Korzh.EasyQuery.Db
{
	public class EntitySqlStatement
	{
		/// <summary>
		/// Supplies the query that every clause reads from; the constructor rejects a null builder.
		/// </summary>
		EntitySqlQueryBuilder builder;

		/// <summary>
		/// Shows if old-style joins (link conditions in WHERE clause) were used in FROM clause
		/// </summary>
		private bool wasSQL1Joins = false;

		/// <summary>
		/// Holds result where-clause. Dependent builders supply it with different conditions
		/// </summary>
		private string whereClause = "";

		/// <summary>
		/// Shows if GROUP BY clause is needed.
		/// </summary>
		internal bool needGroupBy = false;

		/// <summary>
		/// Stays empty until AddToHavingClause or AddHavingCondition appends text; while it is
		/// empty, GetSql emits no HAVING.
		/// </summary>
		private string havingClause = "";

        /// <summary>
        /// Root of the join tree; it is null until SetRootEntity gets a non-null entity, and
        /// FromClause throws while it is null.
        /// </summary>
        ResultEntity rootEntity = null;

		public EntitySqlStatement(EntitySqlQueryBuilder builder)
		{
			this.builder = builder;
			if (builder == null)
			{
                throw new ArgumentException("'builder' parameter can't be null");
			}
            // Paging window: when Limit is above zero and the formats support paging, SELECT gains
            // a record-count column and ORDER BY gains an OFFSET/FETCH suffix.
            this.Portion = new ResultSetPortion();
		}

		/// <summary>
		/// Link to represented Query object
		/// </summary>
		public DbQuery Query
		{
			get
			{
				return (DbQuery)builder.Query; 
			}
		}

        public ResultSetPortion Portion { get; private set; }

		/// <summary>
		/// Link to <see cref=" DbQueryFormats "/> Object
		/// </summary>
		protected DbQueryFormats Formats
		{
			get { return this.Query.Formats; }
		}

		/// <summary>
		/// Link to <see cref=" DbQueryOptions "/> object.
		/// </summary>
		protected DbQueryOptions Options
		{
			get { return this.Query.Options; }
		}

		/// <summary>
		/// Grenerates statement for SELECT clause.
		/// </summary>
		public string SelectClause
		{
			get
			{
				// DISTINCT is written before TOP, so both options give for example "DISTINCT TOP
				// 10 ".
				StringBuilder result = new StringBuilder( (Options.SelectDistinct) ? "DISTINCT " : "");
				if (!Utils.IsStrNullOrEmpty(Options.SelectTop))
				{
					result.Append("TOP " + Options.SelectTop + " ");
				}
				// Explicit columns come first, then the raw ExtraColumns text after a comma; for
				// example, columns a and b plus extra "c" give "a, b, c".
				if (this.Query.Columns.Count > 0 || !Utils.IsStrNullOrEmpty(this.Query.ExtraColumns))
				{
					for (int i = 0; i < this.Query.Columns.Count; i++)
					{
						if (i > 0) result.Append(", ");
						DbColumn column = (DbColumn)this.Query.Columns[i];
						result.Append(column.GetSelectExpr(Formats));
					}
                    if (!Utils.IsStrNullOrEmpty(this.Query.ExtraColumns))
                    {
                        if (this.Query.Columns.Count > 0) result.Append(", ");
                        result.Append(this.Query.ExtraColumns);
                    }
				}
				else 
				{
					// With no columns, the whole entity of the first used table is selected as
					// "VALUE alias"; this branch needs at least one used table.
					var tables = this.Query.GetUsedTables();

                    var usedTable = tables[0];
                    result.Append("VALUE " + usedTable.Alias);
				}
                // Adds ", <template> as <alias>" only when a paged portion is requested and a
                // template exists.
                if (Formats.SupportPaging && Portion.Limit > 0 && !String.IsNullOrEmpty(Formats.RecordCountTemplate))
                {
                    result.Append(", " + Formats.RecordCountTemplate + " as " + Formats.RecordCountAlias);
                }
				return result.ToString();
			}
		}

        /// <summary>
        /// Recursively creates FromClause
        /// </summary>
        private string GenEntityJoins(ResultEntity entity, EntityLink link, StringBuilder leftBrackets)
        {
            string eol = Formats.GetEolSymbol();

            // Only the EntitySQL and EntityNoTypes syntaxes get explicit JOIN ... ON; the others
            // list entities separated by commas, and GetSql moves the link conditions into WHERE.
            bool useSQL92 = (Formats.SqlSyntax == SqlSyntax.EntitySQL || Formats.SqlSyntax == SqlSyntax.EntityNoTypes);

            string entityContainer = ((DbModel)this.Query.Model).EntityContainerName;
   
            StringBuilder result = new StringBuilder(400);

            string entityName = entity.Entity.ObjInfo.DbSetName;
            // The alias is the part of PropertyName before the first dot; for example
            // "Orders.Customer" gives "Orders".
            string entityAlias = entity.Entity.ObjInfo.PropertyName.Split(new char[] { '.' })[0];
            // Container and set name are joined with no separator; for example container "Db.",
            // set "Orders" and alias "o" give "Db.Orders AS o".
            string entityClause = string.Format("{0}{1} AS {2}", entityContainer, entityName, entityAlias);
            result.Append(entityClause);
            

            // Without LazyJoins, the ON condition follows this entity directly, before its
            // children are joined. For A→B→C this gives "A JOIN B ON ab JOIN C ON bc".
            if (link != null && !Options.LazyJoins)  ///need ony if not LazyJoins
            {
                if (useSQL92)
                {
                    ///For cross joins we do not need a join condition
                    if (link.LnkType != TableLink.LinkType.Cross && link.LnkType != TableLink.LinkType.CrossApply)
                    {
                        result.Append(" ON " + link.GetSqlExpr(Formats));
                    }

                    // Each ")" closing a join is paired with a "(" added to the shared buffer,
                    // which the root call later prepends.
                    if (Formats.BracketJoins && leftBrackets != null)
                    {
                        result.Append(")");
                        leftBrackets.Append("(");
                    }
                }
                
            }

            // Children share the caller's bracket buffer, except on the root call or under
            // LazyJoins. In those cases a fresh buffer collects this subtree's "(" and is
            // prepended to this call's result at the end.
            StringBuilder tmpBrackets = leftBrackets;
            if (Options.LazyJoins || link == null) tmpBrackets = new StringBuilder(20);
            foreach (var childEntity in entity.ChildEntites)
            {
                // A child is generated with no link, so no ON is written, and the flag tells
                // GetSql to add its link condition to WHERE.
                if (!useSQL92)
                {
                    result.Append(", " + eol);
                    result.Append("     " + GenEntityJoins(childEntity, null, null));
                    wasSQL1Joins = true;
                } 
                else 
                {
                    string tmp = "";
                    switch (childEntity.Link.LnkType)
                    {
                        // The outer side follows the link's direction: if the parent is the link's
                        // Entity1, Left stays LEFT OUTER JOIN, otherwise it becomes RIGHT OUTER
                        // JOIN. Right is mirrored the same way.
                        case TableLink.LinkType.Left:
                            if (entity.Entity.Name == childEntity.Link.Entity1.Name)
                            {
                                tmp = "LEFT OUTER JOIN";
                            }
                            else 
                            {
                                tmp = "RIGHT OUTER JOIN";
                            }
                            break;
                        case TableLink.LinkType.Right:
                            if (entity.Entity.Name == childEntity.Link.Entity1.Name)
                            {
                                tmp = "RIGHT OUTER JOIN";
                            }
                            else 
                            {
                                tmp = "LEFT OUTER JOIN";
                            }
                            break;
                        case TableLink.LinkType.Full:
                            tmp = "FULL JOIN";
                            break;
                        case TableLink.LinkType.Cross:
                            tmp = "CROSS JOIN";
                            break;
                        case TableLink.LinkType.CrossApply:
                            tmp = "CROSS APPLY";
                            break;
                        default:
                            tmp = "INNER JOIN";
                            break;
                    }
                    // The child's whole subtree, including its own joins, is generated before the
                    // join keyword is emitted.
                    string tbl2 = GenEntityJoins(childEntity, childEntity.Link, tmpBrackets);

                    result.Append(eol);
                    result.Append("     " + tmp + " ");
                    result.Append(tbl2);
                }
            }            
                        
            // Under LazyJoins, the ON condition comes after this entity's children. For A→B→C this
            // gives "A JOIN B JOIN C ON bc ON ab".
            if (link != null && Options.LazyJoins)
            {
                if (useSQL92)
                {
                    if (link.LnkType != TableLink.LinkType.Cross && link.LnkType != TableLink.LinkType.CrossApply)
                    {
                        result.Append(" ON " + link.GetSqlExpr(Formats));
                    }
                    if (Formats.BracketJoins && leftBrackets != null)
                    {
                        leftBrackets.Append("(");
                        result.Append(")");
                    }
                }
            }

            // Non-SQL92 calls leave the buffer empty. With BracketJoins and two SQL92 joins under
            // the root, "((" is inserted, giving "((A JOIN B ON x) JOIN C ON y)".
            if (Options.LazyJoins || link == null)
            {
                if (Formats.BracketJoins && tmpBrackets != null)
                {
                    result.Insert(0, tmpBrackets.ToString());
                }        
            }
            return result.ToString();
        }
		
		/// <summary>
		/// Generates statement for FROM clause
		/// </summary>
		public string FromClause
		{
			get
			{
				if (RootEntity == null)
				{
					throw new Query.Error(TextResources.Get("errQueryBuilt"));
				}
				// The flag is cleared so that it reflects only this generation of FROM.
				wasSQL1Joins = false;
                string result = GenEntityJoins(RootEntity, null, null);
                return result;
			}
		}


		/// <summary>
		/// Just repeats the 's' string few times glue together
		/// </summary>
		private string Replicate(string s, int num)
		{
			// Builds by repeated concatenation; a num of zero or less gives an empty string.
			string res = "";
			for (int i = 0; i < num; i++)
			{
				res += s;
			}
			return res;
		}
		
		/// <summary>
		/// Generates statement for WHERE clause (without word WHERE). Typically it is descandant's responsibility.
		/// </summary>
		public string WhereClause
		{
			get { return whereClause; }
		}

		protected bool NeedGroupBy
		{
			get { return needGroupBy; }
		}

		/// <summary>
		/// Generates statement for GROUP BY clause (without words GROUP BY)
		/// </summary>
		public string GroupClause
		{
			get
			{
				StringBuilder result = new StringBuilder(200);
				// needGroupBy is set from inside the assembly; when it is set, only non-aggregate
				// columns are listed.
				if (NeedGroupBy)
				{
					for (int i = 0; i < this.Query.Columns.Count; i++)
					{
						DbColumn column = (DbColumn)this.Query.Columns[i];
						if (!column.IsAggregate)
						{
							string groupByExpr = column.GetGroupByExpr(Formats);
							// A comma is added only when text already exists and the new
							// expression is not empty, so empty GROUP BY expressions leave no
							// stray separators.
							if (result.Length > 0 && !String.IsNullOrEmpty(groupByExpr)) result.Append(", ");
							result.Append(groupByExpr);
						}
					}
				}
				return result.ToString();
			}
		}

		/// <summary>
		/// Generates statement for HAVING clause (without word HAVING). Typically it is descandant's responsibility.
		/// </summary>
		public string HavingClause
		{
			get { return havingClause; }
		}

		/// <summary>
		/// Generates statement for ORDER BY clause (wothout word ORDER BY)
		/// </summary>
		public string OrderClause
		{
			get
			{
				StringBuilder result = new StringBuilder();
				SortedColumnList sortedColumns = this.Query.SortedColumns;
				for (int i = 0; i < sortedColumns.Count; i++)
				{
					if (result.Length > 0) result.Append(", ");
					DbColumn column = (DbColumn)sortedColumns[i];
					result.Append(column.GetOrderByExpr(Formats));
				}

                // With no sort columns, the constant "1" gives the suffix an ORDER BY item. For
                // example, Offset 20 and Limit 10 give "1 OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY".
                if (Formats.SupportPaging && Portion.Limit > 0)
                {
                    if (result.Length == 0) result.Append("1");
                    result.Append(string.Format(" OFFSET {0:d} ROWS FETCH NEXT {1:d} ROWS ONLY", Portion.Offset, Portion.Limit));
                }

				return result.ToString();

			}
		}

        public ResultEntity RootEntity
        {
            get { return rootEntity; }
        }

        /// <summary>
        /// Replaces the whole tree with a fresh node that has no children and no link, or clears
        /// the tree when given null.
        /// </summary>
        internal void SetRootEntity(Entity entity)
        {
            if (entity != null)
            {
                rootEntity = new ResultEntity(entity, null);
            }
            else
            {
                rootEntity = null;
            }
        }

		/// <summary>
		/// Adds statement to WHERE clause
		/// </summary>
		public void AddToWhereClause(string s)
		{
			// Appends the text verbatim with no separator, so callers supply their own brackets
			// and operators.
			whereClause += s;
		}

		/// <summary>
		/// Adds statement to HAVING clause
		/// </summary>
		public void AddToHavingClause(string s)
		{
			havingClause += s;
		}

		/// <summary>
		/// Adds one more sql statement to WHERE clause.
		/// </summary>
		public void AddCondition(string s)
		{
			string eol = Formats.GetEolSymbol();
			// Each condition starts on a new line after the existing WHERE text.
			whereClause = whereClause + eol + AdjustCondition(s);
		}

		/// <summary>
		/// Adds one more sql statement to HAVING clause.
		/// </summary>
		public void AddHavingCondition(string s)
		{
            // Each condition is appended after a single space.
            havingClause = havingClause + " " + AdjustCondition(s);
		}

		/// <summary>
		/// This function can modify sql-fragment to correct mapping additional joins. Now it just returns the 's'
		/// </summary>
		private string AdjustCondition(string s)
		{
			return s;
		}

		/// <summary>
		/// Resets all clauses 
		/// </summary>
		public void ClearAll()
		{
			// Only WHERE and HAVING are reset; the root entity, the group flag and Portion are
			// kept.
			ClearWhereClause();
			ClearHavingClause();
		}

		/// <summary>
		/// Resets WHERE clause
		/// </summary>
		public void ClearWhereClause()
		{
			whereClause = "";
		}

		/// <summary>
		/// Resets HAVING clause
		/// </summary>
		public void ClearHavingClause()
		{
			havingClause = "";
		}

		public virtual string GetSql(string selectExpr, string orderExpr)
		{
			string eol = Formats.GetEolSymbol();
			StringBuilder result = new StringBuilder("SELECT " + selectExpr + " " + eol);
			// FromClause must be read before the WHERE check, because it sets wasSQL1Joins.
			result.Append("FROM " + FromClause + eol);
			if (wasSQL1Joins || WhereClause != "")
			{
				result.Append("WHERE" + eol);
				// Link conditions come first, and " AND" joins them to the caller's conditions
				// when both exist.
				if (wasSQL1Joins) 
				{
					result.Append(AddSQL1Joins());
					if (WhereClause != "") result.Append(" AND" + eol);
				}
				result.Append(WhereClause + eol);
			}
			if (GroupClause != "") result.Append("GROUP BY " + GroupClause + eol);
			if (HavingClause != "") result.Append("HAVING " + HavingClause + eol);
			if (orderExpr != "") result.Append("ORDER BY  "	+ orderExpr + eol);
			// LIMIT comes after ORDER BY whenever LimitClause is set, independent of Portion
			// paging.
			if (!Utils.IsStrNullOrEmpty(Options.LimitClause))
			{
				result.Append("LIMIT " + Options.LimitClause + eol);
			}
			return result.ToString();
		}

		/// <summary>
		/// Actual SQL query string
		/// </summary>
		public virtual string SQL
		{
			get
			{
				return GetSql(SelectClause, OrderClause);
			}
		}

        public string EntitySql
        {
            get
            {
                // Gives the same text as SQL.
                return GetSql(SelectClause, OrderClause);
            }
        }

		public override string ToString()
		{
			return SQL;
		}

        /// <summary>
        /// Walks the tree depth-first and joins each child's link expression and its descendants'
        /// conditions with AND. For A→B→C this gives "ab AND bc" on separate lines.
        /// </summary>
        private string AddEntityLinkConditions(ResultEntity entity)
		{
			string eol = Formats.GetEolSymbol();
			StringBuilder result = new StringBuilder(200);
            foreach (ResultEntity childEntity in entity.ChildEntites)
            {
                if (result.Length > 0) result.Append(" AND ");

                result.Append("    " + AdjustCondition(childEntity.Link.GetSqlExpr(Formats)) + eol);

                string newConds = AddEntityLinkConditions(childEntity);
                if (newConds != "")
                    result.Append("AND " + newConds + eol);
            }
			return result.ToString();
		}

		private string AddSQL1Joins()
		{
            return AddEntityLinkConditions(RootEntity);
		}

        internal void AddToAppropriateJoin(Table table, string v)
        {
        }
    }



    /// <summary>
    /// Node of the join tree: an entity, the link to its parent (null for the root) and its child
    /// nodes.
    /// </summary>
    public class ResultEntity
    {

        private Entity entity = null;
        private EntityLink link = null;
        private ResultEntityList childEntities;

        public Entity Entity { get { return entity; } }
        public EntityLink Link
        {
            get
            {
                return link;
            }
            set
            {
                if (value != link)
                {
                    link = value;
                }
            }
        }

        public ResultEntityList ChildEntites
        {
            get { return childEntities; }
        }


        public ResultEntity(Entity entity, EntityLink link)
        {
            this.entity = entity;
            this.link = link;

            childEntities = new ResultEntityList();
        }

        /// <summary>
        /// Returns the new node so the caller can attach grandchildren to it.
        /// </summary>
        public ResultEntity AddChildEntity(Entity entity, EntityLink link)
        {
            ResultEntity result = new ResultEntity(entity, link);
            this.childEntities.Add(result);
            return result;
        }


        /// <summary>
        /// Recursively finds entity record by entity name
        /// </summary>
        /// <param name="name">Entity name</param>
        /// <returns>found record or null</returns>
        public ResultEntity FindEntityByName(String name)
        {
            // Searches pre-order and returns the first node whose name matches exactly with
            // ordinal comparison.
            if (this.Entity.Name == name)
                return this;


            foreach (var e in childEntities)
            {
                var res = e.FindEntityByName(name);
                if (res != null)
                    return res;
            }

            return null;
        }
        

    }

    public class ResultEntityList : Collection<ResultEntity>
    {
    }
}
