using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Korzh.EasyQuery
{
    public interface IQueryBuilder
    {
        object ResultObject { get; }
    }

    /// <summary>
    /// The base of the query builders (SQL, Entity SQL, filter expressions): writes the values of
    /// conditions as literals in the query's formats, or as parameters.
    /// </summary>
    public abstract class BaseQueryBuilder : IQueryBuilder
    {
        protected bool _isParamMode;
        protected QueryParamList _queryParams;
        protected string escapeDef = "";
        protected string condFieldName = "";

        private readonly Query query;

        /// <summary>queryParams receives the generated parameters; null means the query's own Params.</summary>
        protected BaseQueryBuilder(Query query, QueryParamList queryParams)
        {
            this.query = query;
            _queryParams = queryParams ?? query.Params;
        }

        public Query Query { get { return query; } }

        /// <summary>The query's own formats (a builder that changes them changes the query's).</summary>
        public QueryFormats Formats { get { return query.Formats; } }

        public DataModel Model { get { return query.Model; } }

        public virtual object ResultObject { get { return null; } }

        /// <summary>The built statement (the service provider reads a builder's result this way), or the type name before a build.</summary>
        public override string ToString()
        {
            return ResultObject != null ? ResultObject.ToString() : base.ToString();
        }

        /// <summary>The text a parameter is referred to by in the generated statement.</summary>
        public virtual string GetParamExpr(string id)
        {
            return id;
        }

        /// <summary>Drops the parameters of the previous build, unless the builder writes into a list it was given
        /// (a sub-query adds its parameters to those of the outer query).</summary>
        protected void ResetParamsIfNeeded()
        {
            if (_queryParams == query.Params) {
                _queryParams.ResetParamIdGenerator();
                _queryParams.ClearGeneratedParams();
            }
        }

        /// <summary>Adds the LIKE wildcards the operator asks for: "abc%" for StartsWith, "%abc" for EndsWith, "%abc%" for Contains;
        /// the value's own wildcards are escaped first (EscapeWildSymbols).</summary>
        protected string AddWildSymbols(Operator op, string value)
        {
            if (op == null || value == null)
                return value;
            string id = op.ID.StartsWith("Not") ? op.ID.Substring(3) : op.ID;
            switch (id) {
                case "StartsWith": return EscapeWildSymbols(value) + "%";
                case "EndsWith": return "%" + EscapeWildSymbols(value);
                case "Contains": return "%" + EscapeWildSymbols(value) + "%";
            }
            return value;
        }

        /// <summary>Makes the value's own LIKE wildcards plain characters: in SQL and Entity SQL they are escaped
        /// with '!', and escapeDef gets the ESCAPE clause the builder appends to the condition.</summary>
        protected virtual string EscapeWildSymbols(string value)
        {
            string escaped = Regex.Replace(value, "[!%_]", "!$0");
            if (escaped != value)
                escapeDef = " ESCAPE '!'";
            return escaped;
        }

        /// <summary>Writes one value of a condition: as a parameter when parameters are asked for (UseParams or a
        /// parameterized build), otherwise as a literal in the formats of the query.</summary>
        protected string CalcScalarExpr(Condition cond, string value, DataType dataType, ScalarExprOptions options)
        {
            if (value != null && (options & (ScalarExprOptions.CaseInsensitive | ScalarExprOptions.UseLowerFunc)) != 0)
                value = value.ToLower();
            string result;
            if ((_isParamMode || (options & ScalarExprOptions.UseParams) != 0) && (options & ScalarExprOptions.PassOperand) == 0) {
                QueryParam param = new QueryParam { ID = _queryParams.GenerateParamId(), DataType = dataType, Value = value, Generated = true };
                _queryParams.Add(param);
                result = GetParamExpr(param.ID);
            }
            else
                result = FormatLiteral(value ?? "", dataType);
            return ProcessScalarValue(cond, result, dataType, options);
        }

        private string FormatLiteral(string value, DataType dataType)
        {
            switch (dataType) {
                case DataType.Boolean:
                    string b = (value == "1" || Utils.TextEq(value, "true") || Utils.TextEq(value, "${true}")) ? Formats.TrueValue : Formats.FalseValue;
                    return Formats.QuoteBool ? Quote(b) : b;
                case DataType.Byte:
                case DataType.Word:
                case DataType.Int:
                case DataType.Integer:
                case DataType.LargeInt:
                case DataType.Autoinc:
                case DataType.Float:
                case DataType.Currency:
                    decimal number;
                    if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                        return Quote(value);
                    string s = number.ToString(CultureInfo.InvariantCulture);
                    return dataType == DataType.Currency ? s + Formats.MoneySuffix : s;
                case DataType.Date:
                case DataType.Time:
                case DataType.DateTime:
                    string format = dataType == DataType.Date ? Formats.DateFormat : dataType == DataType.Time ? Formats.TimeFormat : Formats.DateTimeFormat;
                    string date = Utils.ParseDateValue(value).ToString(format, CultureInfo.InvariantCulture);
                    return Formats.QuoteTime ? Quote(date) : date;
                default:
                    return Quote(value);
            }
        }

        private static string Quote(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        private static readonly Regex macroRegex = new Regex(@"'(?:[^']|'')*'|\$\{(\w+)\}");

        /// <summary>Replaces the special date values left in a condition's text (e.g. "${Today}" in an operator's
        /// template, outside quoted text) by their values, written like the condition's other values.</summary>
        protected void ProcessMacros(Condition cond, StringBuilder sql, DataType dataType, ScalarExprOptions options)
        {
            string text = sql.ToString();
            if (text.IndexOf("${") < 0)
                return;
            DataType macroType = (dataType == DataType.Date || dataType == DataType.DateTime) ? dataType : DataType.DateTime;
            text = macroRegex.Replace(text, m => !m.Groups[1].Success ? m.Value
                : CalcScalarExpr(cond, m.Value, macroType, options & ~(ScalarExprOptions.CaseInsensitive | ScalarExprOptions.UseLowerFunc)));
            sql.Length = 0;
            sql.Append(text);
        }

        /// <summary>The last step for each value; the builders add dialect prefixes here.</summary>
        protected virtual string ProcessScalarValue(Condition cond, string value, DataType dataType, ScalarExprOptions options)
        {
            return value;
        }
    }
}
