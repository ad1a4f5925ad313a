/*
 * Fills an observable list of value and text pairs from an XML string in which each child of the
 * root element holds a value and an optional display text.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Korzh.EasyQuery.WpfControls
{
    public class ValueItemList: ObservableCollection<ValueItem>
    {
        public void LoadFromXml(string xml) {
           this.Clear();
           if (!String.IsNullOrEmpty(xml))
           { 
               XmlDocument doc = new XmlDocument();
               doc.XmlResolver = null;
               doc.LoadXml(xml);

               string text = null; string fvalue = null;

               foreach (XmlNode node in doc.DocumentElement.ChildNodes)
               {
                   // A node with no children is skipped, and a node with only one child uses its
                   // value as the text too.
                   if (node.ChildNodes.Count > 0) {
                       fvalue = node.ChildNodes[0].InnerText;
                       if (node.ChildNodes.Count > 1)
                           text = node.ChildNodes[1].InnerText;
                       else text = fvalue;
                       
                       Add(text, fvalue);
                   }                   
               }
           }
           else {
               // Null or empty input still leaves one entry, with an empty value.
               Add("(empty)", "");
           }
        }

        public ValueItem Add(string text, string fvalue) { 
            // The ValueItem constructor takes the value first and the text second.
            var item = new ValueItem(fvalue, text);
            Add(item);
            return item;
        }
    }
}
