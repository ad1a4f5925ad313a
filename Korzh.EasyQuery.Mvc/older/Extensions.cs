/*
 * Converts between JSON text and string-keyed dictionaries with JavaScriptSerializer, which the
 * controller uses to read posted query JSON.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web.Mvc;


namespace Korzh.EasyQuery.Mvc
{
	public static class  Extensions
	{
        public static string ToJson(this IDictionary<string, object> data)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(data);
        }

        public static IDictionary<string, object> ToDictionary(this string json)
        {
            // Null input returns null instead of throwing.
            if (json != null) {
                var serializer = new JavaScriptSerializer();
                return serializer.Deserialize<IDictionary<string, object>>(json);
            }
            else {
                return null;
            }
        }
	}
}
