/*
 * Builds a filter expression, the body of a WHERE clause without the keyword, from a query's
 * condition tree. BuildFilter copies the query's formats into a private object with FilterMode on,
 * clears the FilterExpression result, and then walks the root predicate recursively. Each enabled
 * simple condition fills its operator template with computed operand text, passes through the
 * CondSqlGen event and is appended to the result. FilterExpression only accumulates that text. The
 * rest of the file holds plain metadata holders for databases, tables, links and fields, a field
 * list that can keep itself ordered by position, and an exception type.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Specialized class to build filters (WHERE clause) for common SQL queries (e.g for strings to use in DataView.RowFilter property). 
    /// As opposed to DbQueryBuilder it uses a single table from the query. 
    /// </summary>
    public class FilterExpressionBuilder : BaseQueryBuilder
    {
        /// <summary>
        /// Created once per builder; BuildFilter clears it rather than replacing it.
        /// </summary>
        FilterExpression result;
        /// <summary>
        /// A separate instance, refreshed from Formats on each build, so switching on FilterMode
        /// here does not touch the query's own formats object.
        /// </summary>
        DbQueryFormats _formats = new DbQueryFormats();

        public FilterExpressionBuilder(DbQuery query)
            : base(query, null)
        {
            result = new FilterExpression(query);
        }

        /// <summary>
        /// Holds result of SQL building.
        /// </summary>
        public FilterExpression Result
        {
            get { return result; }
        }

        protected DbQuery Query
        {
            get { return (DbQuery)base.Query; }
        }

        /// <summary>
        /// Checks only the root's direct conditions, so an enabled condition nested in a
        /// sub-predicate does not by itself make this true.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                if (Query.Root == null || result == null || Query.GetUsedTables().Count == 0)
                    return false;

                if (Query.Columns.Count > 0)
                    return true;

                if (Query.JustSortedColumns.Count > 0)
                    return true;

                for (int i = 0; i < Query.Root.Conditions.Count; i++)
                {
                    Condition condition = Query.Root.Conditions[i];
                    if (condition.Enabled)
                        return true;
                }
                return false;
            }
        }


        /// <summary>
        /// The order matters: formats are refreshed before any operand is rendered with them. The
        /// method always returns true.
        /// </summary>
        public bool BuildFilter()
        {
            ResetFilterBuilder();
            result.ClearAll();
            ProcessPredicate(Query.Root, "");
            return true;
        }

        protected void ResetFilterBuilder()
        {
            _formats.CopyFrom(Formats);
            _formats.FilterMode = true;
        }


        /// <summary>
        /// ident grows by two spaces for each nesting level and is prefixed to each condition's
        /// text.
        /// </summary>
        private void ProcessPredicate(Predicate predicate, String ident)
        {
            // An empty predicate writes nothing, not even brackets.
            if (predicate.Conditions.Count == 0)
                return;

            string pred;

            // OR and NOT OR join their items with " OR "; every other linking type uses " AND ".
            switch (predicate.Linking)
            {
                case Condition.LinkType.ltOR:
                case Condition.LinkType.ltNOTOR:
                    pred = " OR ";
                    break;
                default:
                    pred = " AND ";
                    break;
            }


            TableList finalTables = new TableList();
            bool started = false;
            // Conditions without enabled content are skipped entirely. The opening bracket goes
            // before the first enabled one and a separator before each later one. For example, two
            // conditions under NOT AND give "NOT (" c1 " AND " c2 " )", and with none enabled no
            // brackets appear.
            foreach (Condition condition in predicate.Conditions)
            {
                if (condition.HasEnabledContent)
                {

                    if (started) result.AddToWhereClause(pred);

                    if (!started)
                    {
                        string openBracket;
                        if (predicate.Linking == Condition.LinkType.ltNOTOR || predicate.Linking == Condition.LinkType.ltNOTAND)
                            openBracket = "NOT (";
                        else openBracket = "(";
                        result.AddToWhereClause(openBracket);
                    }
                    started = true;

                    // Nested predicates write their own brackets into the same result.
                    if (condition is DbPredicate)
                        ProcessPredicate((DbPredicate)condition, ident + "  ");

                    else if (condition is DbSimpleCondition)
                    {
                        DbSimpleCondition dbCond = (DbSimpleCondition)condition;
                        finalTables.Clear();
                        dbCond.GetUsedTables(finalTables);

                        // The operator text is a template with {exprN} and {exprN.field}
                        // placeholders numbered from 1; for example, "{expr1} = {expr2}" is filled
                        // from operands 0 and 1.
                        StringBuilder textExpr = new StringBuilder(dbCond.Operator.Expr);

                        for (int i = 0; i < dbCond.Expressions.Count; i++)
                        {
                            // escapeDef is cleared before each operand and appended to the
                            // template once that operand has been substituted.
                            escapeDef = "";
                            EqExpression texp = dbCond.Expressions[i];
                            string scalarExpr = CalcOneExpr(dbCond, i);
                            scalarExpr = EqExpression.ApplyCustomFunc(texp.CustomFunc, scalarExpr);

                            string entityFieldExpr = "";
                            if (texp is DbEntityAttrExpr)
                            {
                                DbEntityAttr attr = ((DbEntityAttrExpr)texp).Attribute;
                                // Only entity-attribute operands fill {exprN.field}; for other
                                // operands it is replaced with an empty string.
                                entityFieldExpr = attr.Expr;
                            }

                            textExpr.Replace("{expr" + (i + 1).ToString() + "}", scalarExpr);
                            textExpr.Replace("{expr" + (i + 1).ToString() + ".field}", entityFieldExpr);

                            textExpr.Append(escapeDef);
                        }

                        // Macros run after placeholder substitution, with PassOperand always set
                        // and IsParameter added for parameterized conditions.
                        ScalarExprOptions options = ScalarExprOptions.PassOperand;
                        if (condition.IsParameterized)
                        {
                            options |= ScalarExprOptions.IsParameter;
                        }

                        ProcessMacros(dbCond, textExpr, dbCond.DefaultOperand.DataType, options);

                        // Whatever eventArgs.SQL holds after the handlers run is stored, prefixed
                        // with the nesting indent.
                        var eventArgs = new CondSqlGenEventArgs(condition, textExpr.ToString());
                        OnCondSqlGen(eventArgs);
                        result.AddCondition(ident + eventArgs.SQL);
                    }
                }
            }
            if (started)
            {
                result.AddToWhereClause(" )");
            }
        }

        /// <summary>
        /// Case-insensitive operators set UseLowerFunc for constants and wrap SQL-expression
        /// operands in the lower function.
        /// </summary>
        private string CalcOneExpr(DbSimpleCondition cnd, int expIndex)
        {
            ScalarExprOptions options = new ScalarExprOptions();
            if ((cnd.Operator).CaseInsensitive) options |= ScalarExprOptions.UseLowerFunc;
            EqExpression expr = cnd.Expressions[expIndex];
            string retExpr = expr.Value;
            // Wildcards are added only to operands after the first that are not entity attributes.
            if (expIndex > 0 && !(expr is EntityAttrExpr))
            {
                retExpr = AddWildSymbols(cnd.Operator, retExpr);
            }
            if (expr is ConstExpr)
            {
                if (expr.Kind == DataKind.dkList)
                {

                    // A list constant is split on ',' and ';', and the delimiter tokens themselves
                    // are skipped. Each item is converted separately and the results are rejoined
                    // with ","; for example, "1;2,3" yields three converted items separated by
                    // commas.
                    string tok = ",;";
                    StringTokenizer tkn = new StringTokenizer(new StringBuilder(retExpr), tok, "");
                    StringBuilder resultText = new StringBuilder(retExpr.Length);
                    string current = tkn.FirstToken();
                    while (current != null)
                    {
                        if (tok.IndexOf(current) < 0)
                        {
                            if (resultText.Length > 0) resultText.Append(",");
                            resultText.Append(CalcScalarExpr(cnd, current, expr.DataType, options));
                        }
                        current = tkn.NextToken();
                    }
                    retExpr = resultText.ToString();

                }
                else if (expr.Kind == DataKind.dkScalar)
                {
                    retExpr = CalcScalarExpr(cnd, retExpr, expr.DataType, options);
                }
            }
            else if (expr is ISqlExpression)
            {
                // Rendered with the filter-mode formats copy; a case-insensitive operator turns
                // the result into "<LowerFuncName>(expr)".
                retExpr = ((ISqlExpression)expr).GetSqlExpr(_formats, null);
                if (cnd.Operator.CaseInsensitive) retExpr = _formats.LowerFuncName + "(" + retExpr + ")";
            }
            return retExpr;
        }

        /// <summary>A DataView filter has no ESCAPE clause: the value's own wildcards are bracketed ("[%]", "[*]").</summary>
        protected override string EscapeWildSymbols(string value)
        {
            // For example, "a*b%" becomes "a[*]b[%]".
            return Regex.Replace(value, "[%*]", "[$0]");
        }

        public event CondSqlGenEventHandler CondSqlGen;

        /// <summary>
        ///  Raises CondSqlGen event.
        /// </summary>
        protected virtual void OnCondSqlGen(CondSqlGenEventArgs e)
        {
            // With no subscribers, the generated text is used unchanged.
            if (this.CondSqlGen != null)
            {
                CondSqlGen(this, e);
            }
        }
	
    }


    /// <summary>
    /// Holds result of SQL building by FilterExpressionBuilder class
    /// </summary>
    public class FilterExpression
    {
        private string _whereClause = "";
        private DbQuery query;

        /// <summary>
        /// Rejects null, and the cast means the query must be a DbQuery.
        /// </summary>
        public FilterExpression(Query query)
        {
            if (query == null)
            {
                throw new Query.Error(TextResources.Get("errDbResult"));
            }
            this.query = (DbQuery)query;
        }


        /// <summary>
        /// Link to <see cref=" DbQueryFormats "/> obect.
        /// </summary>
        protected DbQueryFormats Formats
        {
            get { return query.Formats; }
        }

        /// <summary>
        /// Link to <see cref="DbQueryOptions "/> object.
        /// </summary>
        protected DbQueryOptions Options
        {
            get { return query.Options; }
        }

        /// <summary>
        /// Repeats the 's' string the given number of times.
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


        /// <summary>
        /// Used for adding to WHERE clause
        /// </summary>
        public void AddToWhereClause(string s)
        {
            _whereClause += s;
        }

        /// <summary>
        /// Adds one more sql statement to WHERE clause
        /// </summary>
        public void AddCondition(string s)
        {
            // Each condition is appended after a single space.
            _whereClause = _whereClause + " " + AdjustCondition(s);
        }

        /// <summary>
        /// This function can modify sql-fragment to correct mapping additional joins. Now it just returns the 's'
        /// </summary>
        private string AdjustCondition(string s)
        {
            return s;
        }

        /// <summary>
        /// Resets filter expression to default value
        /// </summary>
        public void ClearAll()
        {
            // Only the WHERE text is reset.
            ClearWhereClause();
        }


        /// <summary>
        /// Clear filter expression
        /// </summary>
        public void ClearWhereClause()
        {
            _whereClause = "";
        }


        /// <summary>
        /// Returns the accumulated text unchanged.
        /// </summary>
        public virtual string GetFilterExpr()
        {
            StringBuilder result = new StringBuilder(_whereClause);
            return result.ToString();
        }

        /// <summary>
        /// Actual SQL string
        /// </summary>
        public virtual string FilterExpr
        {
            get { return GetFilterExpr(); }
        }

    }

    public class DbInfo
    {

        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public DbInfo(String name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class DbInfoList : Collection<DbInfo>
    { }


    public class DbTableInfo
    {
        string dbName = "";
        string schemaName = "";
        string name = "";

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string SchemaName
        {
            get { return schemaName; }
            set { schemaName = value; }
        }


        public string DBName
        {
            get { return dbName; }
            set { dbName = value; }
        }

        public DbTableInfo(string tableName)
        {
            this.Name = tableName;
        }

        /// <summary>
        /// A call with one argument binds to the one-parameter constructor; this one runs only when
        /// a schema is passed, and it turns a null schema into "".
        /// </summary>
        public DbTableInfo(string tableName, string schemaName = "")
        {
            Name = tableName;
            SchemaName = schemaName == null ? "" : schemaName;
        }

        public DbTableInfo(
            string dbName,
            string schemaName,
            string tableName)
        {
            // Null database and schema names become "", which keeps ToString's emptiness checks
            // simple.
            this.dbName = dbName == null ? "" : dbName;
            this.schemaName = (schemaName == null ? "" : schemaName);
            this.Name = tableName;
        }



        public override string ToString()
        {
            // Empty parts are omitted; for example, database "db", schema "dbo" and table "Orders"
            // give "db:dbo.Orders", and a table alone gives "Orders".
            StringBuilder result = new StringBuilder(100);
            if (!String.IsNullOrEmpty(DBName)) result.Append(DBName + ":");
            if (!String.IsNullOrEmpty(SchemaName)) result.Append(SchemaName + ".");
            result.Append(Name);
            return result.ToString();
        }
    }


    public class DbTableInfoList : Collection<DbTableInfo>
    { }


    public class DbLinkInfoList : Collection<DbLinkInfo>
    {
        /// <summary>
        /// Finds link by table names
        /// </summary>
        public DbLinkInfo FindByTableNames(string table1, string table2)
        {
            // Matches in either order and ignores case; the first matching link is returned, or
            // null if none matches.
            foreach (DbLinkInfo link in this)
            {
                if (
                    (string.Compare(link.Table1Name, table1, StringComparison.OrdinalIgnoreCase) == 0
                       && string.Compare(link.Table2Name, table2, StringComparison.OrdinalIgnoreCase) == 0)
                ||
                    (string.Compare(link.Table1Name, table2, StringComparison.OrdinalIgnoreCase) == 0
                       && string.Compare(link.Table2Name, table1, StringComparison.OrdinalIgnoreCase) == 0)
                   )
                    return link;
            }
            return null;
        }
    }


    public class DbFieldInfo
    {
        private string name;
        private long size;
        private DataType fieldType;
        private int _position;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        public DataType FieldType
        {
            get { return fieldType; }
            set { fieldType = value; }
        }

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// Collection of DbFieldInfo items
    /// </summary>
    public class DbFieldInfoList : Collection<DbFieldInfo>
    {
        bool _sortedByPosition = false;

        public bool SortedByPosition
        {
            get
            {
                return _sortedByPosition;
            }
            set
            {
                _sortedByPosition = value;
            }
        }

        /// <summary>
        /// Extra moves item according to field position
        /// </summary>
        protected override void InsertItem(int index, DbFieldInfo item)
        {
            // When sorting is on, the requested index is ignored and the item goes after every
            // item with an equal or lower position. For example, positions [1,3,3] plus a new 3
            // insert it at index 3, so equal positions keep their arrival order. Add goes through
            // here as well, and switching the flag on does not re-sort existing items.
            if (_sortedByPosition)
            {
                index = 0;
                while (index < this.Count)
                {
                    if (item.Position < this[index].Position) break;
                    ++index;
                }
            }
            base.InsertItem(index, item);
        }
    }
    /// <summary>
    /// Base DbProvider error exception class
    /// </summary>
    public class DbGateError : Exception
    {
        public DbGateError(string message)
            : base(message)
        {
        }
    }
}
