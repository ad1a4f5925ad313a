/*
 * Turns CLR type and property names into display captions through two replaceable static
 * delegates. The static constructor installs defaults that split names into words. MapType and
 * MapProperty call whichever delegate is current, and fall back to the raw Name when it has been
 * set to null.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Korzh.EasyQuery{
    /// <summary>
    /// Static class allowing correct mapping type and property names fomr models loaded into CoreContext
    /// </summary>
    public static class ContextLoadingMapper {

        static ContextLoadingMapper() {
            TypeMapper = DefaultTypeMapper;
            PropertyMapper = DefaultPropertyMapper;
        }

        static string DefaultTypeMapper(Type type) {
            return AdjustCaption(type.Name);
        }

        static string DefaultPropertyMapper(PropertyInfo pi) {

            return AdjustCaption(pi.Name);
        }

        /// <summary>
        /// Underscores become spaces, then a space goes before each capital that is followed by a
        /// non-capital: "OrderDate" gives "Order Date", "HTMLPage" gives "HTML Page", and "ID" is
        /// unchanged. The last character is never tested, and no space is doubled after a chunk
        /// that already ends in one.
        /// </summary>
        static string AdjustCaption(string caption) {
            string result = caption.Replace("_", " ");
            StringBuilder builder = new StringBuilder();
            int start = 0;
            for (int i = 1; i < result.Length - 1; i++) {
                if (char.IsUpper(result[i]) && !char.IsUpper(result[i + 1])) {
                    string str = result.Substring(start, i - start);
                    builder.Append(str);
                    if (str.Last() != ' ')
                        builder.Append(" ");

                    start = i;
                }
            }
            if(start == 0) return result;
            builder.Append(result.Substring(start));
            return builder.ToString();
        }
        
        public static Func<Type, string> TypeMapper { get; set; }

        public static Func<PropertyInfo, string> PropertyMapper { get; set; }

        internal static string MapType(Type type) {
            if(TypeMapper != null) return TypeMapper(type);
            return type.Name;
        }

        internal static string MapProperty(PropertyInfo pi) {
            if(PropertyMapper != null) return PropertyMapper(pi);
            return pi.Name;
        }
    }
}
