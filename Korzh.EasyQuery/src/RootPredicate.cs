using System;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Class for represinting the root node for a tree of query conditions...
    /// </summary>
    public class RootPredicate : Predicate
    {
        /// <summary>
        /// Instantiates an RootPredicate with an associated EQDataModel
        /// </summary>
        /// <param name="model">EQDataModel</param>
        public RootPredicate(DataModel model) : base(model)
        {
        }

        /// <summary>
        /// Saves a tree of conditions to the XmlTextWriter passed in as a paramater.
        /// </summary>
        /// <param name="writer">XmlTextWriter to save into.</param>
        public override void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Conditions");
            // The linking type is written as an attribute, so it goes before the child conditions
            // are written.
            writer.WriteAttributeString("linking", Condition.LinkTypeToStr(Linking));
            WriteSubNodesToXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The root has no header text of its own.
        /// </summary>
        protected override string GetPredicateHeader()
        {
            return "";
        }
 
        /// <summary>
        /// The root is always enabled, so the setter ignores any value and the getter never returns
        /// false.
        /// </summary>
        public override bool Enabled 
        { 
            get 
            { 
                return true; 
            }
            set
            {}
        }

        /// <summary>
        /// Left empty so the base class cannot change the enabled state of the root.
        /// </summary>
        protected internal override void CheckIfEnabled()
        {}
    }  

}
