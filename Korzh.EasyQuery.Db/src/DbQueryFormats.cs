/*
 * Holds the SQL dialect settings used when query text is generated: quote characters for strings
 * and identifiers, the syntax kind, schema and database-name use, paging and record-count
 * templates, the parameter prefix, and several join and grouping switches. SetDefaultFormats loads
 * one preset per FormatType. The constructor applies the MsSqlServer preset, and the FormatType
 * setter reruns the chosen preset, so changes to single properties must come after it. CopyFrom,
 * the XML pair SaveNodes/LoadNode and the dictionary pair SaveToDictionary/LoadFromDictionary each
 * call the base class first and then handle this class's own settings. Equals and GetHashCode look
 * only at fields declared in this class, not at inherited settings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.Drawing.Design;


namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// ExpandableObjectConverter lets a property grid show this object's settings as expandable
    /// sub-properties.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DbQueryFormats : QueryFormats
    {
        /// <summary>
        /// Backing field of the shared Default instance; it stays null until Default is first read.
        /// </summary>
        private static DbQueryFormats _defaultFormats = null;

        /// <summary>
        /// Starts at 0 and is not copied, saved, loaded or compared by any member of this class.
        /// </summary>
        protected internal int SubQueryLevel = 0;

        //---------- properties ---------------------

        private char sqlQuote1 = '"';
        private char sqlQuote2 = '"';

        /// <summary>
        /// These initial values do not survive construction: the constructor's MsSqlServer preset
        /// sets both identifier quotes to square brackets.
        /// </summary>
        private char identQuote1 = '"';
        private char identQuote2 = '"';

        private SqlSyntax sqlSyntax = SqlSyntax.MsSQL;
            
        private bool useSchema = true;
        private bool useDbName = false;

        /// <summary>
        /// Empty by default and no preset changes it, so it keeps its value across
        /// SetDefaultFormats calls.
        /// </summary>
        private string defaultSchemaName = "";

        /// <summary>
        /// No preset sets this, so it also keeps its value across SetDefaultFormats calls.
        /// </summary>
        private bool bracketJoins = true;

        private bool _useAsInFrom = true;
        /// <summary>
        /// Only the EntitySql preset sets it, to true; SaveNodes, LoadNode and both dictionary
        /// methods skip it, while CopyFrom and Equals include it.
        /// </summary>
        private bool _useTableAlias = true;

        /// <summary>
        /// Only the EntitySql preset sets this, so choosing MsSqlServer after EntitySql leaves it
        /// true.
        /// </summary>
        private bool _useEntityContainerName = false;

        private bool _groupByCalcColumns = true;
        private bool _prefixUnicodeConsts = false;

        private string _parameterPrefix = "@";

        //----------- queryformats ---------------------

        private FormatType _formatType = FormatType.MsSqlServer;

        /// <summary>
        /// Runs after the base constructor and applies the MsSqlServer preset last, so the preset's
        /// values replace the field initializers and any base defaults for the same properties.
        /// AddDirectJoins and RecordCountAlias are set only here because no preset touches them.
        /// </summary>
        public DbQueryFormats() : base()
        {
            SupportPaging          = false;
            AddDirectJoins         = false;
            RecordCountAlias       = "T0TA1R3C";
            SetDefaultFormats(FormatType.MsSqlServer);
        }

        /// <summary>
        /// Built on first read and then shared, so every caller gets the same instance and changing
        /// its properties changes what every later reader of Default sees. The new modifier hides
        /// the base Default, so code that reads QueryFormats.Default gets the base property
        /// instead.
        /// </summary>
        public new static DbQueryFormats Default
        {
            get
            {
                if (_defaultFormats == null)
                {
                    _defaultFormats = new DbQueryFormats();
                    // Reapplies the preset that the constructor already applied, so the values
                    // stay the same.
                    _defaultFormats.SetDefaultFormats(FormatType.MsSqlServer);
                }

                return _defaultFormats;
            }

        }

        /// <summary>
        /// Copies the base settings first. When the source is a plain QueryFormats, only those are
        /// taken and this class's settings keep their current values. SubQueryLevel is never
        /// copied.
        /// </summary>
        public override void CopyFrom(QueryFormats source)
        {
            base.CopyFrom(source);

            DbQueryFormats dbsource = source as DbQueryFormats;

            if (dbsource == null)
                return;

            AddDirectJoins = dbsource.AddDirectJoins;
            BracketJoins = dbsource.BracketJoins;
            DefaultSchemaName = dbsource.DefaultSchemaName;
            GroupByCalcColumns = dbsource.GroupByCalcColumns;
            IdentQuote1 = dbsource.IdentQuote1;
            IdentQuote2 = dbsource.IdentQuote2;
            ParameterPrefix = dbsource.ParameterPrefix;
            PrefixUnicodeConsts = dbsource.PrefixUnicodeConsts;
            // Assigns the field rather than the FormatType property, because the setter reruns
            // SetDefaultFormats. That would overwrite ParameterPrefix, the quotes and the other
            // values copied on the neighbouring lines, and reset MaxIdentLen and MoneySuffix.
            _formatType = dbsource.FormatType;
            LimitClauseTemplate = dbsource.LimitClauseTemplate;
            RecordCountTemplate = dbsource.RecordCountTemplate;
            RecordCountAlias = dbsource.RecordCountAlias;
            SqlQuote1 = dbsource.SqlQuote1;
            SqlQuote2 = dbsource.SqlQuote2;
            SqlSyntax = dbsource.SqlSyntax;
            SupportPaging = dbsource.SupportPaging;
            UseAsInFrom = dbsource.UseAsInFrom;
            UseDbName = dbsource.UseDbName;
            UseEntityContainerName = dbsource.UseEntityContainerName;
            UseSchema = dbsource.UseSchema;
            UseTableAlias = dbsource.UseTableAlias;
        }

        
        /// <summary>
        /// Loads one dialect preset over the current values. The parameter prefix, identifier cap
        /// and money suffix, which only some presets set, first go back to their defaults (so
        /// ParameterPrefix is "@" again after Oracle is followed by MySql); any other property a
        /// branch skips keeps its earlier value. An unmatched type changes only these three and
        /// the stored type.
        /// </summary>
        public void SetDefaultFormats(FormatType formatType)
        {
          
            // The type is stored before the branches, so even an unmatched type is remembered; the
            // Entity branch then replaces it.
            _formatType = formatType;
            ParameterPrefix = "@";
            MaxIdentLen = 0;
            MoneySuffix = "";

            // Access/Jet: the format strings themselves wrap dates and times in # marks, so
            // QuoteTime is off. All four quote characters become square brackets, and both the
            // paging and record-count templates are cleared.
            if (formatType == FormatType.AccessJet)
            {
                SqlSyntax = SqlSyntax.MsSQL;
                LimitClauseTemplate = "";
                RecordCountTemplate = "";

                DateFormat     = @"#yyyy-MM-dd#";
                DateTimeFormat = @"#yyyy-MM-dd HH:mm#";
                TimeFormat = @"#HH:mm#";
                TrueValue  = @"true";
                FalseValue = @"false";

                QuoteTime = false;
                QuoteBool = false;

                SqlQuote1 = '[';
                SqlQuote2 = ']';

                IdentQuote1 = '[';
                IdentQuote2 = ']';

                UseDbName = false;
                UseSchema = false;

                UseAsInFrom = true;

                GroupByCalcColumns = true;

                OrderByStyle = OrderByStyles.Standart;

                SupportPaging = false;

            }
            else if (formatType == FormatType.MsSqlServer)
            {
                SqlSyntax = SqlSyntax.MsSQL;
                // {0} is the number of rows and {1} the offset, both as integers; for example, 10
                // and 20 give " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY".
                LimitClauseTemplate = " OFFSET {1:d} ROWS FETCH NEXT {0:d} ROWS ONLY";
                // A windowed COUNT(*) OVER() gives every result row the total row count; the MySql
                // and AccessJet presets clear this template instead.
                RecordCountTemplate = "COUNT(*) OVER()";
                DateFormat     = @"yyyy-MM-dd";
                DateTimeFormat = @"yyyy-MM-dd HH:mm";
                TimeFormat = @"HH:mm";
                TrueValue = @"1";
                FalseValue = @"0";

                OrderByStyle = OrderByStyles.WithDirection;

                QuoteTime = true;
                QuoteBool = false;

                SqlQuote1 = '"';
                SqlQuote2 = '"';

                IdentQuote1 = '[';
                IdentQuote2 = ']';

                UseDbName = false;
                UseSchema = true;

                UseAsInFrom = true;

                GroupByCalcColumns = true;
                SupportPaging = false;
                // Only this preset turns PrefixUnicodeConsts on, and no other preset turns it off,
                // so a later MySql preset keeps it true.
                PrefixUnicodeConsts = true;
            }
            else if ( formatType == FormatType.EntityFramework || formatType == FormatType.EntitySql)
            {
                // Both Entity types are stored as EntitySql, so after passing EntityFramework the
                // FormatType property reads EntitySql.
                _formatType = FormatType.EntitySql;
                SqlSyntax = SqlSyntax.EntitySql;
                // In these .NET format strings the double-quoted word is copied literally and each
                // \' writes a single quote. The date is therefore rendered as DATETIME'…' with
                // year-month-day inside the quotes.
                DateFormat = @"""DATETIME""\'yyyy-MM-dd\'";
                DateTimeFormat = @"""DATETIME""\'yyyy-MM-dd HH:mm\'";
                TimeFormat = @"""TIME""\'HH:mm\'";
                OrderByStyle = OrderByStyles.WithDirection;

                TrueValue  = @"true";
                FalseValue = @"false";

                QuoteTime = false;
                QuoteBool = false;

                // Only this preset sets QuoteColumnAlias, so it stays true after switching to
                // another preset here.
                QuoteColumnAlias = true;

                SqlQuote1 = '[';
                SqlQuote2 = ']';

                IdentQuote1 = '[';
                IdentQuote2 = ']';

                MoneySuffix = "M";

                UseDbName = false;
                UseSchema = false;


                // No LimitClauseTemplate or RecordCountTemplate is set in this branch, so the
                // previous preset's templates remain; right after construction that means the
                // MsSqlServer OFFSET/FETCH template.
                UseAsInFrom = true;
                UseTableAlias = true;
                UseEntityContainerName = true;

                GroupByCalcColumns = true;
                SupportPaging = false;
            }
            else if (formatType == FormatType.Oracle)
            {
                SqlSyntax  = SqlSyntax.Oracle;
                // Oracle clears the paging template but keeps the windowed record count.
                LimitClauseTemplate = "";
                RecordCountTemplate = "COUNT(*) OVER()";
                // The \'-escaped .NET pattern fills in the value, while the double-quoted part is
                // passed through verbatim as Oracle's own TO_DATE mask, so the output holds both
                // the value and its mask.
                DateFormat     = @"TO_DATE(\'yyyy-MM-dd\', ""\'YYYY-MM-DD\'"")";
                DateTimeFormat = @"TO_DATE(\'yyyy-MM-dd HH:mm:ss\', ""\'YYYY-MM-DD HH24:MI:SS\'"")";
                TimeFormat = @"TO_DATE(\'HH:mm:ss\', ""\'HH24:MI:SS\'"")";

                QuoteTime = false;
                QuoteBool = false;

                SqlQuote1 = '"';
                SqlQuote2 = '"';
               
                IdentQuote1 = '"';
                IdentQuote2 = '"';
               
                TrueValue = "1";
                FalseValue = "0";

                UseDbName = false;
                UseSchema = true;

                UseAsInFrom = false;

                GroupByCalcColumns = true;
                // Caps generated identifier length for this dialect; the other presets have no
                // cap.
                MaxIdentLen = 28;
                SupportPaging = false;
                ParameterPrefix = ":";
            }
            else if (formatType == FormatType.MySql)
            {
                SqlSyntax   = SqlSyntax.MsSQL;
                // Same argument order as the MsSqlServer template; for example, 10 rows at offset
                // 20 give " LIMIT 10 OFFSET 20".
                LimitClauseTemplate = " LIMIT {0:d} OFFSET {1:d}";
                RecordCountTemplate = "";
                DateFormat     = @"yyyy-MM-dd";
                DateTimeFormat = @"yyyy-MM-dd HH:mm:ss";
                TimeFormat = @"HH:mm:ss";

                // TrueValue, FalseValue and UseTableAlias are not set in this branch, so they keep
                // the earlier preset's values, for example "1" and "0" after the constructor's
                // MsSqlServer preset.
                QuoteTime = true;
                QuoteBool = false;

                SqlQuote1 = '"';
                SqlQuote2 = '"';

                IdentQuote1 = '`';
                IdentQuote2 = '`';

                UseDbName = false;
                UseSchema = false;

                UseAsInFrom = true;

                OrderByStyle = OrderByStyles.Standart;

                GroupByCalcColumns = true;

                SupportPaging = false;
            }

        }

        /// <summary>
        /// Writes this class's elements after the base ones. Bools and chars go out as their
        /// ToString text ("True", "False" or a single character), which LoadNode reads back with
        /// Boolean.Parse and char.Parse. FormatType, UseTableAlias, RecordCountAlias and
        /// SubQueryLevel are not written, so after a load they keep the loading instance's values.
        /// </summary>
        protected override void SaveNodes(XmlWriter writer)
        {
            base.SaveNodes(writer);

            writer.WriteElementString("AddDirectJoins", AddDirectJoins.ToString());

            writer.WriteElementString("BracketJoins", bracketJoins.ToString());
            writer.WriteElementString("DefaultSchemaName", defaultSchemaName);
            writer.WriteElementString("GroupByCalcColumns", GroupByCalcColumns.ToString());
            writer.WriteElementString("IdentQuote1", IdentQuote1.ToString());
            writer.WriteElementString("IdentQuote2", IdentQuote2.ToString());

            writer.WriteElementString("LimitClauseTemplate", LimitClauseTemplate);
            writer.WriteElementString("ParameterPrefix", ParameterPrefix.ToString());
            writer.WriteElementString("PrefixUnicodeConsts", PrefixUnicodeConsts.ToString());
            writer.WriteElementString("RecordCountTemplate", RecordCountTemplate);

            writer.WriteElementString("SqlQuote1", sqlQuote1.ToString());
            writer.WriteElementString("SqlQuote2", sqlQuote2.ToString());
            writer.WriteElementString("SqlSyntax", sqlSyntax.ToString());
            writer.WriteElementString("SupportPaging", SupportPaging.ToString());
            writer.WriteElementString("UseAsInFrom", UseAsInFrom.ToString());
            writer.WriteElementString("UseDbName", useDbName.ToString());
            writer.WriteElementString("UseEntityContainerName", UseEntityContainerName.ToString());
            writer.WriteElementString("UseSchema", useSchema.ToString());
        }

        /// <summary>
        /// Handles one element per call, after the base class has seen the same name; names that
        /// match no branch here change nothing in this class. Malformed text throws: Boolean.Parse
        /// and char.Parse raise FormatException (char.Parse needs exactly one character), and
        /// Enum.Parse, which ignores case, raises ArgumentException for an unknown SqlSyntax name.
        /// Values go straight to the properties and never through FormatType, so no preset is rerun
        /// while loading.
        /// </summary>
        protected override void LoadNode(string nodeName, string nodeValue)
        {
            base.LoadNode(nodeName, nodeValue);

            if (Utils.TextEq(nodeName, "AddDirectJoins"))
                AddDirectJoins = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "BracketJoins"))
                BracketJoins = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "DefaultSchemaName"))
                DefaultSchemaName = nodeValue;
            else if (Utils.TextEq(nodeName, "GroupByCalcColumns"))
                GroupByCalcColumns = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "ParameterPrefix"))
                ParameterPrefix = nodeValue;
            else if (Utils.TextEq(nodeName, "PrefixUnicodeConsts"))
                PrefixUnicodeConsts = bool.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "IdentQuote1"))
                IdentQuote1 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "IdentQuote2"))
                IdentQuote2 = char.Parse(nodeValue);
            if (Utils.TextEq(nodeName, "SqlQuote1"))
                SqlQuote1 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "SqlQuote2"))
                SqlQuote2 = char.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "SqlSyntax"))
                SqlSyntax = (SqlSyntax)Enum.Parse(typeof(SqlSyntax), nodeValue, true);
            else if (Utils.TextEq(nodeName, "SupportPaging"))
                SupportPaging = Boolean.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "LimitClauseTemplate"))
                LimitClauseTemplate = nodeValue;
            else if (Utils.TextEq(nodeName, "RecordCountTemplate"))
                RecordCountTemplate = nodeValue;
            else if (Utils.TextEq(nodeName, "UseAsInFrom"))
                UseAsInFrom = bool.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseEntityContainerName"))
                UseEntityContainerName = bool.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseDbName"))
                UseDbName = bool.Parse(nodeValue);
            else if (Utils.TextEq(nodeName, "UseSchema"))
                UseSchema = bool.Parse(nodeValue);
        }

        //--------------------------

        public override void SaveToDictionary(IDictionary<string, object> dict )
        {
            // Base entries are added first; assigning through the indexer replaces any base entry
            // with the same key. Every value is stored as a string, bools as "True"/"False" and
            // chars as one-character strings. UseTableAlias, FormatType and RecordCountAlias are
            // not stored.
            base.SaveToDictionary(dict);

            dict["AddDirectJoins"] = AddDirectJoins.ToString();

            dict["BracketJoins"] = bracketJoins.ToString();
            dict["DefaultSchemaName"] = defaultSchemaName;
            dict["GroupByCalcColumns"] = GroupByCalcColumns.ToString();

            dict["ParameterPrefix"] = ParameterPrefix;
            dict["PrefixUnicodeConsts"] = PrefixUnicodeConsts.ToString();

            dict["SqlQuote1"] = sqlQuote1.ToString();
            dict["SqlQuote2"] = sqlQuote2.ToString();
            dict["IdentQuote1"] = IdentQuote1.ToString();
            dict["IdentQuote2"] = IdentQuote2.ToString();
            dict["SqlSyntax"] = sqlSyntax.ToString();
            dict["SupportPaging"] = SupportPaging.ToString();
            dict["LimitClauseTemplate"] = LimitClauseTemplate;
            dict["RecordCountTemplate"] = RecordCountTemplate;
            dict["UseAsInFrom"] = UseAsInFrom.ToString();
            dict["UseDbName"] = useDbName.ToString();
            dict["UseEntityContainerName"] = UseEntityContainerName.ToString();
            dict["UseSchema"] = useSchema.ToString();
        }

        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            // The base class reads the dictionary first; then every entry is checked here, and
            // keys that match no branch are skipped. Each value goes through ToString, so a null
            // value throws. A quote entry keeps only its first character, so an empty string
            // throws IndexOutOfRangeException and any extra characters are dropped.
            base.LoadFromDictionary(dict);
            foreach (KeyValuePair<string, object> kvp in dict)
            {
                if (Utils.TextEq("AddDirectJoins", kvp.Key))
                    AddDirectJoins = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("bracketJoins", kvp.Key))
                    BracketJoins = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("defaultSchemaName", kvp.Key))
                    DefaultSchemaName = kvp.Value.ToString();
                else if (Utils.TextEq("GroupByCalcColumns", kvp.Key))
                    GroupByCalcColumns = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("ParameterPrefix", kvp.Key))
                    ParameterPrefix = kvp.Value.ToString();
                else if (Utils.TextEq("PrefixUnicodeConsts", kvp.Key))
                    PrefixUnicodeConsts = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("identQuote1", kvp.Key))
                    IdentQuote1 = kvp.Value.ToString()[0];
                else if (Utils.TextEq("identQuote2", kvp.Key))
                    IdentQuote2 = kvp.Value.ToString()[0];

                else if (Utils.TextEq("sqlQuote1", kvp.Key))
                    sqlQuote1 = kvp.Value.ToString()[0];
                else if (Utils.TextEq("sqlQuote2", kvp.Key))
                    sqlQuote2 = kvp.Value.ToString()[0];
                else if (Utils.TextEq("sqlSyntax", kvp.Key))
                    sqlSyntax = (SqlSyntax)Enum.Parse(typeof(SqlSyntax), kvp.Value.ToString(), true);
                else if (Utils.TextEq("SupportPaging", kvp.Key))
                    SupportPaging = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("LimitClauseTemplate", kvp.Key))
                    LimitClauseTemplate = kvp.Value.ToString();
                else if (Utils.TextEq("RecordCountTemplate", kvp.Key))
                    RecordCountTemplate = kvp.Value.ToString();
                else if (Utils.TextEq("UseAsInFrom", kvp.Key))
                    UseAsInFrom = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("useDbName", kvp.Key))
                    useDbName = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("UseEntityContainerName", kvp.Key))
                    UseEntityContainerName = bool.Parse(kvp.Value.ToString());
                else if (Utils.TextEq("UseSchema", kvp.Key))
                    UseSchema = bool.Parse(kvp.Value.ToString());
            }
        }

        /// <summary>
        /// XOR of fields: equal bools cancel out. Identifier quotes, FormatType and RecordCountAlias
        /// are left out. A null string field throws here.
        /// </summary>
        public override int GetHashCode()
        {
            // Every field hashed here is also compared in Equals, so equal instances get equal
            // hashes even though Equals checks more fields.
            return AddDirectJoins.GetHashCode() ^ bracketJoins.GetHashCode() ^ defaultSchemaName.GetHashCode() ^
                   ParameterPrefix.GetHashCode() ^ PrefixUnicodeConsts.GetHashCode() ^
                   GroupByCalcColumns.GetHashCode() ^ sqlQuote1.GetHashCode() ^ sqlQuote2.GetHashCode() ^
                   sqlSyntax.GetHashCode() ^
                   LimitClauseTemplate.GetHashCode() ^ RecordCountTemplate.GetHashCode() ^ UseAsInFrom.GetHashCode() ^
                   useDbName.GetHashCode() ^ UseEntityContainerName.GetHashCode() ^ UseSchema.GetHashCode() ^
                   UseTableAlias.GetHashCode();
        }

        /// <summary>
        /// Equality compares each dialect setting of this class.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Anything that is not a DbQueryFormats, including null, is unequal.
            DbQueryFormats that = obj as DbQueryFormats;

            if (that == null)
                return false;

            // Strings are compared by value with ==. FormatType, RecordCountAlias, SubQueryLevel
            // and inherited settings such as date formats or SupportPaging are not compared, so
            // two instances that differ only in those are equal.
            return AddDirectJoins == that.AddDirectJoins && bracketJoins == that.bracketJoins &&
                   defaultSchemaName == that.defaultSchemaName && ParameterPrefix == that.ParameterPrefix &&
                   PrefixUnicodeConsts == that.PrefixUnicodeConsts && GroupByCalcColumns == that.GroupByCalcColumns &&
                   sqlQuote1 == that.sqlQuote1 && sqlQuote2 == that.sqlQuote2 &&
                   identQuote1 == that.identQuote1 && identQuote2 == that.identQuote2 && sqlSyntax == that.sqlSyntax &&
                   LimitClauseTemplate == that.LimitClauseTemplate && RecordCountTemplate == that.RecordCountTemplate &&
                   UseAsInFrom == that.UseAsInFrom && UseTableAlias == that.UseTableAlias && useDbName == that.useDbName &&
                   UseEntityContainerName == that.UseEntityContainerName && UseSchema == that.UseSchema;
        }

        //-------------------------------------
        //        Properties
        //---------------------------------------
        /// <summary>
        /// Gets or sets the template to build part of SQL query with limitation on the number of returned records.
        /// </summary>
        /// <value>The limit clause template.</value>
        public string LimitClauseTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to build prert of SQL query with total record count according to the query
        /// </summary>
        /// <value>The record count template.</value>
        public string RecordCountTemplate { get; set; }

        /// <summary>
        /// Set by the constructor and carried by CopyFrom, but not saved, loaded, compared or
        /// touched by any preset.
        /// </summary>
        public string RecordCountAlias { get; set; }

        /// <summary>
        /// DefaultValue only tells designers and serializers the reset value; it assigns nothing to
        /// the field.
        /// </summary>
        [DefaultValue('\"')]
        public char SqlQuote1
        {
            get { return sqlQuote1; }
            set { sqlQuote1 = value; }
        }

        [DefaultValue('\"')]
        public char SqlQuote2
        {
            get { return sqlQuote2; }
            set { sqlQuote2 = value; }
        }

        /// <summary>
        /// The constructor's MsSqlServer preset sets this to '[', so a new instance does not hold
        /// this DefaultValue.
        /// </summary>
        [DefaultValue('\"')]        
        public char IdentQuote1
        {
            get { return identQuote1; }
            set
            {
                identQuote1 = value;
            }
        }

        [DefaultValue('\"')]        
        public char IdentQuote2
        {
            get { return identQuote2; }
            set
            {
                identQuote2 = value;
            }
        }

        [DefaultValue(SqlSyntax.MsSQL)]
        public SqlSyntax SqlSyntax
        {
            get { return sqlSyntax; }
            set { sqlSyntax = value; }
        }

        [DefaultValue(true)]
        public bool UseSchema
        {
            get { return useSchema; }
            set { useSchema = value; }
        }

        [DefaultValue(false)]
        public bool UseDbName
        {
            get { return useDbName; }
            set { useDbName = value; }
        }

        [DefaultValue("")]
        public string DefaultSchemaName
        {
            get { return defaultSchemaName; }
            set { defaultSchemaName = value; ; }
        }

        /// <summary>
        /// Setting this reruns SetDefaultFormats, which replaces the quotes, syntax, templates and
        /// other preset values, so set it before any single property you want to keep. Assigning
        /// EntityFramework reads back as EntitySql.
        /// </summary>
        public FormatType FormatType
        {
            get { return _formatType; }
            set
            {
                _formatType = value; 
                SetDefaultFormats(_formatType);
            }
        }

        [DefaultValue(true)]
        public bool BracketJoins
        {
            get { return bracketJoins; }
            set { bracketJoins = value; }
        }

        [DefaultValue(true)]
        public bool UseAsInFrom
        {
            get { return _useAsInFrom; }
            set { _useAsInFrom = value; }
        }

        [DefaultValue(true)]
        public bool UseTableAlias
        {
            get { return _useTableAlias; }
            set { _useTableAlias = value; }
        }

        [DefaultValue(false)]
        public bool UseEntityContainerName
        {
            get { return _useEntityContainerName; }
            set { _useEntityContainerName = value; }
        }

        [DefaultValue(true)]
        public bool GroupByCalcColumns
        {
            get { return _groupByCalcColumns; }
            set { _groupByCalcColumns = value; }
        }

        /// <summary>
        /// Although the DefaultValue is false, the constructor's MsSqlServer preset turns this on.
        /// </summary>
        [DefaultValue(false)]
        public bool PrefixUnicodeConsts
        {
            get { return _prefixUnicodeConsts; }
            set { _prefixUnicodeConsts = value; }
        }

        public string ParameterPrefix
        {
            get { return _parameterPrefix; }
            set { _parameterPrefix = value; }
        }

        /// <summary>
        /// Determines if EasyQuery should add <![CDATA[ JOIN ]]> statements in first level of select query directly
        /// to FROM clause of the query if possible.
        /// </summary>
        /// <value><c>true</c> if EasyQuery should use direct joins; otherwise, <c>false</c>.</value>
        [DefaultValue(false)]
        public bool AddDirectJoins { get; set; }
    }

}
