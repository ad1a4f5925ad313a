using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Small helpers shared by the model, the queries and the builders.
    /// </summary>
    public static partial class Utils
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
        /// (or on the element itself when it is empty), so that the caller's reading loop goes on
        /// with the next sibling.
        /// </summary>
        public static string GetElementContentAsString(XmlReader reader)
        {
            StringBuilder sb = new StringBuilder();
            if (reader.IsEmptyElement) return "";
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA
                    || reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace)
                    sb.Append(reader.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Calls read once for each child element of the element the reader is on, with the reader
        /// on the child's start tag. A child that read leaves unread is skipped; the reader ends on
        /// the element's end tag (or stays on it when it is empty).
        /// </summary>
        public static void ReadChildren(XmlReader reader, Action read)
        {
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
                {
                    read();
                    if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && reader.Depth == depth + 1)
                    {
                        reader.Skip();
                        continue;
                    }
                }
                reader.Read();
            }
        }

        /// <summary>
        /// The first declared name of an enum value. The model's enums have other spellings of
        /// some values, and ToString may give any of them; files and dictionaries get this one.
        /// </summary>
        internal static string EnumName(Enum value)
        {
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.GetValue(null).Equals(value))
                    return field.Name;
            return value.ToString();
        }

        /// <summary>Maps a CLR type to the model's data type.</summary>
        public static DataType GetDataTypeBySystemType(Type type)
        {
            if (type == null) return DataType.Unknown;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(char) || type == typeof(Guid)) return DataType.String;
            if (type == typeof(bool)) return DataType.Boolean;
            if (type == typeof(byte) || type == typeof(sbyte)) return DataType.Byte;
            if (type == typeof(short) || type == typeof(ushort)) return DataType.Word;
            if (type == typeof(int) || type == typeof(uint)) return DataType.Int32;
            if (type == typeof(long) || type == typeof(ulong)) return DataType.Int64;
            if (type == typeof(float) || type == typeof(double)) return DataType.Float;
            if (type == typeof(decimal)) return DataType.Currency;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return DataType.DateTime;
            if (type == typeof(TimeSpan)) return DataType.Time;
            if (type == typeof(byte[])) return DataType.Binary;
            return DataType.Unknown;
        }

        /// <summary>
        /// The value of a special date that a condition may hold instead of a date: "${Today}",
        /// "${Yesterday}", "${Tomorrow}", "${Now}", "${HourStart}", "${Midnight}", "${Noon}" and the
        /// first days of this and the previous week, month and year ("${FirstDayOfPrevMonth}"...).
        /// </summary>
        public static DateTime GetSpecialDateValue(string value)
        {
            DateTime now = DateTime.Now;
            DateTime today = now.Date;
            DateTime week = today.AddDays(-(((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
            DateTime month = new DateTime(today.Year, today.Month, 1);
            DateTime year = new DateTime(today.Year, 1, 1);
            switch ((value ?? "").Trim().TrimStart('$').Trim('{', '}')) {
                case "Now": return now;
                case "Today": case "Midnight": return today;
                case "Yesterday": return today.AddDays(-1);
                case "Tomorrow": return today.AddDays(1);
                case "HourStart": return today.AddHours(now.Hour);
                case "Noon": return today.AddHours(12);
                case "FirstDayOfWeek": return week;
                case "FirstDayOfPrevWeek": return week.AddDays(-7);
                case "FirstDayOfMonth": return month;
                case "FirstDayOfPrevMonth": return month.AddMonths(-1);
                case "FirstDayOfYear": return year;
                case "FirstDayOfPrevYear": return year.AddYears(-1);
            }
            throw new ArgumentException("Unknown special date: " + value);
        }

        /// <summary>A date value of a condition: a special date ("${Today}") or a date in the invariant (or the current) culture.</summary>
        public static DateTime ParseDateValue(string value)
        {
            DateTime result;
            if (value != null && value.StartsWith("${"))
                return GetSpecialDateValue(value);
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) || DateTime.TryParse(value, out result))
                return result;
            throw new Query.Error("Wrong date value: " + value);
        }
    }
}
