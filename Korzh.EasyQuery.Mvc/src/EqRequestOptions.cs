/*
 * Request settings read from a deserialized JSON dictionary, plus the list request shape that
 * GetList binds.
 */
using System.Collections.Generic;

namespace Korzh.EasyQuery.Mvc
{
    public class EqRequestOptions
    {
        public int ResultFormat { get; set; }

        public bool ReturnStatement { get; set; }

        public EqRequestOptions() {
            ResultFormat = 0;
            ReturnStatement = true;
        }

        /// <summary>
        /// Keys must match exactly, and unknown keys are skipped; a null dictionary keeps the
        /// defaults. Values go through ToString and then Parse, so a JSON true becomes "True" and
        /// parses, while a non-numeric resultFormat throws FormatException.
        /// </summary>
        public void LoadFromDictionary(IDictionary<string, object> dict) {
            if (dict != null) {
                foreach (var item in dict) {
                    switch (item.Key) {
                        case "resultFormat": ResultFormat = int.Parse(item.Value.ToString()); break;
                        case "returnStatement": ReturnStatement = bool.Parse(item.Value.ToString()); break;
                    }
                }
            }
        }
    }

    public class ListRequestOptions
    {
        public string listName { get; set;}
        public string sql { get; set; }
    }
}
