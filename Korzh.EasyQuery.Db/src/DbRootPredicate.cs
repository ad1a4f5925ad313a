/*
 * Writes the root predicate to XML as a Conditions element with a linking attribute, then its
 * sub-nodes inside it.
 */
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    public class DbRootPredicate : DbPredicate
    {
        public override void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement("Conditions");

            writer.WriteAttributeString("linking", LinkTypeToStr(Linking));

            WriteSubNodesToXml(writer);

            // Closing only after the sub-nodes are written keeps them nested inside Conditions.
            writer.WriteEndElement();
        }

        public DbRootPredicate(DataModel model) : base(model) { }


    }
}
