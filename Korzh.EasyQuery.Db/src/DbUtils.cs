/*
 * Maps SQL Server column type names and EDMX primitive type names to the library's DataType, and
 * maps DataType to ADO.NET DbType. It also decides whether an identifier needs quoting, using a
 * reserved-word table and a character check, and detects aggregate calls in expression text by
 * plain substring search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;

namespace Korzh.EasyQuery.Db
{
    public static class DbUtils
    {
        /// <summary>
        /// Filled once by the static constructor. Its keys are lower-case and lookups use the
        /// default case-sensitive comparer, so "INT" maps to Unknown while "int" does not.
        /// </summary>
        private static Dictionary<string, DataType> sqlTypeMap;

        /// <summary>
        /// Only the keys matter; every value is true. The keys are lower-case because IsSQLKeyWord
        /// lowercases its input before the lookup.
        /// </summary>
        internal static Dictionary<string, bool> sqlReservedKeywords = new Dictionary<string, bool>()
        {
            {"alter", true},
            {"and", true},
            {"any", true},
            {"as", true},
            {"authorization", true},
            {"avg", true},
            {"begin", true},
            {"by", true},
            {"case", true},
            {"close", true},
            {"column", true},
            {"count", true},
            {"continue", true},
            {"cross", true},
            {"current", true},
            {"current_date", true},
            {"current_time", true},
            {"current_timestamp", true},
            {"current_user", true},
            {"cursor", true},
            {"database", true},
            {"date", true},
            {"default", true},
            {"dump", true},
            {"exit", true},
            {"external", true},
            {"file", true},
            {"for", true},
            {"from", true},
            {"full", true},
            {"group", true},
            {"having", true},
            {"identity", true},
            {"index", true},
            {"inner", true},
            {"insert", true},
            {"intersect", true},
            {"join", true},
            {"key", true},
            {"left", true},
            {"like", true},
            {"max", true},
            {"merge", true},
            {"min", true},
            {"null", true},
            {"of", true},
            {"off", true},
            {"on", true},
            {"option", true},
            {"or", true},
            {"order", true},
            {"outer", true},
            {"percent", true},
            {"plan", true},
            {"primary", true},
            {"public", true},
            {"return", true},
            {"right", true},
            {"rule", true},
            {"schema", true},
            {"select", true},
            {"set", true},
            {"statistics", true},
            {"sum", true},
            {"system_user", true},
            {"table", true},
            {"then", true},
            {"to", true},
            {"top", true},
            {"type", true},
            {"union", true},
            {"update", true},
            {"user", true},
            {"values", true},
            {"view", true},
            {"when", true},
            {"where", true},
            {"with", true}
        };

        static DbUtils()
        {
            
            sqlTypeMap = new Dictionary<string, DataType>();
            sqlTypeMap.Add("bigint", DataType.Integer);
            sqlTypeMap.Add("numeric", DataType.Float);
            sqlTypeMap.Add("bit", DataType.Boolean);
            sqlTypeMap.Add("smallint", DataType.Word);
            sqlTypeMap.Add("decimal", DataType.Currency);
            sqlTypeMap.Add("smallmoney", DataType.Currency);
            // "int" maps to LargeInt and "bigint" to Integer; DataTypeToDbType then gives Int32
            // and Int64 respectively, so each keeps its width.
            sqlTypeMap.Add("int", DataType.LargeInt);
            sqlTypeMap.Add("tinyint", DataType.Word);
            sqlTypeMap.Add("money", DataType.Currency);
            sqlTypeMap.Add("float", DataType.Float);
            sqlTypeMap.Add("real", DataType.Float);
            sqlTypeMap.Add("date", DataType.Date);
            sqlTypeMap.Add("datetimeoffset", DataType.DateTime);
            sqlTypeMap.Add("datetime", DataType.DateTime);
            sqlTypeMap.Add("datetime2", DataType.DateTime);
            sqlTypeMap.Add("smalldatetime", DataType.DateTime);
            sqlTypeMap.Add("timestamp", DataType.DateTime);
            sqlTypeMap.Add("time", DataType.Time);
            sqlTypeMap.Add("char", DataType.String);
            sqlTypeMap.Add("varchar", DataType.String);
            sqlTypeMap.Add("text", DataType.Memo);
            sqlTypeMap.Add("nchar", DataType.String);
            sqlTypeMap.Add("nvarchar", DataType.String);
            sqlTypeMap.Add("ntext", DataType.Memo);
            sqlTypeMap.Add("binary", DataType.Binary);
            sqlTypeMap.Add("varbinary", DataType.Binary);
            sqlTypeMap.Add("uniqueidentifier", DataType.String);
            sqlTypeMap.Add("xml", DataType.String);

        }


        /// <summary>
        /// The switch is case-sensitive and covers seven names. Anything else, such as "Int64",
        /// "Double" or "string", returns Unknown.
        /// </summary>
        public static DataType EdmxTypeToDataType(string edmxType)
        {
            switch (edmxType)
            {
                case "String" :
                    return DataType.String;
                case "Int32" :
                    return DataType.LargeInt;
                case "DateTime":
                    return DataType.DateTime;
                case "Binary":
                    return DataType.Binary;
                case "Decimal" :
                    return DataType.Currency;
                case "Int16":
                    return DataType.Word;
                case "Boolean":
                    return DataType.Boolean;
                default :
                    return DataType.Unknown;
            }
        }

        /// <summary>
        /// The greedy pattern drops everything from the first "(" to the last ")", so
        /// "nvarchar(50)" becomes "nvarchar" and "decimal(18,2)" becomes "decimal". A space before
        /// the parenthesis leaves "nvarchar ", which is not a key and gives Unknown.
        /// </summary>
        public static DataType SqlServerTypeToDataType(string sqlType)
        {
            //remove something in brackets
            sqlType = Regex.Replace(sqlType, @"\(.*\)", "");
          
            if (sqlTypeMap.ContainsKey(sqlType))
            {
                return sqlTypeMap[sqlType];
            }

            return DataType.Unknown;
        }

        /// <summary>
        /// A name needs quoting if it has any character outside ASCII letters, digits and
        /// underscore, or if it is a listed keyword. For example, "Order Date" (space) and "order"
        /// (keyword) need quoting, while "Order1" does not.
        /// </summary>
        internal static bool NeedQuoting(string s)
        {
            return ContainNonAlphaSymbols(s) || IsSQLKeyWord(s);
        }

        internal static bool IsSQLKeyWord(string s)
        {
            bool result;

            // ToLower uses the current culture; a null argument throws.
            return sqlReservedKeywords.TryGetValue(s.ToLower(), out result);
        }

        /// <summary>
        /// Checks only the listed characters, so for example '(' or a non-ASCII letter returns
        /// false. ContainNonAlphaSymbols, by contrast, flags any character outside [a-zA-Z0-9_].
        /// </summary>
        internal static bool IsNonAlphaSymbol(char c)
        {
            return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\b' ||
                   c == '!' || c == '#' || c == '$' || c == '%' || c == '"' ||
                   c == '\'' || c == '&' || c == '/' || c == ':' || c == '.' ||
                   c == ';' || c == ',' || c == '|' || c == '[' || c == ']' ||
                   c == '@' || c == '\\' || c == '^' || c == '~' || c == '-';
        }

        internal static bool ContainNonAlphaSymbols(string s)
        {
            // A new Regex is built on each call. Non-ASCII letters count as non-alpha, so "Größe"
            // matches, while an empty string does not.
            Regex nonAlphaRE = new Regex(@"[^a-zA-Z0-9_]");
      
            return nonAlphaRE.IsMatch(s);
        }

        internal static bool ContainsAggregateFunctions(string sqlExpr)
        {
            string lowExpr = sqlExpr.ToLower();

            // This is a plain substring test on the lowercased text, so "checksum(x)" counts
            // because it contains "sum(", but "SUM (x)" with a space does not.
            return lowExpr.IndexOf("sum(") >= 0 || lowExpr.IndexOf("count(") >= 0 ||
                   lowExpr.IndexOf("max(") >= 0 || lowExpr.IndexOf("min(") >= 0 || lowExpr.IndexOf("avg(") >= 0 ||
                   lowExpr.IndexOf("list(") >= 0;
        }

        /// <summary>
        /// Several DataType values share one DbType: LargeInt, Int and Autoinc all give Int32, and
        /// Memo and String both give String.
        /// </summary>
        public static DbType DataTypeToDbType(DataType dt)
        {
            switch (dt)
            {
                case DataType.Binary:
                    return DbType.Binary;
                case DataType.Boolean:
                    return DbType.Boolean;
                case DataType.Byte:
                    return DbType.Byte;
                case DataType.Currency:
                    return DbType.Currency;
                case DataType.Date:
                    return DbType.Date;
                case DataType.DateTime:
                    return DbType.DateTime;
                case DataType.FixedChar:
                    return DbType.StringFixedLength;
                case DataType.Float:
                    return DbType.Double;
                case DataType.Integer:
                    return DbType.Int64;
                case DataType.LargeInt:
                case DataType.Int:
                case DataType.Autoinc:
                    return DbType.Int32;
                case DataType.Memo:
                    return DbType.String;
                case DataType.String:
                    return DbType.String;
                case DataType.Time:
                    return DbType.Time;
                case DataType.Word:
                    // Word maps to a signed 16-bit type, which holds the values of smallint and
                    // tinyint, both of which come in as Word.
                    return DbType.Int16;
            }

            // Any DataType not listed above, such as Unknown, falls through to String.
            return DbType.String;
        }

    }
}
