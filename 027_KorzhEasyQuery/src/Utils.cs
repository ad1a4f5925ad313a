using System;
using System.Globalization;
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

        /// <summary>
        /// The value of a special date that a condition may hold instead of a date: "${Today}",
        /// "${Yesterday}", "${Tomorrow}", "${Now}", "${HourStart}", "${Midnight}", "${Noon}" and the
        /// first days of this, the previous and the next week, month and year ("${FirstDayOfPrevMonth}"...).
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
                case "FirstDayOfNextWeek": return week.AddDays(7);
                case "FirstDayOfMonth": return month;
                case "FirstDayOfPrevMonth": return month.AddMonths(-1);
                case "FirstDayOfNextMonth": return month.AddMonths(1);
                case "FirstDayOfYear": return year;
                case "FirstDayOfPrevYear": return year.AddYears(-1);
                case "FirstDayOfNextYear": return year.AddYears(1);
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
