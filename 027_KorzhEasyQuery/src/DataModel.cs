using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// The data model: a tree of entities with their attributes, the operators the attributes can
    /// be compared with, the aggregate functions and the value editors. DbModel extends it with
    /// tables, links and connection parameters.
    /// </summary>
    [Serializable]
    public partial class DataModel : ISerializable
    {
        /// <summary>Error raised while loading or checking a model.</summary>
        public class Error : Exception
        {
            public Error(string message) : base(message) { }
        }

        /// <summary>Which parts of a model file are read or written.</summary>
        [Flags]
        public enum RWOptions
        {
            None = 0,
            ROOptCon = 1,
            ROOptTables = 2,
            All = ROOptCon | ROOptTables
        }

        public const string CommonOperatorGroup = "Common";

        protected Entity entityRoot;

        public DataModel()
        {
            entityRoot = CreateRootEntity();
        }

        public Entity EntityRoot
        {
            get { return entityRoot; }
        }

        public string ID { get; set; }

        public int FormatVersion { get; set; }

        public object ContextObject { get; set; }

        public virtual Entity CreateRootEntity() { return new Entity(this); }

        public virtual Entity CreateEntity() { return new Entity(); }

        public virtual EntityAttr CreateEntityAttr() { return new EntityAttr(); }

        public virtual Operator CreateOperator() { return new Operator(this); }

        public virtual Operator CreateOperator(string id, string caption, string expr, string displayFormat)
        {
            return new Operator(this, id, caption, expr, displayFormat);
        }

        public virtual Operator CreateNullOperator() { throw new NotImplementedException(); }

        protected virtual EntityAttr CreateNullAttribute() { throw new NotImplementedException(); }

        public virtual EntityAttr GetDefaultUICAttribute() { throw new NotImplementedException(); }

        public virtual void AssignEntityAttrID(EntityAttr attr) { throw new NotImplementedException(); }

        protected int GetNextEntityAttrID() { throw new NotImplementedException(); }

        public TextResourceList Texts { get; } = new TextResourceList();

        public OperatorList Operators { get; } = new OperatorList();

        public AggrFunctionList AggrFunctions { get; } = new AggrFunctionList();

        public ValueEditorList Editors { get; } = new ValueEditorList();

        public bool IsEmpty { get { return entityRoot.IsEmpty; } }

        public virtual void Clear() { throw new NotImplementedException(); }

        public void AddDefaultOperators() { throw new NotImplementedException(); }

        protected void AddUpdateOperator(string id, string caption, string expr, string displayFormat, DataKind kind, string group)
        {
            throw new NotImplementedException();
        }

        #region progress
        public event EventHandler ProgressChanged;

        protected void SetProgressMinMax(int min, int max) { throw new NotImplementedException(); }

        protected void SetProgress(int value) { throw new NotImplementedException(); }
        #endregion

        #region load and save
        public void LoadFromFile(string fileName) { throw new NotImplementedException(); }

        public void LoadFromString(string xml) { throw new NotImplementedException(); }

        public void LoadFromXmlReader(XmlReader reader, RWOptions options) { throw new NotImplementedException(); }

        public void SaveToFile(string fileName) { throw new NotImplementedException(); }

        public string SaveToString() { throw new NotImplementedException(); }

        public void SaveToXmlWriter(XmlWriter writer, RWOptions options) { throw new NotImplementedException(); }

        public IDictionary<string, object> SaveToDictionary() { throw new NotImplementedException(); }

        protected virtual void InitModelLoading() { }

        protected virtual void LoadOneModelAtrributeFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        protected virtual void LoadNode(XmlReader reader, RWOptions rwOptions) { throw new NotImplementedException(); }

        protected virtual void OnModelLoaded() { }

        protected virtual void OnModelChanged() { }

        protected virtual void SaveAttributes(XmlWriter writer, RWOptions options) { throw new NotImplementedException(); }

        protected virtual void SaveNodes(XmlWriter writer, RWOptions options) { throw new NotImplementedException(); }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) { throw new NotImplementedException(); }

        protected void Deserialize(SerializationInfo info, StreamingContext context) { throw new NotImplementedException(); }
        #endregion
    }
}
