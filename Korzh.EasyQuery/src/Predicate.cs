using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A group of conditions joined by one linking type. The root predicate of a query is written
    /// as a "Conditions" element, nested ones as "Condition" elements of class PDCT.
    /// </summary>
    public class Predicate : Condition
    {
        public static string STypeName = "PDCT";

        private LinkType linking = LinkType.And;
        private readonly ConditionList conditions;
        private int updateCount;

        public Predicate(DataModel model) : base(model)
        {
            conditions = new ConditionList(this);
        }

        public override string TypeName { get { return STypeName; } }

        public LinkType Linking
        {
            get { return linking; }
            set
            {
                if (linking != value) {
                    linking = value;
                    Changed();
                }
            }
        }

        public string LinkingStr { get { return LinkTypeToStr(linking); } }

        public ConditionList Conditions { get { return conditions; } }

        /// <summary>True when no enabled condition with content is left in the group.</summary>
        public bool IsEmpty
        {
            get
            {
                foreach (Condition cond in conditions)
                    if (cond.HasEnabledContent)
                        return false;
                return true;
            }
        }

        /// <summary>A group goes to HAVING when one of its enabled conditions does.</summary>
        protected override bool GetIsHaving()
        {
            foreach (Condition cond in conditions)
                if (cond.Enabled && cond.IsHaving)
                    return true;
            return false;
        }

        /// <summary>The entities of the attributes that the conditions of the group (at any depth) use.</summary>
        public IEnumerable<Entity> GetUsedEntities()
        {
            foreach (Condition cond in conditions) {
                if (cond is Predicate) {
                    foreach (Entity entity in ((Predicate)cond).GetUsedEntities())
                        yield return entity;
                }
                else if (cond is SimpleCondition) {
                    foreach (EqExpression expr in ((SimpleCondition)cond).Expressions) {
                        EntityAttrExpr attrExpr = expr as EntityAttrExpr;
                        if (attrExpr != null && !attrExpr.IsParentExpr && attrExpr.Attribute != null && attrExpr.Attribute.Entity != null)
                            yield return attrExpr.Attribute.Entity;
                    }
                }
            }
        }

        /// <summary>Adds a new group with the given linking at the end of this one.</summary>
        public Predicate AddPredicate(LinkType linking)
        {
            Predicate group = Query.CreatePredicate();
            group.linking = linking;
            conditions.Add(group);
            return group;
        }

        /// <summary>Links the group by "any" under a group of "all" kind (all, not all), and by "all" otherwise.</summary>
        public void SetLinkingOppositeToParent(Predicate parent)
        {
            Linking = parent.Linking == LinkType.And || parent.Linking == LinkType.AndNot ? LinkType.Or : LinkType.And;
        }

        /// <summary>Adds a condition on the attribute with the operator at the end of the group.</summary>
        public SimpleCondition AddSimpleCondition(EntityAttr attr, Operator op)
        {
            SimpleCondition cond = Query.CreateSimpleCondition();
            cond.BaseExpr = Query.CreateEntityAttrExpr(Model, attr);
            cond.Operator = op;
            conditions.Add(cond);
            return cond;
        }

        /// <summary>Holds back change notifications until the matching EndUpdate.</summary>
        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0)
                Changed();
        }

        internal void OnConditionListChanged()
        {
            CheckIfEnabled();
            if (updateCount == 0)
                Changed();
        }

        public override void SaveToXmlWriter(XmlWriter writer)
        {
            if (IsRoot) {
                writer.WriteStartElement("Conditions");
                writer.WriteAttributeString("linking", LinkTypeToStr(linking));
                WriteSubNodesToXml(writer);
                writer.WriteEndElement();
            }
            else
                base.SaveToXmlWriter(writer);
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            writer.WriteAttributeString("linking", LinkTypeToStr(linking));
        }

        protected override void SaveNodes(XmlWriter writer)
        {
            WriteSubNodesToXml(writer);
        }

        protected void WriteSubNodesToXml(XmlWriter writer)
        {
            foreach (Condition cond in conditions)
                cond.SaveToXmlWriter(writer);
        }

        protected override void LoadAttribute(string name, string value)
        {
            if (Utils.TextEq(name, "linking"))
                linking = StrToLinkType(value);
            else
                base.LoadAttribute(name, value);
        }

        protected override void LoadNode(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "Condition")) {
                Condition cond = Create(reader.GetAttribute("class"), Model);
                cond.LoadFromXmlReader(reader);
                conditions.Add(cond);
            }
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["linking"] = LinkTypeToStr(linking);
            var list = new List<object>();
            foreach (Condition cond in conditions)
                list.Add(cond.SaveToDictionary());
            dict["conditions"] = list;
        }

        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            base.LoadFromDictionary(dict);
            linking = StrToLinkType(DictUtils.GetString(dict, "linking", "all"));
            conditions.Clear();
            foreach (IDictionary<string, object> condDict in DictUtils.GetList(dict, "conditions")) {
                Condition cond = Create(DictUtils.GetString(condDict, "typeName", null), Model);
                cond.LoadFromDictionary(condDict);
                conditions.Add(cond);
            }
        }

        /// <summary>The header of the group in a user interface, e.g. "all" of the following conditions.</summary>
        protected virtual string GetPredicateHeader()
        {
            return LinkingStr;
        }

        /// <summary>A group whose conditions are all disabled is disabled itself, and enabled again with one of them.</summary>
        protected internal virtual void CheckIfEnabled()
        {
            if (conditions.Count == 0)
                return;
            bool anyEnabled = false;
            foreach (Condition cond in conditions)
                anyEnabled |= cond.Enabled;
            if (anyEnabled != Enabled) {
                SetEnabledSilent(anyEnabled);
                if (parent != null)
                    parent.CheckIfEnabled();
            }
        }
    }
}
