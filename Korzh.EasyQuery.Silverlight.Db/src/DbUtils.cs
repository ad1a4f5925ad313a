/*
 * Holds shared lookup tables and string tests used when generating SQL. The static constructor
 * fills a lowercase reserved-keyword set and a map from SQL Server type names to DataType once,
 * before first use. Quoting decisions combine a character test with the keyword lookup. The type
 * converters map EDM and SQL Server type names to DataType, returning Unknown for anything
 * unmapped.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Korzh.EasyQuery.Silverlight.Db {
    public static class DbUtils {

        /// <summary>
        /// The keyword values are all true; only key presence matters, because IsSQLKeyWord returns
        /// the TryGetValue result. Keys are lowercase to match the lowered lookup.
        /// </summary>
        static DbUtils() {
            sqlReservedKeywords = new Dictionary<string, bool>();
            sqlReservedKeywords.Add("alter", true);
            sqlReservedKeywords.Add("and", true);
            sqlReservedKeywords.Add("any", true);
            sqlReservedKeywords.Add("as", true);
            sqlReservedKeywords.Add("authorization", true);
            sqlReservedKeywords.Add("avg", true);
            sqlReservedKeywords.Add("begin", true);
            sqlReservedKeywords.Add("by", true);
            sqlReservedKeywords.Add("case", true);
            sqlReservedKeywords.Add("close", true);
            sqlReservedKeywords.Add("column", true);
            sqlReservedKeywords.Add("count", true);
            sqlReservedKeywords.Add("continue", true);
            sqlReservedKeywords.Add("cross", true);
            sqlReservedKeywords.Add("current", true);
            sqlReservedKeywords.Add("current_date", true);
            sqlReservedKeywords.Add("current_time", true);
            sqlReservedKeywords.Add("current_timestamp", true);
            sqlReservedKeywords.Add("current_user", true);
            sqlReservedKeywords.Add("cursor", true);
            sqlReservedKeywords.Add("database", true);
            sqlReservedKeywords.Add("date", true);
            sqlReservedKeywords.Add("default", true);
            sqlReservedKeywords.Add("dump", true);
            sqlReservedKeywords.Add("exit", true);
            sqlReservedKeywords.Add("external", true);
            sqlReservedKeywords.Add("file", true);
            sqlReservedKeywords.Add("for", true);
            sqlReservedKeywords.Add("from", true);
            sqlReservedKeywords.Add("full", true);
            sqlReservedKeywords.Add("group", true);
            sqlReservedKeywords.Add("having", true);
            sqlReservedKeywords.Add("identity", true);
            sqlReservedKeywords.Add("index", true);
            sqlReservedKeywords.Add("inner", true);
            sqlReservedKeywords.Add("insert", true);
            sqlReservedKeywords.Add("intersect", true);
            sqlReservedKeywords.Add("join", true);
            sqlReservedKeywords.Add("key", true);
            sqlReservedKeywords.Add("left", true);
            sqlReservedKeywords.Add("like", true);
            sqlReservedKeywords.Add("max", true);
            sqlReservedKeywords.Add("merge", true);
            sqlReservedKeywords.Add("min", true);
            sqlReservedKeywords.Add("null", true);
            sqlReservedKeywords.Add("of", true);
            sqlReservedKeywords.Add("off", true);
            sqlReservedKeywords.Add("on", true);
            sqlReservedKeywords.Add("option", true);
            sqlReservedKeywords.Add("or", true);
            sqlReservedKeywords.Add("order", true);
            sqlReservedKeywords.Add("outer", true);
            sqlReservedKeywords.Add("percent", true);
            sqlReservedKeywords.Add("plan", true);
            sqlReservedKeywords.Add("primary", true);
            sqlReservedKeywords.Add("public", true);
            sqlReservedKeywords.Add("return", true);
            sqlReservedKeywords.Add("right", true);
            sqlReservedKeywords.Add("rule", true);
            sqlReservedKeywords.Add("schema", true);
            sqlReservedKeywords.Add("select", true);
            sqlReservedKeywords.Add("set", true);
            sqlReservedKeywords.Add("statistics", true);
            sqlReservedKeywords.Add("sum", true);
            sqlReservedKeywords.Add("system_user", true);
            sqlReservedKeywords.Add("table", true);
            sqlReservedKeywords.Add("then", true);
            sqlReservedKeywords.Add("to", true);
            sqlReservedKeywords.Add("top", true);
            sqlReservedKeywords.Add("type", true);
            sqlReservedKeywords.Add("union", true);
            sqlReservedKeywords.Add("update", true);
            sqlReservedKeywords.Add("user", true);
            sqlReservedKeywords.Add("values", true);
            sqlReservedKeywords.Add("view", true);
            sqlReservedKeywords.Add("when", true);
            sqlReservedKeywords.Add("where", true);
            sqlReservedKeywords.Add("with", true);
            //
            sqlTypeMap = new Dictionary<string, DataType>();
            // Keys are bare lowercase names with the default case-sensitive comparer. Length or
            // precision suffixes are removed by SqlServerTypeToDataType before lookup.
            sqlTypeMap["bigint"] = DataType.Integer;
            sqlTypeMap["numeric"] = DataType.Float;
            sqlTypeMap["bit"] = DataType.Boolean;
            sqlTypeMap["smallint"] = DataType.Byte;
            sqlTypeMap["decimal"] = DataType.Money;
            sqlTypeMap["smallmoney"] = DataType.Money;
            sqlTypeMap["int"] = DataType.Int32;
            sqlTypeMap["tinyint"] = DataType.Byte;
            sqlTypeMap["money"] = DataType.Money;
            sqlTypeMap["float"] = DataType.Float;
            sqlTypeMap["real"] = DataType.Float;
            sqlTypeMap["date"] = DataType.Date;
            sqlTypeMap["datetimeoffset"] = DataType.DateTime;
            sqlTypeMap["datetime"] = DataType.DateTime;
            sqlTypeMap["datetime2"] = DataType.DateTime;
            sqlTypeMap["smalldatetime"] = DataType.DateTime;
            sqlTypeMap["timestamp"] = DataType.DateTime;
            sqlTypeMap["time"] = DataType.Time;
            sqlTypeMap["char"] = DataType.String;
            sqlTypeMap["varchar"] = DataType.String;
            sqlTypeMap["text"] = DataType.Memo;
            sqlTypeMap["nchar"] = DataType.String;
            sqlTypeMap["nvarchar"] = DataType.String;
            sqlTypeMap["ntext"] = DataType.Memo;
            sqlTypeMap["binary"] = DataType.Blob;
            sqlTypeMap["varbinary"] = DataType.Blob;
            sqlTypeMap["uniqueidentifier"] = DataType.String;
            sqlTypeMap["xml"] = DataType.String;
        }
        
        #region Map edmx types to local

        /// <summary>
        /// Exact, case-sensitive match on EDM primitive names; any other name, such as "Double",
        /// yields Unknown. Int16 is mapped to Byte.
        /// </summary>
        public static DataType EdmxTypeToDataType(string edmxType) {
            switch (edmxType) {
                case "String":
                    return DataType.String;
                case "Int32":
                    return DataType.Int32;
                case "DateTime":
                    return DataType.DateTime;
                case "Binary":
                    return DataType.Blob;
                case "Decimal":
                    return DataType.Money;
                case "Int16":
                    return DataType.Byte;
                case "Boolean":
                    return DataType.Boolean;
            }
            return DataType.Unknown;
        }

        /// <summary>
        /// The greedy pattern removes everything from the first '(' to the last ')', so
        /// "nvarchar(50)" becomes "nvarchar" and "decimal(18,2)" becomes "decimal", which maps to
        /// Money. Case is not folded, so "NVARCHAR" gives Unknown, and a null type name throws from
        /// Regex.Replace.
        /// </summary>
        public static DataType SqlServerTypeToDataType(string sqlType) {
            sqlType = Regex.Replace(sqlType, @"\(.*\)", "");
            if (sqlTypeMap.ContainsKey(sqlType))
                return sqlTypeMap[sqlType];
            else
                return DataType.Unknown;
        }
        #endregion

        #region SQL keywords checking 

        /// <summary>
        /// True for "Order Date" (space) or "order" (keyword), false for "OrderID". An empty string
        /// yields false.
        /// </summary>
        internal static bool NeedQuoting(String s) {
            return ContainNonAlphaSymbols(s) || IsSQLKeyWord(s);
        }

        /// <summary>
        /// Lowercasing makes the keyword check case-insensitive, so "SELECT" and "Select" both
        /// match.
        /// </summary>
        internal static bool IsSQLKeyWord(string s) {
            bool result;
            return sqlReservedKeywords.TryGetValue(s.ToLower(), out result);
        }
        #endregion

        #region Symbols checking

        /// <summary>
        /// True for whitespace, backspace and the listed punctuation; characters outside the list,
        /// such as '(' or '*', return false.
        /// </summary>
        internal static bool IsNonAlphaSymbol(char c) {
            return c == ' ' || c == '\x9' || c == '\xA' || c == '\xD' || c == '\x8' || c == '!'
             || c == '#' || c == '$' || c == '%' || c == '"' || c == '\'' || c == '&' || c == '/'
             || c == ':' || c == '.' || c == ';' || c == ',' || c == '|' || c == '[' || c == ']'
             || c == '@' || c == '\\' || c == '^' || c == '~' || c == '-';
        }

        /// <summary>
        /// Any character outside ASCII letters, digits and underscore matches, so accented letters
        /// and spaces both make this true.
        /// </summary>
        internal static bool ContainNonAlphaSymbols(string s) {
            Regex regex = new Regex("[^a-zA-Z0-9_]");
            return regex.IsMatch(s);
        }
        #endregion

        #region Checking aggregates

        /// <summary>
        /// Plain substring search on the lowercased text. The function name must be followed
        /// directly by '(', so "sum (" is not detected.
        /// </summary>
        internal static bool ContainsAggregateFunctions(string sqlExpr) {
            string s = sqlExpr.ToLower();
            return s.IndexOf("sum(") >= 0 || s.IndexOf("count(") >= 0 || s.IndexOf("max(") >= 0
                || s.IndexOf("min(") >= 0 || s.IndexOf("avg(") >= 0 || s.IndexOf("list(") >= 0;
        }
        #endregion

        /// <summary>
        /// Internal, so other types in this assembly can read the keyword set the static
        /// constructor builds.
        /// </summary>
        internal static Dictionary<string, bool> sqlReservedKeywords = null;

        private static Dictionary<string, DataType> sqlTypeMap = null;

	}
}
