/*
 * Plain data types passed through the query services. ListItem builds a tree of id and text nodes
 * through its items, QueryListItem describes a stored query, and JsObj is a string-keyed bag of
 * values. EqRequestOptions and ExportOptions fill themselves from string-keyed dictionaries, read
 * only the keys they recognize, and leave all other state at its current values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Korzh.EasyQuery.Services
{
    public class ListItem 
    {
        public string id {
            get;
            set;
        }

        public string text {
            get;
            set;
        }

        public IEnumerable<ListItem> items {
            get;
            set;
        }

        public ListItem(string id, string text, IEnumerable<ListItem> items) {
            this.id = id;
            this.text = text;
            this.items = items;
        }

        public ListItem(string id, string text) : this(id, text, null) {}

        /// <summary>
        /// Chains through the two-argument constructor, so id and text get the same value and items
        /// is null.
        /// </summary>
        public ListItem(string idAndText) : this(idAndText, idAndText) { }

    }

    public class QueryListItem 
    {
        public string id {
            get;
            set;
        }

        public string name {
            get;
            set;
        }

        /// <summary>
        /// A read-only alias with no setter that always returns the current name.
        /// </summary>
        [Obsolete("Use 'name' property instead")]
        public string text {
            get { return name; }
        }

        public string description {
            get;
            set;
        }

        public QueryListItem(string id, string name) {
            this.id = id;
            this.name = name;
        }
    }

    public class JsObj : Dictionary<string, object> 
    {
        /// <summary>
        /// Dictionary.Add throws if firstKey is null.
        /// </summary>
        public JsObj(string firstKey, object firstValue ) {
            this.Add(firstKey, firstValue);
        }

        public JsObj() { }
    }

    public class EqRequestOptions 
    {
        public int ResultFormat  { get; set; }

        public bool ReturnStatement { get; set; }

        /// <summary>
        /// These defaults stay in place for any key that LoadFromDictionary does not find.
        /// </summary>
        public EqRequestOptions() {
            ResultFormat = 0;
            ReturnStatement = true;
        }

        public void LoadFromDictionary(IDictionary<string, object> dict) {
            if (dict != null) {
                foreach(var item in dict) {
                    // Keys match case-sensitively, and each value goes through ToString, so both
                    // the string "2" and a boxed int 2 give 2. A value that does not parse makes
                    // int.Parse or bool.Parse throw, and any field already set by an earlier entry
                    // keeps its new value.
                    if (item.Key == "resultFormat") ResultFormat = int.Parse(item.Value.ToString());
                    else if (item.Key == "returnStatement") ReturnStatement = bool.Parse(item.Value.ToString());
                }
            }
        }

    }

    public class ListRequestOptions
    {
        public string modelId { get; set; }

        public string modelName { get; set; }

        public string editorId { get; set; }

        public string listName { get; set; }

        public string sql { get; set; }
    }

    public class ExportOptions
    {
        public string ExportType { get; set; }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public void LoadFromDictionary(IDictionary<string, object> dict)
        {
            if (dict != null)
            {
                foreach (var item in dict)
                {
                    // Only these two keys are read, so ContentType is never set here.
                    if (item.Key == "exportType") ExportType = item.Value.ToString();
                    else if (item.Key == "fileName") FileName = item.Value.ToString();
                }
            }
        }
    }

}
