/*
 * Defines the database version of a condition group and the creator that builds it from a model
 * during loading. The group collects the tables used by its child conditions, each cast to
 * IDbCondition. When it is the root, it saves itself as a top-level Conditions element carrying
 * its linking.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Silverlight.Db
{
    internal class DbPredicateCreator : IConditionCreator
    {
        #region IConditionCreator Members
        public Condition Create(DataModel model)
        {
            return new DbPredicate(model);
        }
        #endregion
    }

    public class DbPredicate : Predicate, IDbCondition
    {
        /// <summary>
        /// A disabled group returns at once, so none of its children add tables. The foreach cast
        /// throws if a child condition does not implement IDbCondition.
        /// </summary>
        public void GetUsedTables(TableList usedTables)
        {
            if (!Enabled) return;
            foreach (IDbCondition condition in Conditions)
            {
                condition.GetUsedTables(usedTables);
            }
        }

        public DbPredicate(DataModel model) : base(model) { }
        #region Static and overrides
        public static string STypeName
        {
            get { return "PDCT"; }
        }

        public override string TypeName
        {
            get { return STypeName; }
        }

        public override void SaveToXmlWriter(XmlWriter writer)
        {
            // Only the root writes a Conditions element with a linking attribute plus its
            // sub-nodes; nested groups use the base writer.
            if (IsRoot)
            {
                writer.WriteStartElement("Conditions");
                writer.WriteAttributeString("linking", LinkTypeToStr(Linking));
                WriteSubNodesToXml(writer);
                writer.WriteEndElement();
            }
            else
            {
                base.SaveToXmlWriter(writer);
            }
        }


        #endregion
    }
}
