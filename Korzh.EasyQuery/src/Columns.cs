/*
 * Column holds one result column of a query: its expression, caption, sort direction and alias
 * flag. Every change to a column is passed to its query through the list that owns it. ColumnList
 * owns its columns: inserting one sets its parent and a missing model and registers a sorted
 * column in the query's SortedColumns, and removing one detaches it. SortedColumnList only orders
 * columns and never takes ownership, so a column keeps its main list as its parent. Sorting
 * changes keep SortedColumns in step, and BeginUpdate/EndUpdate hold back list notifications.
 */
using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A result column of a query.
    /// </summary>
    public partial class Column
    {
        protected string alias = "";
        protected SortDirection sorting;
        protected bool distinct;
        /// <summary>
        /// Raised on every change of the expression or caption, including edits inside the
        /// expression itself.
        /// </summary>
        protected bool needAliasRegeneration = true;

        private EqExpression expr;
        private string caption;
        private DataModel model;
        /// <summary>
        /// Set only by an owning ColumnList; a SortedColumnList never sets it, so it always names
        /// the list the column belongs to.
        /// </summary>
        internal ColumnList parent;

        public Column(string caption, SortDirection sorting)
        {
            this.caption = caption ?? "";
            this.sorting = sorting;
        }

        public EqExpression Expr
        {
            get { return expr; }
            set
            {
                // Returning early avoids subscribing the same expression twice and sending a
                // notification for no change.
                if (expr == value)
                    return;
                // Unsubscribing keeps edits to a detached expression from still marking this
                // column as changed.
                if (expr != null)
                    expr.ContentChange -= ExprChangeHandler;
                expr = value;
                if (expr != null)
                    expr.ContentChange += ExprChangeHandler;
                // The caption is rebuilt only when it is empty, so a caption the user set survives
                // a new expression.
                if (string.IsNullOrEmpty(caption))
                    RegenerateCaption();
                needAliasRegeneration = true;
                OnColumnChanged(1);
            }
        }

        public string Caption
        {
            get { return caption; }
            set
            {
                if (caption != value) {
                    caption = value ?? "";
                    needAliasRegeneration = true;
                    OnColumnChanged(2);
                }
            }
        }

        public string Alias { get { return alias; } }

        /// <summary>The position of the column in its list (-1 when it is in none).</summary>
        public int Index { get { return parent != null ? parent.IndexOf(this) : -1; } }

        public bool IsAggregate { get { return expr != null && expr.IsAggregate; } }

        /// <summary>True for a column that is only used in ORDER BY (it is in the query's JustSortedColumns).</summary>
        public bool IsJustSorting { get { return ParentQuery != null && parent == ParentQuery.JustSortedColumns; } }

        public DataModel Model
        {
            get { return model; }
            set { model = value; }
        }

        public ColumnList Parent { get { return parent; } }

        public Query ParentQuery { get { return parent != null ? parent.Query : null; } }

        /// <summary>Changing the direction adds the column to (or removes it from) the query's SortedColumns.</summary>
        public virtual SortDirection Sorting
        {
            get { return sorting; }
            set
            {
                // The query's lists change only when the column enters or leaves sorting. None to
                // Ascending adds it to SortedColumns. Ascending to Descending keeps its place in
                // ORDER BY. Any direction to None removes it from both sorted lists.
                if (value == sorting)
                    return;
                SortDirection old = sorting;
                sorting = value;
                Query query = ParentQuery;
                if (query != null) {
                    if (old == SortDirection.None)
                        query.SortedColumns.Add(this);
                    else if (value == SortDirection.None) {
                        query.SortedColumns.Remove(this);
                        query.JustSortedColumns.Remove(this);
                    }
                }
                OnColumnChanged(3);
            }
        }

        /// <summary>
        /// This skips the SortedColumns sync and the notification, so the caller must keep those
        /// lists consistent itself.
        /// </summary>
        internal void SetSortingSilent(SortDirection value)
        {
            sorting = value;
        }

        internal bool Distinct
        {
            get { return distinct; }
            set { distinct = value; }
        }

        /// <summary>The attribute the column shows: the attribute itself or the argument of an aggregate.</summary>
        public virtual EntityAttr BaseAttr
        {
            get
            {
                EqExpression e = expr;
                // For SUM(Price) this unwraps the aggregate and returns the Price attribute. For
                // any expression that is not an attribute it returns null.
                if (e is AggrFuncExpr)
                    e = ((AggrFuncExpr)e).Argument;
                return e is EntityAttrExpr ? ((EntityAttrExpr)e).Attribute : null;
            }
        }

        /// <summary>Replaces the expression by one of another type that takes over the old one's content.</summary>
        protected virtual void RecreateExpression(string typeName)
        {
            CheckDataModel();
            EqExpression oldExpr = expr;
            // The new expression is built and filled from the old one before it is assigned, so
            // the Expr setter moves the change subscription in one step.
            EqExpression newExpr = EqExpression.Create(typeName, Model);
            newExpr.AssignExpr(oldExpr);
            Expr = newExpr;
            // This runs after the assignment and always replaces the caption, even one the user
            // set.
            RegenerateCaption();
        }

        protected void CheckDataModel()
        {
            if (Model == null)
                throw new Query.Error("The column has no data model");
        }

        protected void ExprChangeHandler(object sender, EventArgs e)
        {
            needAliasRegeneration = true;
            OnColumnChanged(1);
        }

        /// <summary>Tells the query that the column changed: 1 - expression, 2 - caption, 3 - sorting.</summary>
        protected void OnColumnChanged(int changeKind)
        {
            Query query = ParentQuery;
            if (query != null)
                query.OnColumnChanged(this, changeKind);
        }

        /// <summary>Makes the caption from the expression: the attribute's caption, or "Sum of Price" for an aggregate.</summary>
        protected void RegenerateCaption()
        {
            // The field is written directly, so no caption-change notification is sent here.
            caption = GetExprCaption(expr);
            needAliasRegeneration = true;
        }

        private static string GetExprCaption(EqExpression e)
        {
            AggrFuncExpr aggr = e as AggrFuncExpr;
            if (aggr != null) {
                // A missing function reads as "Count". A function captioned "Sum" over Price gives
                // "Sum of Price", and nested arguments are captioned recursively.
                string func = aggr.Function != null ? aggr.Function.Caption : "Count";
                return aggr.Argument != null ? func + " of " + GetExprCaption(aggr.Argument) : func;
            }
            return e != null ? e.Text : "";
        }
    }

    public class ColumnList : Collection<Column>
    {
        private int updateCount;
        private bool changed;

        public ColumnList(Query query)
        {
            Query = query;
        }

        public Query Query { get; private set; }

        /// <summary>The columns of a sorted list keep the list they belong to.</summary>
        protected virtual bool OwnsColumns { get { return true; } }

        protected override void InsertItem(int index, Column item)
        {
            base.InsertItem(index, item);
            if (OwnsColumns) {
                item.parent = this;
                // The query's model is filled in only when the column has none, so a model set
                // beforehand is kept.
                if (item.Model == null && Query != null)
                    item.Model = Query.Model;
                // The Contains check stops a sorted column from being registered twice in ORDER
                // BY.
                if (Query != null && item.Sorting != SortDirection.None && !Query.SortedColumns.Contains(item))
                    Query.SortedColumns.Add(item);
            }
            Changed();
        }

        protected override void RemoveItem(int index)
        {
            Column item = this[index];
            base.RemoveItem(index);
            // The parent check stops removal from clearing the parent or sort entry of a column
            // that now belongs to another list.
            if (OwnsColumns && item.parent == this) {
                item.parent = null;
                if (Query != null)
                    Query.SortedColumns.Remove(item);
            }
            Changed();
        }

        protected override void ClearItems()
        {
            // Removing one by one from the end detaches each column through RemoveItem and
            // notifies once per column unless inside BeginUpdate.
            while (Count > 0)
                RemoveItem(Count - 1);
        }

        public Column FindByAlias(string alias)
        {
            foreach (Column column in this)
                if (Utils.TextEq(column.Alias, alias))
                    return column;
            return null;
        }

        public Column FindByBaseAttrID(string attrId)
        {
            foreach (Column column in this)
                if (column.BaseAttr != null && column.BaseAttr.ID == attrId)
                    return column;
            return null;
        }

        /// <summary>Moves a column to another place; a place outside the list (the first moved up, the last down) changes nothing.</summary>
        public void Move(int oldIndex, int newIndex)
        {
            // Out-of-range or equal indexes leave the list and notifications untouched.
            if (oldIndex < 0 || oldIndex >= Count || newIndex < 0 || newIndex >= Count || oldIndex == newIndex)
                return;
            // Going through Items skips InsertItem and RemoveItem, so parent and sort registration
            // stay as they are and only one notification is sent.
            Column column = Items[oldIndex];
            Items.RemoveAt(oldIndex);
            Items.Insert(newIndex, column);
            Changed();
        }

        /// <summary>Holds back the change notifications until the matching EndUpdate.</summary>
        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            // Calls nest, so only the outermost EndUpdate notifies, and only if a change was held
            // back. Extra EndUpdate calls do nothing.
            if (updateCount > 0 && --updateCount == 0 && changed)
                Changed();
        }

        private void Changed()
        {
            // Inside an update the change is only recorded as pending. Outside one the query is
            // told at once.
            changed = updateCount > 0;
            if (!changed && Query != null)
                Query.OnColumnListChanged(this);
        }
    }

    /// <summary>The columns of a query in the order of ORDER BY.</summary>
    public class SortedColumnList : ColumnList
    {
        public SortedColumnList(Query query) : base(query) { }

        /// <summary>
        /// Columns are only referenced here, so parent and model stay as the owning list set them.
        /// </summary>
        protected override bool OwnsColumns { get { return false; } }
    }
}
