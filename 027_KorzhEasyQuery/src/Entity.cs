using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A node of the model's entity tree: holds attributes and sub-entities.
    /// </summary>
    public class Entity
    {
        private DataModel model;

        public Entity()
        {
            Attributes = new EntityAttrList(this);
            SubEntities = new EntityList(this);
        }

        internal Entity(DataModel model) : this()
        {
            this.model = model;
        }

        public string Name { get; set; } = "";

        public string Description { get; set; } = "";

        public string TableName { get; set; }

        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        public ObjectInfo ObjInfo { get; } = new ObjectInfo();

        public Entity Parent { get; internal set; }

        public EntityAttrList Attributes { get; private set; }

        public EntityList SubEntities { get; private set; }

        /// <summary>The model of the tree: the root knows it, the others ask their parent.</summary>
        public virtual DataModel Model
        {
            get { return model ?? (Parent != null ? Parent.Model : null); }
        }

        /// <summary>True when the entity has no attributes and no non-empty sub-entities.</summary>
        public bool IsEmpty
        {
            get
            {
                if (Attributes.Count > 0) return false;
                foreach (Entity ent in SubEntities)
                    if (!ent.IsEmpty) return false;
                return true;
            }
        }

        public virtual EntityAttr FindAttribute(EntityAttrProp what, string value) { throw new NotImplementedException(); }

        public Entity FindSubEntity(string name) { throw new NotImplementedException(); }

        public void LoadFromXmlReader(XmlReader reader) { throw new NotImplementedException(); }

        protected virtual void LoadNodes(XmlReader reader) { throw new NotImplementedException(); }
    }

    public class EntityList : Collection<Entity>
    {
        private Entity owner;

        public EntityList() { }

        internal EntityList(Entity owner) { this.owner = owner; }

        protected override void InsertItem(int index, Entity item)
        {
            base.InsertItem(index, item);
            if (owner != null) item.Parent = owner;
        }
    }
}
