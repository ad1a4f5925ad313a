using System;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Small helpers shared by the model, the queries and the builders.
    /// </summary>
    public static class Utils
    {
        /// <summary>Case-insensitive comparison of two strings (null equals null).</summary>
        public static bool TextEq(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsStrNull(string s)
        {
            return s == null;
        }

        public static bool IsStrNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>Joins two parts of a dotted key ("Order" + "ShipAddress" = "Order.ShipAddress").</summary>
        public static string ComposeKey(string key1, string key2)
        {
            if (string.IsNullOrEmpty(key1)) return key2;
            if (string.IsNullOrEmpty(key2)) return key1;
            return key1 + "." + key2;
        }

        public static bool ContainsNonAscii(string s)
        {
            if (s == null) return false;
            foreach (char c in s)
                if (c > 127) return true;
            return false;
        }

        /// <summary>
        /// Returns the text of the element the reader is on and leaves the reader on its end tag
        /// (or on the element itself when it is empty).
        /// </summary>
        public static string GetElementContentAsString(XmlReader reader)
        {
            throw new NotImplementedException();
        }

        /// <summary>Maps a CLR type to the model's data type.</summary>
        public static DataType GetDataTypeBySystemType(Type type)
        {
            throw new NotImplementedException();
        }
    }
}
