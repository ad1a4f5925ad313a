/*
 * Small shapes for JSON replies: ListItem holds an id/text pair, and its lowercase property names
 * give lowercase JSON keys. JsObj is a dictionary that can start with one entry.
 */
using System.Collections.Generic;

namespace Korzh.EasyQuery.Mvc
{
    public class ListItem
    {
        public string id { get; set; }
        public string text { get; set; }

        public ListItem(string id, string text)
        {
            this.id = id;
            this.text = text;
        }

        public ListItem(string idAndText) : this(idAndText, idAndText) {
        }
    }

    public class JsObj : Dictionary<string, object>
    {
        public JsObj(string firstKey, object firstValue) {
            Add(firstKey, firstValue);
        }
        public JsObj() { }
    }
}
