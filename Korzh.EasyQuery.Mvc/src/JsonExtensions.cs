/*
 * Converts between JSON text and string-keyed dictionaries with JavaScriptSerializer, and builds
 * ListViewOptions from such JSON.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;


namespace Korzh.EasyQuery.Mvc
{
    public static class JsonExtensions
    {
        public static string ToJson(this IDictionary<string, object> data)
        {
            return new JavaScriptSerializer().Serialize(data);
        }

        public static IDictionary<string, object> ToDictionary(this string json)
        {
            // Null input returns null without calling the serializer, and ToListViewOptions relies
            // on that to keep its defaults.
            if (json != null)
                return new JavaScriptSerializer().Deserialize<IDictionary<string, object>>(json);

            return null;
        }

        public static ListViewOptions ToListViewOptions(this string json)
        {
            var options = new ListViewOptions();
            var dict = ToDictionary(json);
            if (dict == null)
                return options;

            object value;
            // A missing key falls back to page 1 or an empty sort; a present page value must
            // deserialize as an int, or the unboxing cast throws.
            options.PageIndex = dict.TryGetValue("page", out value) ? (int)value : 1;
            options.SortBy = dict.TryGetValue("sortby", out value) ? (string)value : "";
            return options;
        }
    }
}
