/*
 * Converts between JSON text and string-keyed dictionaries in both directions, each call using a
 * new JavaScriptSerializer.
 */
using System.Collections.Generic;
                   

namespace Korzh.EasyQuery
{
    public static class Extensions
    {
        // json <=> dictionary functions
        // they are mostly used when receiving/sending data from/to browser

        public static string ToJson(this IDictionary<string, object> data)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Serialize(data);
        }

        public static IDictionary<string, object> ToDictionary(this string json)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Malformed JSON throws here; BuildQuery and SaveQuery in the controller catch that
            // and return an error reply.
            return serializer.Deserialize<IDictionary<string, object>>(json);
        }

    }
}
