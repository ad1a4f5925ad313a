using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A group of conditions joined by one linking type.
    /// </summary>
    public class Predicate : Condition
    {
        public static string STypeName = "PDCT";

        public Predicate(DataModel model) { throw new NotImplementedException(); }

        public LinkType Linking { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public string LinkingStr { get { throw new NotImplementedException(); } }

        public ConditionList Conditions { get { throw new NotImplementedException(); } }

        public bool IsEmpty { get { throw new NotImplementedException(); } }

        public IEnumerable<Entity> GetUsedEntities() { throw new NotImplementedException(); }

        public void BeginUpdate() { throw new NotImplementedException(); }

        public void EndUpdate() { throw new NotImplementedException(); }

        protected void WriteSubNodesToXml(XmlWriter writer) { throw new NotImplementedException(); }

        protected virtual string GetPredicateHeader() { throw new NotImplementedException(); }

        protected internal virtual void CheckIfEnabled() { throw new NotImplementedException(); }
    }
}
