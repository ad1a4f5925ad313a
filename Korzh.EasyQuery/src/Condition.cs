using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery
{
    public interface IConditionCreator
    {
        Condition Create(DataModel model);
    }

    /// <summary>
    /// A condition of a query: a simple condition or a predicate (a group of conditions).
    /// Conditions are stored under their TypeName and made again through the creator registered
    /// for that name.
    /// </summary>
    public abstract class Condition
    {
        /// <summary>How the conditions of a predicate are joined.</summary>
        public enum LinkType
        {
            And, Or, AndNot, OrNot, All = And, Any = Or, NotAll = AndNot, None = OrNot,
            Not = AndNot, NotOr = OrNot, ltAND = And, ltOR = Or, ltNOTAND = AndNot, ltNOTOR = OrNot
        }

        private class Creator : IConditionCreator
        {
            private readonly Func<DataModel, Condition> create;
            public Creator(Func<DataModel, Condition> create) { this.create = create; }
            public Condition Create(DataModel model) { return create(model); }
        }

        private static readonly Dictionary<string, IConditionCreator> creators = new Dictionary<string, IConditionCreator>(StringComparer.OrdinalIgnoreCase) {
            { "SMPL", new Creator(m => new SimpleCondition(m)) },
            { "PDCT", new Creator(m => new Predicate(m)) }
        };

        private DataModel model;
        private Query query;
        private bool enabled = true;
        internal Predicate parent;

        protected Condition(DataModel model)
        {
            this.model = model;
        }

        protected Condition(Query query)
        {
            this.query = query;
        }

        public static void RegisterType(string typeName, IConditionCreator creator)
        {
            lock (creators)
                creators[typeName] = creator;
        }

        public static Condition Create(string typeName, DataModel model)
        {
            IConditionCreator creator;
            lock (creators)
                if (typeName == null || !creators.TryGetValue(typeName, out creator))
                    throw new Query.Error("Unknown condition type: " + typeName);
            return creator.Create(model);
        }

        /// <summary>The words used for the linking types in files and in the user interface.</summary>
        public static string LinkTypeToStr(LinkType linkType)
        {
            switch (linkType) {
                case LinkType.Or: return "any";
                case LinkType.AndNot: return "not all";
                case LinkType.OrNot: return "none";
                default: return "all";
            }
        }

        public static LinkType StrToLinkType(string s)
        {
            switch ((s ?? "").ToLowerInvariant()) {
                case "all": return LinkType.And;
                case "any": return LinkType.Or;
                case "not all":
                case "notall": return LinkType.AndNot;
                case "none": return LinkType.OrNot;
            }
            return (LinkType)Enum.Parse(typeof(LinkType), s, true);
        }

        public virtual string TypeName { get { return ""; } }

        /// <summary>A disabled condition is kept in the query but left out of the generated text.</summary>
        public virtual bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled != value) {
                    enabled = value;
                    if (parent != null)
                        parent.CheckIfEnabled();
                    Changed();
                }
            }
        }

        internal void SetEnabledSilent(bool value)
        {
            enabled = value;
        }

        public DataModel Model { get { return model ?? (Query != null ? Query.Model : null); } }

        public Query Query
        {
            get { return query ?? (parent != null ? parent.Query : null); }
            internal set { query = value; }
        }

        public Predicate Parent { get { return parent; } }

        /// <summary>The number of the condition in the tree, e.g. "2.1" for the first condition of the second one.</summary>
        public string FullNum
        {
            get
            {
                if (parent == null)
                    return "";
                string num = (parent.Conditions.IndexOf(this) + 1).ToString();
                string parentNum = parent.FullNum;
                return parentNum == "" ? num : parentNum + "." + num;
            }
        }

        /// <summary>True when the condition goes to HAVING (it tests an aggregate).</summary>
        public bool IsHaving { get { return GetIsHaving(); } }

        /// <summary>True when the condition is enabled and, for a group, holds an enabled condition with content.</summary>
        public bool HasEnabledContent { get { return Enabled && !(this is Predicate && ((Predicate)this).IsEmpty); } }

        protected abstract bool GetIsHaving();

        /// <summary>True when the condition is written into the ON part of a join and not into WHERE.</summary>
        public bool IsInJoin { get; set; }

        /// <summary>True when the condition's values are passed as query parameters.</summary>
        public bool IsParameterized { get; set; }

        protected bool IsRoot { get { return Query != null && Query.Root == this; } }

        /// <summary>Tells the query that the condition changed.</summary>
        public void Changed()
        {
            Query q = Query;
            if (q != null)
                q.OnConditionsChanged(this);
        }

        /// <summary>Moves the condition one place up (or down) in its group; the first (last) one stays.</summary>
        public void MoveUp()
        {
            MoveBy(-1);
        }

        public void MoveDown()
        {
            MoveBy(1);
        }

        private void MoveBy(int delta)
        {
            Predicate owner = parent;
            int index = owner != null ? owner.Conditions.IndexOf(this) + delta : -1;
            if (index < 0 || index >= owner.Conditions.Count)
                return;
            owner.BeginUpdate();
            owner.Conditions.Remove(this);
            owner.Conditions.Insert(index, this);
            owner.EndUpdate();
        }

        /// <summary>Moves the condition out of its group into the group's parent, right after the group.</summary>
        public void MoveToHigherLevel()
        {
            Predicate group = parent;
            if (group == null || group.Parent == null)
                return;
            Predicate target = group.Parent;
            target.BeginUpdate();
            group.Conditions.Remove(this);
            target.Conditions.Insert(target.Conditions.IndexOf(group) + 1, this);
            target.EndUpdate();
        }

        /// <summary>Puts a copy of the condition right after it in its group.</summary>
        public void Duplicate()
        {
            if (parent == null)
                return;
            Condition copy = Create(TypeName, Model);
            copy.LoadFromDictionary(SaveToDictionary());
            parent.Conditions.Insert(parent.Conditions.IndexOf(this) + 1, copy);
        }

        /// <summary>Replaces the condition in its group by a new group (linked opposite to the old one) that holds it.</summary>
        public void ConvertToPredicate()
        {
            Predicate owner = parent;
            if (owner == null)
                return;
            Predicate group = Query.CreatePredicate();
            group.SetLinkingOppositeToParent(owner);
            owner.BeginUpdate();
            owner.Conditions[owner.Conditions.IndexOf(this)] = group;
            group.Conditions.Add(this);
            owner.EndUpdate();
        }

        public virtual void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Condition");
            writer.WriteAttributeString("class", TypeName);
            SaveAttributes(writer);
            SaveNodes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("enabled", enabled.ToString());
            writer.WriteAttributeString("inJoin", IsInJoin.ToString());
            writer.WriteAttributeString("param", IsParameterized.ToString());
        }

        protected abstract void SaveNodes(XmlWriter writer);

        /// <summary>Reads the condition element the reader is on; leaves the reader on its end tag.</summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
                LoadAttribute(reader.Name, reader.Value);
            reader.MoveToElement();
            Utils.ReadChildren(reader, delegate { LoadNode(reader); });
        }

        protected virtual void LoadAttribute(string name, string value)
        {
            if (Utils.TextEq(name, "enabled"))
                enabled = bool.Parse(value);
            else if (Utils.TextEq(name, "inJoin"))
                IsInJoin = bool.Parse(value);
            else if (Utils.TextEq(name, "param"))
                IsParameterized = bool.Parse(value);
        }

        protected abstract void LoadNode(XmlReader reader);

        public IDictionary<string, object> SaveToDictionary()
        {
            var dict = new Dictionary<string, object>();
            dict["typeName"] = TypeName;
            dict["enabled"] = enabled;
            dict["inJoin"] = IsInJoin;
            dict["param"] = IsParameterized;
            SaveToDictionaryCore(dict);
            return dict;
        }

        protected abstract void SaveToDictionaryCore(IDictionary<string, object> dict);

        /// <summary>Takes what SaveToDictionary gives, or the same after a trip through JSON (bools, numbers or strings, ArrayList).</summary>
        public virtual void LoadFromDictionary(IDictionary<string, object> dict)
        {
            enabled = DictUtils.GetBool(dict, "enabled", true);
            IsInJoin = DictUtils.GetBool(dict, "inJoin", false);
            IsParameterized = DictUtils.GetBool(dict, "param", false);
        }
    }

    public class ConditionList : Collection<Condition>
    {
        private readonly Predicate owner;

        public ConditionList() { }

        public ConditionList(Predicate owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Condition item)
        {
            base.InsertItem(index, item);
            item.parent = owner;
            if (owner != null)
                owner.OnConditionListChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].parent = null;
            base.RemoveItem(index);
            if (owner != null)
                owner.OnConditionListChanged();
        }

        protected override void SetItem(int index, Condition item)
        {
            this[index].parent = null;
            base.SetItem(index, item);
            item.parent = owner;
            if (owner != null)
                owner.OnConditionListChanged();
        }

        protected override void ClearItems()
        {
            foreach (Condition cond in this)
                cond.parent = null;
            base.ClearItems();
            if (owner != null)
                owner.OnConditionListChanged();
        }
    }
}
