using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A query over a data model: result columns, sorting, conditions and parameters.
    /// </summary>
    [Serializable]
    public class Query
    {
        public class Error : Exception
        {
            public Error(string message) : base(message) { }
        }

        [Flags]
        public enum RWOptions
        {
            None = 0,
            IncludeOptions = 1,
            IncludeFormats = 2,
            WithoutSchema = 4,
            WithoutSQL = 8
        }

        protected Predicate root;

        public Query(Query parentQuery) { throw new NotImplementedException(); }

        public string ID { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string QueryName { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public DataModel Model { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Query Parent { get { throw new NotImplementedException(); } }
        public Predicate Root { get { throw new NotImplementedException(); } }
        public ColumnList Columns { get { throw new NotImplementedException(); } }
        public SortedColumnList SortedColumns { get { throw new NotImplementedException(); } }
        public ColumnList JustSortedColumns { get { throw new NotImplementedException(); } }
        public string ExtraColumns { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Predicate ExtraConditions { get { throw new NotImplementedException(); } }
        public QueryParamList Params { get { throw new NotImplementedException(); } }
        public QueryOptions Options { get { throw new NotImplementedException(); } }
        public QueryFormats Formats { get { return GetFormats(); } }
        public TextResourceList Texts { get { throw new NotImplementedException(); } }
        protected bool StoreOptions { get { throw new NotImplementedException(); } }

        public event EventHandler ConditionsChanged;

        protected void OnSubQueryConditionsChanged(EventArgs e) { throw new NotImplementedException(); }

        public void CheckDataModel() { throw new NotImplementedException(); }
        public void Validate() { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }

        public virtual Entity GetParentQueryRootEntity() { throw new NotImplementedException(); }
        protected virtual void CoreClear() { throw new NotImplementedException(); }
        protected virtual QueryFormats GetFormats() { throw new NotImplementedException(); }
        protected virtual QueryOptions CreateOptionsObject() { throw new NotImplementedException(); }
        protected virtual void CheckModelObject(DataModel model) { throw new NotImplementedException(); }
        protected virtual void AddAttributeParams(EntityAttr attr) { throw new NotImplementedException(); }
        protected void AddParams(QueryParamList list) { throw new NotImplementedException(); }

        public virtual Column CreateColumn() { throw new NotImplementedException(); }
        public virtual Predicate CreatePredicate() { throw new NotImplementedException(); }
        public virtual SimpleCondition CreateSimpleCondition() { throw new NotImplementedException(); }
        public virtual SimpleCondition CreateSimpleCondition(DataModel model) { throw new NotImplementedException(); }
        public virtual EntityAttrExpr CreateEntityAttrExpr(DataModel model, EntityAttr attr) { throw new NotImplementedException(); }
        public virtual EntityAttrExpr CreateParentEntityAttrExpr(DataModel model, EntityAttr attr) { throw new NotImplementedException(); }
        public virtual AggrFuncExpr CreateAggrFuncExpr(DataModel model, string funcID, EqExpression argExpr) { throw new NotImplementedException(); }
        public virtual Query CreateSubQuery() { throw new NotImplementedException(); }
        public virtual DataModel NewModel() { throw new NotImplementedException(); }

        public void LoadFromFile(string fileName) { throw new NotImplementedException(); }
        public void LoadFromFile(string fileName, RWOptions options) { throw new NotImplementedException(); }
        public void LoadFromString(string xml) { throw new NotImplementedException(); }
        public void SaveToFile(string fileName) { throw new NotImplementedException(); }
        public string SaveToString() { throw new NotImplementedException(); }
        public void LoadFromDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }
        public IDictionary<string, object> SaveToDictionary() { throw new NotImplementedException(); }

        protected virtual void LoadNode(XmlReader reader, RWOptions rwOptions) { throw new NotImplementedException(); }
        protected virtual void SaveNodes(XmlWriter writer, RWOptions rwOptions) { throw new NotImplementedException(); }
        protected void Serialize(SerializationInfo info, StreamingContext context) { throw new NotImplementedException(); }
        protected void Deserialize(SerializationInfo info, StreamingContext context) { throw new NotImplementedException(); }
    }
}
