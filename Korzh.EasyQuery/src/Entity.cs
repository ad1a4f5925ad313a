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

        /// <summary>The name of the table the entity stands for, where one is known.</summary>
        public string TableName { get; set; }

        public bool UseInConditions { get; set; } = true;

        public bool UseInResult { get; set; } = true;

        public bool UseInSorting { get; set; } = true;

        public ObjectInfo ObjInfo { get; } = new ObjectInfo();

        /// <summary>The entity that holds this one (null for the root).</summary>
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

        /// <summary>Finds an attribute by ID (or caption) in this entity, then in its sub-entities.</summary>
        public virtual EntityAttr FindAttribute(EntityAttrProp what, string value)
        {
            foreach (EntityAttr attr in Attributes)
                if (what == EntityAttrProp.Caption ? attr.Caption == value : attr.ID == value)
                    return attr;
            foreach (Entity sub in SubEntities)
            {
                EntityAttr attr = sub.FindAttribute(what, value);
                if (attr != null) return attr;
            }
            return null;
        }

        /// <summary>Finds an entity by name among the sub-entities, searching the whole sub-tree.</summary>
        public Entity FindSubEntity(string name)
        {
            foreach (Entity sub in SubEntities)
            {
                if (sub.Name == name) return sub;
                Entity found = sub.FindSubEntity(name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The first attribute of the entity, else the first one of its sub-entities (depth first); null when there is none.</summary>
        public EntityAttr GetFirstLeaf()
        {
            if (Attributes.Count > 0) return Attributes[0];
            foreach (Entity sub in SubEntities)
            {
                EntityAttr leaf = sub.GetFirstLeaf();
                if (leaf != null) return leaf;
            }
            return null;
        }

        #region XML
        /// <summary>Reads one entity element: its attributes, then its child nodes through LoadNodes.</summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name, "name"))
                    Name = reader.Value;
                else if (Utils.TextEq(reader.Name, "desc"))
                    Description = reader.Value;
                else if (Utils.TextEq(reader.Name, "table"))
                    TableName = reader.Value;
                else if (Utils.TextEq(reader.Name, "uic"))
                    UseInConditions = bool.Parse(reader.Value);
                else if (Utils.TextEq(reader.Name, "uir"))
                    UseInResult = bool.Parse(reader.Value);
                else if (Utils.TextEq(reader.Name, "uis"))
                    UseInSorting = bool.Parse(reader.Value);
            }
            reader.MoveToElement();
            LoadNodes(reader);
        }

        /// <summary>Reads the sub-entities and attributes up to the entity's end tag.</summary>
        protected virtual void LoadNodes(XmlReader reader)
        {
            Utils.ReadChildren(reader, delegate {
                if (Utils.TextEq(reader.Name, "Entity"))
                {
                    Entity sub = Model.CreateEntity();
                    SubEntities.Add(sub);
                    sub.LoadFromXmlReader(reader);
                }
                else if (Utils.TextEq(reader.Name, "Attribute"))
                {
                    EntityAttr attr = Model.CreateEntityAttr();
                    Attributes.Add(attr);
                    attr.LoadFromXmlReader(reader);
                }
            });
        }

        public void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            writer.WriteStartElement(tagName);
            writer.WriteAttributeString("name", Name);
            if (!string.IsNullOrEmpty(Description))
                writer.WriteAttributeString("desc", Description);
            if (!string.IsNullOrEmpty(TableName))
                writer.WriteAttributeString("table", TableName);
            writer.WriteAttributeString("uic", UseInConditions.ToString());
            writer.WriteAttributeString("uir", UseInResult.ToString());
            writer.WriteAttributeString("uis", UseInSorting.ToString());
            foreach (Entity sub in SubEntities)
                sub.SaveToXmlWriter(writer, "Entity");
            foreach (EntityAttr attr in Attributes)
                attr.SaveToXmlWriter(writer);
            writer.WriteEndElement();
        }
        #endregion

        public IDictionary<string, object> SaveToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("name", Name);
            dict.Add("desc", Description);
            dict.Add("uic", UseInConditions);
            dict.Add("uir", UseInResult);
            dict.Add("uis", UseInSorting);
            List<object> subs = new List<object>();
            foreach (Entity sub in SubEntities)
                subs.Add(sub.SaveToDictionary());
            dict.Add("subEntities", subs);
            List<object> attrs = new List<object>();
            foreach (EntityAttr attr in Attributes)
            {
                Dictionary<string, object> attrDict = new Dictionary<string, object>();
                attr.SaveToDictionary(attrDict);
                attrs.Add(attrDict);
            }
            dict.Add("attributes", attrs);
            return dict;
        }
    }

    /// <summary>The sub-entities of an entity; adding one sets its parent and tells the model.</summary>
    public class EntityList : Collection<Entity>
    {
        private Entity owner;

        internal EntityList(Entity owner) { this.owner = owner; }

        protected override void InsertItem(int index, Entity item)
        {
            base.InsertItem(index, item);
            if (owner != null)
            {
                item.Parent = owner;
                if (owner.Model != null) owner.Model.NotifyModelChanged();
            }
        }
    }
}
