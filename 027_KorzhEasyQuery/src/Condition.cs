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
    /// </summary>
    public abstract class Condition
    {
        /// <summary>How the conditions of a predicate are joined.</summary>
        public enum LinkType
        {
            And, Or, AndNot, OrNot,
            Not = AndNot, NotOr = OrNot, ltAND = And, ltOR = Or, ltNOTAND = AndNot, ltNOTOR = OrNot
        }

        public static void RegisterType(string typeName, IConditionCreator creator) { throw new NotImplementedException(); }

        public static string LinkTypeToStr(LinkType linkType) { throw new NotImplementedException(); }

        public static LinkType StrToLinkType(string s) { throw new NotImplementedException(); }

        public virtual string TypeName { get { throw new NotImplementedException(); } }

        public virtual bool Enabled { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public DataModel Model { get { throw new NotImplementedException(); } }

        public Query Query { get { throw new NotImplementedException(); } }

        public bool IsHaving { get { throw new NotImplementedException(); } }

        public bool IsInJoin { get { throw new NotImplementedException(); } }

        public bool IsParameterized { get { throw new NotImplementedException(); } }

        protected bool IsRoot { get { throw new NotImplementedException(); } }

        public virtual void SaveToXmlWriter(XmlWriter writer) { throw new NotImplementedException(); }
    }

    public class ConditionList : Collection<Condition>
    {
    }
}
