/*
 * Builds the SQL pieces for one query column over a DbModel: the SELECT item with its optional
 * alias, the ORDER BY item and the GROUP BY item, plus the tables its expression reads. Aliases
 * are made lazily from the caption: unsafe symbols are replaced, the result is cut to the
 * dialect's identifier length and given a numeric suffix on a clash within the parent list.
 * Changing Sorting keeps the owning DbQuery's SortedColumns list in step with the column's sort
 * direction. The small creator classes build each expression kind for a model, and DbAggrFuncExpr
 * renders an aggregate call from its function's SQL template.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Korzh.EasyQuery.Db
{
    public class DbColumn : Column
    {
        private TableList usedTables;

        public DbColumn() : this("", SortDirection.None)
        { }

        public DbColumn(string dispName, SortDirection sorting)
            : base(dispName, sorting)
        {
            usedTables = new TableList();
            Sorting = sorting;
        }

        public TableList UsedTables
        {
            get
            {
                // The shared list is cleared and refilled on every read, so callers always get the
                // same instance holding only the current expression's tables.
                FillTablesList();
                return usedTables;
            }
        }

        public DbModel Model
        {
            get { return (DbModel)base.Model; }
            set { base.Model = value; }
        }

        public string GetGroupByExpr(DbQueryFormats formats)
        {
            DbEntityAttr attr = base.Expr is DbEntityAttrExpr ? ((DbEntityAttrExpr)base.Expr).Attribute : null;
            // Where the dialect can't group by calculated columns, a virtual non-aggregate
            // attribute is grouped by the fields inside its expression. For example, fields
            // "o.Price" and "o.Qty" give "o.Price,o.Qty"; an empty field list gives "".
            if (!formats.GroupByCalcColumns && attr != null && attr.Kind == EntAttrKind.Virtual && !attr.IsAggregate)
            {
                List<string> fields = Model.ExcludeFieldsFromExpr(attr.Expr);
                StringBuilder sb = new StringBuilder();
                foreach (string field in fields)
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.Append(field);
                }
                return sb.ToString();
            }
            return ((ISqlExpression)base.Expr).GetSqlExpr(formats);
        }

        protected void FillTablesList()
        {
            // Clearing first drops tables left over from an earlier expression.
            usedTables.Clear();
            ((ISqlExpression)base.Expr).GetUsedTables(usedTables);
        }

        public override EntityAttr BaseAttr
        {
            get
            {
                // Falls back through the expression kinds: the attribute itself, an aggregate's
                // argument when that is an attribute, or a custom SQL expression's own base
                // attribute; anything else has none.
                if (base.Expr is DbEntityAttrExpr)
                    return ((DbEntityAttrExpr)base.Expr).Attribute;
                if (base.Expr is DbAggrFuncExpr)
                {
                    DbEntityAttrExpr argExpr = ((DbAggrFuncExpr)base.Expr).Argument as DbEntityAttrExpr;
                    if (argExpr != null)
                        return argExpr.Attribute;
                    return null;
                }
                if (base.Expr is CustomSqlExpr)
                    return ((CustomSqlExpr)base.Expr).BaseAttr;
                return null;
            }
        }

        protected override void RecreateExpression(string type)
        {
            CheckDataModel();
            EqExpression oldExpr = base.Expr;
            EqExpression newExpr = EqExpression.Create(type, Model);
            // The new expression takes over the old one's content; for an aggregate, the column's
            // distinct flag and a default function for the resulting data type are then applied.
            newExpr.AssignExpr(oldExpr);
            base.Expr = newExpr;
            if (base.Expr is DbAggrFuncExpr)
            {
                DbAggrFuncExpr aggrExpr = (DbAggrFuncExpr)base.Expr;
                aggrExpr.Distinct = distinct;
                aggrExpr.Function = GetDefaultAggrFunc(base.Expr.DataType);
            }
            // The handler moves to the new expression, so edits to the dropped one no longer reach
            // the column.
            oldExpr.ContentChange -= ExprChangeHandler;
            base.Expr.ContentChange += ExprChangeHandler;
            RegenerateCaption();
            OnColumnChanged(1);
        }

        private AggrFunction GetDefaultAggrFunc(DataType argType)
        {
            CheckDataModel();
            AggrFunction result = null;
            // The first suitable function in the model's list order wins, so order decides. For
            // example, with SUM before COUNT and a string argument, SUM is skipped and COUNT is
            // chosen. An empty list gives null.
            foreach (AggrFunction func in Model.AggrFunctions)
            {
                if (IsAggrFuncSuitableForType(func, argType))
                {
                    result = func;
                    break;
                }
            }
            return result;
        }

        private bool IsAggrFuncSuitableForType(AggrFunction func, DataType argType)
        {
            if (func.ID == "COUNT")
                return true;
            if (func.ID == "SUM" || func.ID == "AVG")
                return DataTypeList.RangeDataTypes.Contains(argType);
            if (func.ID == "MIN" || func.ID == "MAX")
                return DataTypeList.RangeDataTypes.Contains(argType) || DataTypeList.TimeDataTypes.Contains(argType);
            // IDs not named above are accepted for any type.
            return true;
        }

        public string GetAlias(DbQueryFormats formats)
        {
            if (needAliasRegeneration)
                RegenerateAlias(formats);
            // When NeedQuoting holds and quoting is not forced, an AlphaAlias dialect gets
            // DbUtils' non-alpha symbols replaced by '_' instead of quotes. Otherwise the alias is
            // wrapped in SqlQuote1 and SqlQuote2.
            if (DbUtils.NeedQuoting(base.Alias) || formats.QuoteColumnAlias)
            {
                if (!formats.QuoteColumnAlias && formats.AlphaAlias && DbUtils.ContainNonAlphaSymbols(base.Alias))
                    return ChangeSymbolsTo(base.Alias, '_');
                return string.Concat(formats.SqlQuote1, base.Alias, formats.SqlQuote2);
            }
            return base.Alias;
        }

        private string ChangeSymbolsTo(string s, char c)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
            {
                if (DbUtils.IsNonAlphaSymbol(sb[i]))
                    sb[i] = c;
            }
            return sb.ToString();
        }

        private bool IsSuspiciousSymbol(char c)
        {
            // These symbols become '_' in the caption before it is used as an alias, so
            // "Order.Date" becomes "Order_Date".
            switch (c)
            {
                case '"':
                case '\'':
                case '[':
                case ']':
                case '@':
                case ';':
                case ',':
                case '.':
                    return true;
                default:
                    return false;
            }
        }

        private string RemoveSuspiciousSymbols(string s)
        {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
            {
                if (IsSuspiciousSymbol(sb[i]))
                    sb[i] = '_';
            }
            return sb.ToString();
        }

        private void RegenerateAlias(DbQueryFormats formats)
        {
            needAliasRegeneration = false;
            string baseAlias = RemoveSuspiciousSymbols(base.Caption);
            // The old alias is emptied before the search, so this column's previous alias is not
            // found as a clash with itself.
            alias = string.Empty;
            string newAlias = baseAlias;
            // For example, with MaxIdentLen 5, "Quantity" becomes "Quant"; on a clash the suffix
            // "2" cuts the caption to four characters, giving "Quan2". Math.Max keeps the cut
            // length at zero or more when the suffix alone exceeds the limit. A column with no
            // parent skips the clash check.
            if (formats.MaxIdentLen > 0 && newAlias.Length > formats.MaxIdentLen)
                newAlias = newAlias.Substring(0, formats.MaxIdentLen);
            // A suffix is added only after a clash and starts at 2: "Total", then "Total2", then
            // "Total3". The caption is cut so that the suffix stays within MaxIdentLen.
            int counter = 1;
            if (base.Parent != null)
            {
                while (((ColumnList)base.Parent).FindByAlias(newAlias) != null)
                {
                    counter++;
                    string suffix = counter.ToString();
                    newAlias = (formats.MaxIdentLen > 0 && baseAlias.Length + suffix.Length > formats.MaxIdentLen
                        ? baseAlias.Substring(0, Math.Max(0, formats.MaxIdentLen - suffix.Length)) : baseAlias) + suffix;
                }
            }
            alias = newAlias;
        }

        public override SortDirection Sorting
        {
            get { return sorting; }
            set
            {
                if (value != sorting)
                {
                    DbQuery query = (DbQuery)base.ParentQuery;
                    // Sorted-list edits run inside BeginUpdate and EndUpdate, and the finally
                    // block ends the update even if an edit throws.
                    if (query != null)
                        query.SortedColumns.BeginUpdate();
                    try
                    {
                        SortDirection oldSorting = sorting;
                        sorting = value;
                        if (oldSorting == SortDirection.None)
                        {
                            if (query != null && query.SortedColumns.IndexOf(this) < 0)
                            {
                                query.SortedColumns.Add(this);
                                // If Add did not keep the column, the old direction is restored,
                                // so a non-None Sorting always matches membership in
                                // SortedColumns.
                                if (query.SortedColumns.IndexOf(this) < 0)
                                    sorting = oldSorting;
                            }
                        }
                        else if (sorting == SortDirection.None && query != null)
                        {
                            // Going back to None removes the column from both sorted lists. A
                            // switch between Ascending and Descending leaves its list position
                            // alone.
                            query.SortedColumns.Remove(this);
                            query.JustSortedColumns.Remove(this);
                        }
                    }
                    finally
                    {
                        if (query != null)
                            query.SortedColumns.EndUpdate();
                    }
                    // The change notice is sent after the update bracket has closed.
                    OnColumnChanged(3);
                }
            }
        }

        public string GetOrderByExpr(DbQueryFormats formats)
        {
            string result;
            if (!base.IsJustSorting)
            {
                // A shown column can be referred to by its 1-based position (Index 0 gives "1") or
                // by its alias, if it has one. A just-sorting column is not in the SELECT list, so
                // it always uses its full expression.
                if (formats.OrderByStyle == OrderByStyles.Numbers)
                    result = (base.Index + 1).ToString();
                else if (formats.OrderByStyle == OrderByStyles.Aliases && UseAlias(formats))
                    result = GetAlias(formats);
                else
                    result = ((ISqlExpression)base.Expr).GetSqlExpr(formats);
            }
            else
                result = ((ISqlExpression)base.Expr).GetSqlExpr(formats);
            // Ascending adds nothing, since it is SQL's default.
            if (Sorting == SortDirection.Descending)
                result += " DESC";
            return result;
        }

        public string GetSelectExpr(DbQueryFormats formats)
        {
            string result = ((ISqlExpression)base.Expr).GetSqlExpr(formats);
            // Any custom function wraps the raw expression before the alias is added, giving for
            // example "Orders.Total AS Total2".
            result = EqExpression.ApplyCustomFunc(base.Expr.CustomFunc, result);
            if (UseAlias(formats))
                result = result + " AS " + GetAlias(formats);
            return result;
        }

        public bool UseAlias(DbQueryFormats formats)
        {
            bool useAlias = true;
            DbEntityAttrExpr attrExpr = base.Expr as DbEntityAttrExpr;
            // An attribute can turn off aliasing whatever the dialect says.
            if (attrExpr != null)
                useAlias = attrExpr.Attribute.UseAlias;
            if (!useAlias)
                return false;
            switch (formats.UseColumnAliases)
            {
                case ColumnAliasesUsage.Never:
                    return false;
                case ColumnAliasesUsage.WhenNecessary:
                    // Under WhenNecessary, non-attribute expressions always get an alias. An
                    // attribute gets one only when its caption is non-empty and differs from its
                    // SQL, so caption "Price" over SQL "Price" gets none.
                    return !(base.Expr is EntityAttrExpr) ||
                           base.Caption != ((ISqlExpression)base.Expr).GetSqlExpr(formats) && base.Caption != "";
                default:
                    return true;
            }
        }
    }

    internal class ParentEntityAttrExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            // A parent-level attribute expression starts out on the model's GetDefaultUICAttribute
            // result.
            return new ParentEntityAttrExpr(model, 
                                        model.GetDefaultUICAttribute());
        }
    }

    internal class AggrFuncExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new DbAggrFuncExpr(model);
        }
    }

    internal class DbEntityAttrExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new DbEntityAttrExpr(model);
        }
    }

    public class DbAggrFuncExpr : AggrFuncExpr, ISqlExpression, IDbCondition
    {
        public static string STypeName
        {
            get { return "AGGRFUNC"; }
        }

        public DbAggrFuncExpr(DataModel model)
            : this(model, "",  null)
        { }

        public DbAggrFuncExpr(DataModel model, string funcID, EqExpression argExpr)
            : base(model, funcID,  argExpr)
        { }

        public override string TypeName
        {
            get { return STypeName; }
        }

        #region ISqlExpression Members

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null)
        {
            // A missing function falls back to COUNT, and a missing argument to "*", so the bare
            // expression renders "COUNT(*)". For example, the template "SUM({expr1})" with
            // argument "o.Qty" and distinct set gives "SUM(DISTINCT o.Qty)"; every "{expr1}" in
            // the template is replaced.
            string res = function != null ? function.SqlExpr : "COUNT({expr1})";
            string arg = (argument != null) ? ((ISqlExpression)argument).GetSqlExpr(formats) : "*";
            if (distinct)
                arg = "DISTINCT "+arg;
            res = res.Replace("{expr1}", arg );
            return res;
        }

        public override bool IsAggregate
        {
            get { return true; }
        }

        #endregion

        #region IDbCondition Members

        public void GetUsedTables(TableList tables)
        {
            // Only the argument contributes tables, so COUNT(*) adds none.
            if (base.Argument != null)
                ((ISqlExpression)base.Argument).GetUsedTables(tables);
        }

        #endregion
    }

    internal class CustomSqlExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            // Each creator returns a fresh expression bound to the given model.
            return new CustomSqlExpr(model);
        }
    }
}
