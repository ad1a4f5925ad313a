/*
 * An observable list of value/text pairs that can be refilled from an XML string of TABLE records.
 * Loading clears the list, adds one item per TABLE element and then raises a property-change
 * notice for Items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Xml;

namespace Korzh.EasyQuery.SilverlightControls {
    public class ValueItemList : ObservableCollection<ValueItem> {

        public ValueItemList() { }

        public ValueItemList(IEnumerable<ValueItem> items) : base(items) { }
        
        /// <summary>
        /// Each TABLE element gives one item. Its first child element's content becomes the value,
        /// and also the text if nothing else follows; the second child's content becomes the text,
        /// and any further children are skipped. For example,
        /// &lt;TABLE&gt;&lt;ID&gt;5&lt;/ID&gt;&lt;NAME&gt;Five&lt;/NAME&gt;&lt;/TABLE&gt; adds
        /// value 5 with text Five. Null or empty input yields a single "(empty)" item with an empty
        /// value.
        /// </summary>
        public void LoadFromXml(string xml) {
            Clear();
            if (!String.IsNullOrEmpty(xml)) {
                XmlReader reader = XmlReader.Create(new StringReader(xml));
                string value = "";
                string itemText = "";
                while (reader.Read()) {
                    // Element names are compared case-insensitively, so "table" or "Table" also
                    // count.
                    if (String.Compare(reader.Name, "TABLE", StringComparison.InvariantCultureIgnoreCase) == 0) {
                        int key = 0;
                        // The subtree reader walks only this record. Non-element nodes and extra
                        // children are consumed with Read, so the loop keeps advancing.
                        XmlReader subReader = reader.ReadSubtree();
                        subReader.ReadStartElement();
                        while (!subReader.EOF) {
                            if (subReader.NodeType == XmlNodeType.Element) {
                                key++;
                                if (key == 1) {
                                    value = subReader.ReadElementContentAsString();
                                    itemText = value;
                                }
                                else if (key == 2) {
                                    itemText = subReader.ReadElementContentAsString();
                                }
                                else {
                                    subReader.Read();
                                }
                            } else {
                                subReader.Read();
                            }
                        }
                        Add(itemText, value);
                    }
                }
            } else {
                Add("(empty)", "");
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Items"));
        }

        /// <summary>
        /// Takes text first and value second, while the ValueItem constructor takes value first and
        /// text second.
        /// </summary>
        public ValueItem Add(string text, string fvalue) {
            var newItem = new ValueItem(fvalue, text);
            Add(newItem);
            return newItem;
        }
    }
} 
