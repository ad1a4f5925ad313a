/*
 * Adds XElement lookups that match child elements by local name alone, ignoring the XML namespace;
 * the single-element form returns the first match or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Korzh.EasyQuery.Db
{
    public static class Extensions
	{
		public static XElement ElementLocal(this XElement element, string name)
		{
			return element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
		}

		public static IEnumerable<XElement> ElementsLocal(this XElement element, string name)
		{
			return element.Elements().Where(e => e.Name.LocalName == name);
		}
    }

  
}
