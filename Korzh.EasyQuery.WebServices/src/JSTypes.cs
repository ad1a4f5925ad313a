/*
 * Defines the small data shapes exchanged with the JavaScript client: id/text list items, a
 * string-keyed dictionary, query execution options and list request options. It also adds JSON
 * conversion helpers built on JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Korzh.EasyQuery.WebServices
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

        /// <summary>
        /// Uses one string as both id and text. For example, "Red" gives id Red and text Red.
        /// </summary>
        public ListItem(string idAndText)
        : this(idAndText, idAndText)
        { }
    }

    public class JsObj : Dictionary<string, Object>
    {
        /// <summary>
        /// Creates the dictionary already holding one entry, which builds a single-key JSON object
        /// in one call.
        /// </summary>
        public JsObj(string firstKey, Object firstValue)
            : base()
        {
            Add(firstKey, firstValue);
        }

        public JsObj()
            : base()
        {        
        }
    }

    public class EqRequestOptions
    {
        public int ResultFormat { get; set; }
        public bool ReturnStatement { get; set; }
        /// <summary>
        /// These defaults stay in place when LoadFromDictionary is not called, is given null, or
        /// finds no matching key.
        /// </summary>
        public EqRequestOptions()
        {
            ResultFormat = 0;
            ReturnStatement = true;
        }

        public void LoadFromDictionary(IDictionary<string, object> dict)
        {
            if (dict != null)
            {
                // Unknown keys are skipped. Values go through ToString before parsing, so a JSON
                // true arrives as a bool, becomes "True" and parses, and both 2 and "2" set
                // ResultFormat to 2. A non-numeric or non-boolean value throws FormatException.
                foreach (var item in dict)
                {
                    if (item.Key == "resultFormat")
                    {
                        this.ResultFormat = int.Parse(item.Value.ToString());
                    }
                    else if (item.Key == "returnStatement")
                    {
                        this.ReturnStatement = bool.Parse(item.Value.ToString());
                    }
                }
            }
        }
    }

    public class ListRequestOptions
    {
        public String listName { get; set; }
        public String sql { get; set; }

        public ListRequestOptions(String listName, String sql)
        {
            this.listName = listName;
            this.sql = sql;
        }
    }

    public static class Extensions
    {
        public static string ToJson(this IDictionary<string, object> data)
        {
            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Parses JSON text into string-keyed values. ExecuteQuery passes the result to
        /// Query.LoadFromDictionary.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this string json)
        {
            return new JavaScriptSerializer().Deserialize<IDictionary<string, object>>(json);
        }
    }
}
