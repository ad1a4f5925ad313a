using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// An attribute of an entity: a column or a calculated expression that a query can show,
    /// filter and sort by.
    /// </summary>
    public class EntityAttr
    {
        protected EntAttrKind kind = EntAttrKind.Data;
        private string expr = "";

        public EntityAttr() { }

        public string ID { get; set; } = "";

        public string Caption { get; set; } = "";

        public string Description { get; set; } = "";

        public string Expr
        {
            get { return expr; }
            set
            {
                expr = value;
                if (kind == EntAttrKind.Virtual) ProcessVirtualExpr();
            }
        }

        public DataType DataType { get; set; } = DataType.Unknown;

        public long Size { get; set; }

        public EntAttrKind Kind { get { return kind; } }

        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        public ObjectInfo ObjInfo { get; } = new ObjectInfo();

        public ValueEditor DefaultEditor { get; set; }

        public OperatorList Operations { get; } = new OperatorList();

        public EntityAttr LookupAttr { get; set; }

        /// <summary>The entity that holds the attribute.</summary>
        public Entity Entity { get; internal set; }

        public DataModel Model
        {
            get { return Entity != null ? Entity.Model : null; }
        }

        public void FillOperatorsWithDefaults(DataModel model) { throw new NotImplementedException(); }

        public virtual bool HasParams() { throw new NotImplementedException(); }

        public virtual void OnModelAssignment() { }

        protected virtual void ProcessVirtualExpr() { }

        protected virtual string GetDataAttrFullExpr() { throw new NotImplementedException(); }

        public virtual void CopyFrom(EntityAttr attr) { throw new NotImplementedException(); }

        public virtual void SaveToDictionary(IDictionary<string, object> dict) { throw new NotImplementedException(); }

        public void LoadFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        protected virtual void LoadAttribute(string name, string value) { throw new NotImplementedException(); }

        protected virtual void LoadNodes(XmlReader reader) { throw new NotImplementedException(); }

        protected virtual void SaveXmlAttributes(XmlWriter writer) { throw new NotImplementedException(); }
    }

    public class EntityAttrList : Collection<EntityAttr>
    {
        private Entity owner;

        public EntityAttrList() { }

        internal EntityAttrList(Entity owner) { this.owner = owner; }

        protected override void InsertItem(int index, EntityAttr item)
        {
            base.InsertItem(index, item);
            if (owner != null)
            {
                item.Entity = owner;
                if (owner.Model != null) item.OnModelAssignment();
            }
        }
    }
}
