/*
 * Turns a DbQuery's condition tree into filter text. BuildFilter refreshes a private filter-mode
 * copy of the formats, clears the result, then walks the root group recursively, bracketing each
 * group and joining its enabled conditions with OR or AND. Each simple condition fills its
 * operator template's placeholders, expands macros, and passes through the CondSqlGen event before
 * it is appended.
 */
using System;
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db {

  public class FilterExpressionBuilder : BaseQueryBuilder {

    public event CondSqlGenEventHandler CondSqlGen;

    public FilterExpressionBuilder(DbQuery query) : base(query, null) {
      result = new FilterExpression(query);
    }

    protected virtual void OnCondSqlGen(CondSqlGenEventArgs e) {
      if (CondSqlGen != null) {
        CondSqlGen(this, e);
      }
    }

    private FilterExpression result;
    public FilterExpression Result {
      get {
        return result;
      }
    }
    /// <summary>
    /// This is a private copy of the query's formats, refreshed on each BuildFilter, so turning on
    /// FilterMode does not change the query's own settings.
    /// </summary>
    private DbQueryFormats _formats = new DbQueryFormats();

    protected DbQuery Query {
      get {
        return (DbQuery)base.Query;
      }
    }
    /// <summary>
    /// Returns false when the root, the result or every used table is missing. Returns true once
    /// there are output columns, sort-only columns, or an enabled condition directly under the
    /// root, and a nested group counts as enabled even when nothing inside it is.
    /// </summary>
    public bool CanBuild {
      get {
        if (Query.Root == null || result == null || Query.GetUsedTables().Count == 0) {
          return false;
        }
        if (Query.Columns.Count > 0) {
          return true;
        }
        if (Query.JustSortedColumns.Count > 0) {
          return true;
        }
        for (int i = 0; i < Query.Root.Conditions.Count; i++) {
          if (Query.Root.Conditions[i].Enabled) {
            return true;
          }
        }
        return false;
      }
    }
    public bool BuildFilter() {
      ResetFilterBuilder();
      result.ClearAll();
      // The root starts with no indentation, and each nesting level adds two spaces in front of
      // its simple conditions.
      ProcessPredicate(Query.Root, "");
      return true;
    }
    protected void ResetFilterBuilder() {
      _formats.CopyFrom(base.Formats);
      _formats.FilterMode = true;
    }
    private void ProcessPredicate(Predicate predicate, string ident) {
      if (predicate.Conditions.Count == 0) return;
      string link = null;
      switch (predicate.Linking) {
        case Condition.LinkType.ltAny:
        case Condition.LinkType.ltAnyNot:
          link = " OR ";
          break;
        default:
          link = " AND ";
          break;
      }
      // start records whether this group has written anything yet. Example: enabled conditions A
      // and B under an AND group append "(", " A", " AND ", " B" and " )", giving "( A AND  B )".
      bool start = false;
      foreach (Condition cond in predicate.Conditions) {
        // Disabled conditions are skipped, and so are nested groups with no enabled condition
        // anywhere inside them, so no empty bracket pair is written.
        if (cond.Enabled && !(cond is DbPredicate && !HasEnabledConditions((DbPredicate)cond))) {
          if (start) result.AddToWhereClause(link);
          if (!start) {
            string s = predicate.Linking == Condition.LinkType.ltAnyNot
                  || predicate.Linking == Condition.LinkType.ltAllNot ? "NOT (" : "(";
            result.AddToWhereClause(s);
          }
          start = true;
          if (cond is DbPredicate) {
            ProcessPredicate((DbPredicate)cond, ident + "  ");
          }
          else if (cond is DbSimpleCondition) {
            DbSimpleCondition simpleCond = (DbSimpleCondition)cond;
            TableList tables = new TableList();
            simpleCond.GetUsedTables(tables);
            StringBuilder sqlCond = new StringBuilder(simpleCond.Operator.Expr);
            for (int j = 0; j < simpleCond.Expressions.Count; j++) {
              // escapeDef is cleared before each expression, and whatever it holds once the
              // expression is computed is appended to the end of the condition.
              escapeDef = "";
              EqExpression expr = simpleCond.Expressions[j];
              // Calculate text for each expression
              string str = CalcOneExpr(simpleCond, j);
              str = EqExpression.ApplyCustomFunc(expr.CustomFunc, str);
              string exprField = "";
              if (expr is DbEntityAttrExpr) {
                DbEntityAttr attr = ((DbEntityAttrExpr)expr).Attribute;
                exprField = attr.Expr;
              }
              // Placeholders are one-based: the expression at index 0 fills {expr1} and
              // {expr1.field}. The .field form receives the attribute's expression only for entity
              // attribute expressions, and an empty string otherwise.
              sqlCond.Replace("{expr" + (j + 1).ToString() + "}", str);
              sqlCond.Replace("{expr" + (j + 1).ToString() + ".field}", exprField);
              sqlCond.Append(escapeDef);
            }
            ScalarExprOptions options = ScalarExprOptions.filterMode;
            if (cond.IsParameterized) options |= ScalarExprOptions.parameterized;
            ProcessMacros(simpleCond, sqlCond, simpleCond.DefaultOperand.DataType, options);
            CondSqlGenEventArgs args = new CondSqlGenEventArgs(cond, sqlCond.ToString());
            OnCondSqlGen(args);
            result.AddCondition(ident + args.SQL);
          }
        }
      }

      if (start) result.AddToWhereClause(" )");
    }

    private static bool HasEnabledConditions(Predicate predicate) {
      foreach (Condition c in predicate.Conditions) {
        if (c.Enabled && (!(c is DbPredicate) || HasEnabledConditions((DbPredicate)c))) return true;
      }
      return false;
    }

    private string CalcOneExpr(DbSimpleCondition cnd, int expIndex) {
    
      ScalarExprOptions options = 0;
      if (cnd.Operator.CaseInsensitive) {
        options |= ScalarExprOptions.caseInsensitive;
      }

      EqExpression expr = cnd.Expressions[expIndex];
      string str = expr.Value;

      // Add wild symbols according to operator kind
      if (expIndex > 0 && !(expr is EntityAttrExpr)) {
        str = AddWildSymbols(cnd.Operator, str);
      }
      if (expr is ConstExpr) {
        if (expr.Kind == DataKind.dkSet) {
					char[] delimChars = { ',', ';' };

					string delim = new string(delimChars);
					StringTokenizer tokenizer = new StringTokenizer(new StringBuilder(str), delim, "");
					StringBuilder str2 = new StringBuilder();
          for (
            string item = tokenizer.FirstToken();
            item != null;
            item = tokenizer.NextToken()
          ) {
            // Set items may be split by commas or semicolons, and IndexOf finds both a delimiter
            // token and an empty token, so both are dropped. Each remaining item is formatted as a
            // scalar and the results are joined with commas.
            if (delim.IndexOf(item) < 0) {
              if (str2.Length > 0) str2.Append(",");
              str2.Append(CalcScalarExpr(cnd, item, expr.DataType, options));
            }
          }
          str = str2.ToString();
        } else if (expr.Kind == DataKind.dkUnknown) {
          str = CalcScalarExpr(cnd, str, expr.DataType, options);
        }
      } else if (expr is ISqlExpression) {
        // This uses the filter-mode copy of the formats. For case-insensitive operators the SQL is
        // wrapped in the dialect's lower-case function.
        str = ((ISqlExpression)expr).GetSqlExpr(_formats, null);
        if (cnd.Operator.CaseInsensitive) {
          str = _formats.LowerFuncName + "(" + str + ")";
        }
      }
      return str;
    }
  }
}
