using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A result column of a query.
    /// </summary>
    public class Column
    {
        protected string alias = "";
        protected SortDirection sorting;
        protected bool distinct;
        protected bool needAliasRegeneration;

        public Column(string caption, SortDirection sorting) { throw new NotImplementedException(); }

        public EqExpression Expr { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string Caption { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string Alias { get { throw new NotImplementedException(); } }

        public int Index { get { throw new NotImplementedException(); } }

        public bool IsAggregate { get { throw new NotImplementedException(); } }

        public bool IsJustSorting { get { throw new NotImplementedException(); } }

        public DataModel Model { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public ColumnList Parent { get { throw new NotImplementedException(); } }

        public Query ParentQuery { get { throw new NotImplementedException(); } }

        public virtual SortDirection Sorting { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public virtual EntityAttr BaseAttr { get { throw new NotImplementedException(); } }

        protected virtual void RecreateExpression(string typeName) { throw new NotImplementedException(); }

        protected void CheckDataModel() { throw new NotImplementedException(); }

        protected void ExprChangeHandler(object sender, EventArgs e) { throw new NotImplementedException(); }

        protected void OnColumnChanged(int changeKind) { throw new NotImplementedException(); }

        protected void RegenerateCaption() { throw new NotImplementedException(); }
    }

    public class ColumnList : Collection<Column>
    {
        public Column FindByAlias(string alias) { throw new NotImplementedException(); }

        public void BeginUpdate() { throw new NotImplementedException(); }

        public void EndUpdate() { throw new NotImplementedException(); }
    }

    public class SortedColumnList : ColumnList
    {
    }
}
