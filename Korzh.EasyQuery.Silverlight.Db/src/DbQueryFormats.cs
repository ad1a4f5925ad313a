/*
 * Holds the SQL dialect settings used when query text is generated: quote characters, syntax
 * family, paging and record-count templates, schema and alias flags, and the parameter prefix.
 * SetDefaultFormats loads a preset for each dialect, and the FormatType setter reruns it, so
 * assigning FormatType overwrites earlier custom values. Settings move between instances with
 * CopyFrom, through XML elements with SaveNodes and LoadNode, and through string-valued
 * dictionaries with SaveToDictionary and LoadFromDictionary. Each of these calls the base class
 * first for the shared settings. Equals and GetHashCode let two instances be checked for the same
 * dialect configuration.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;

namespace Korzh.EasyQuery.Silverlight.Db {
  public class DbQueryFormats : QueryFormats {

    
    /// <summary>
    /// These initializers run before the constructor. Its SetDefaultFormats(MsSqlServer) call turns
    /// both identifier quotes into square brackets and keeps the double quote for SqlQuote1 and
    /// SqlQuote2.
    /// </summary>
    private char sqlQuote1 = '"';
    private char sqlQuote2 = '"';
    private char identQuote1 = '"';
    private char identQuote2 = '"';

    private SqlSyntax sqlSyntax = SqlSyntax.ANSI;

    private bool useSchema = true;
    private string defaultSchemaName = "";
    private bool bracketJoins = true;

    private bool _useAsInFrom = true;
    private bool _useTableAlias = true;
    private bool _groupByCalcColumns = true;
    /// <summary>
    /// SetDefaultFormats resets the prefix to @ at the start of every call, and only the Oracle
    /// preset changes it, to a colon.
    /// </summary>
    private string _parameterPrefix = "@";

    /// <summary>
    /// SetDefaultFormats never touches AddDirectJoins or RecordCountAlias, so the values set here
    /// survive later dialect changes. The SQL Server preset is applied afterwards.
    /// </summary>
    public DbQueryFormats() {
      SupportPaging = false;
      AddDirectJoins = false;
      RecordCountAlias = "T0TA1R3C";
      SetDefaultFormats(FormatType.MsSqlServer);
    }

    private static DbQueryFormats _defaultFormats;
    /// <summary>
    /// The instance is created on first access and the same one is returned afterwards, so a change
    /// made through it is seen by every later caller of Default.
    /// </summary>
    public static DbQueryFormats Default {
      get {
        if (_defaultFormats == null) {
          _defaultFormats = new DbQueryFormats();
          _defaultFormats.SetDefaultFormats(FormatType.MsSqlServer);
        }
        return _defaultFormats;
      }
    }

    /// <summary>
    /// When the source is only a QueryFormats, the base settings are copied and the dialect members
    /// declared here keep their current values.
    /// </summary>
    public override void CopyFrom(QueryFormats source) {
      base.CopyFrom(source);
      DbQueryFormats src = source as DbQueryFormats;
      if (src == null) return;
      this.AddDirectJoins = src.AddDirectJoins;
      this.BracketJoins = src.BracketJoins;
      this.DefaultSchemaName = src.DefaultSchemaName;
      this.GroupByCalcColumns = src.GroupByCalcColumns;
      this.IdentQuote1 = src.IdentQuote1;
      this.IdentQuote2 = src.IdentQuote2;
      this.ParameterPrefix = src.ParameterPrefix;
      this.PrefixUnicodeConsts = src.PrefixUnicodeConsts;
      // This assigns the field and not the FormatType property, because the property setter would
      // rerun SetDefaultFormats and overwrite the values already copied above.
      _formatType = src.FormatType;
      LimitClauseTemplate = src.LimitClauseTemplate;
      RecordCountTemplate = src.RecordCountTemplate;
      RecordCountAlias = src.RecordCountAlias;
      this.SqlQuote1 = src.SqlQuote1;
      this.SqlQuote2 = src.SqlQuote2;
      this.SqlSyntax = src.SqlSyntax;
      this.SupportPaging = src.SupportPaging;
      this.UseAsInFrom = src.UseAsInFrom;
      this.UseDbName = src.UseDbName;
      this.UseEntityContainerName = src.UseEntityContainerName;
      this.UseSchema = src.UseSchema;
      this.UseTableAlias = src.UseTableAlias;
    }

    /// <summary>
    /// Sets the values each dialect names; the parameter prefix, identifier cap and money suffix,
    /// which only some dialects set, first go back to their defaults, and anything else left out
    /// keeps its earlier value from the previous format.
    /// </summary>
    public void SetDefaultFormats(FormatType formatType) {
      _formatType = formatType;
      // Example: going from EntitySql to Oracle clears MoneySuffix from M to empty and sets
      // MaxIdentLen to 28. QuoteColumnAlias, UseTableAlias and UseEntityContainerName stay true,
      // because only the EntitySql preset assigns them.
      ParameterPrefix = "@"; MaxIdentLen = 0; MoneySuffix = "";

      // Access delimits date and time literals with # marks and uses square brackets for both
      // quote pairs. Both the paging template and the count template are set to empty strings.
      if (formatType == FormatType.MsAccess) {
        SqlSyntax = Silverlight.Db.SqlSyntax.ANSI;
        LimitClauseTemplate = "";
        RecordCountTemplate = "";
        DateFormat = "#yyyy-MM-dd#";
        DateTimeFormat = "#yyyy-MM-dd HH:mm#";
        TimeFormat = "#HH:mm#";
        TrueValue = "true"; FalseValue = "false";
        QuoteTime = false; QuoteBool = false;
        SqlQuote1 = '['; SqlQuote2 = ']';
        IdentQuote1 = '['; IdentQuote2 = ']';
        UseDbName = false; UseSchema = false; UseAsInFrom = true;
        GroupByCalcColumns = true;
        OrderByStyle = OrderByStyles.First;
        SupportPaging = false;
      }
      else if (formatType == FormatType.MsSqlServer) {
        SqlSyntax = Silverlight.Db.SqlSyntax.ANSI;
        // {0} is the row count and {1} is the offset, the same order as in the MySQL template.
        // Formatting with 10 and 20 gives " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY".
        LimitClauseTemplate = " OFFSET {1:d} ROWS FETCH NEXT {0:d} ROWS ONLY";
        RecordCountTemplate = "COUNT(*) OVER()";
        DateFormat = "yyyy-MM-dd";
        DateTimeFormat = "yyyy-MM-dd HH:mm";
        TimeFormat = "HH:mm";
        TrueValue = "1"; FalseValue = "0";
        OrderByStyle = OrderByStyles.AllExpr;
        QuoteTime = true; QuoteBool = false;
        SqlQuote1 = '\"'; SqlQuote2 = '\"';
        IdentQuote1 = '['; IdentQuote2 = ']';
        UseDbName = false; UseSchema = true; UseAsInFrom = true;
        GroupByCalcColumns = true;
        SupportPaging = false;
        // No other preset sets this flag back, so once the SQL Server preset has run it stays on
        // under every later dialect.
        PrefixUnicodeConsts = true;
      }
      else if (formatType == FormatType.EntityFramework
        || formatType == FormatType.EntitySql
        ) {
        // EntityFramework is stored as EntitySql, so FormatType reads back EntitySql whichever of
        // the two was chosen.
        _formatType = FormatType.EntitySql;
        SqlSyntax = Silverlight.Db.SqlSyntax.EntitySQL;
        // In .NET custom date formats the double-quoted word is literal text and each
        // backslash-apostrophe pair is a literal apostrophe. The output is therefore the word
        // DATETIME followed by the date inside single quotes.
        DateFormat = "\"DATETIME\"\\\'yyyy-MM-dd\\\'";
        DateTimeFormat = "\"DATETIME\"\\\'yyyy-MM-dd HH:mm\\\'";
        TimeFormat = "\"TIME\"\\\'HH:mm\\\'";
        OrderByStyle = OrderByStyles.AllExpr;
        TrueValue = "true";
        FalseValue = "false";
        QuoteTime = false; QuoteBool = false;
        QuoteColumnAlias = true;
        SqlQuote1 = '['; SqlQuote2 = ']';
        IdentQuote1 = '['; IdentQuote2 = ']';
        // This is the only preset that sets MoneySuffix; every other call leaves it empty through
        // the reset at the top.
        MoneySuffix = "M";

        UseDbName = false; UseSchema = false; UseAsInFrom = true;
        UseTableAlias = true; UseEntityContainerName = true;
        GroupByCalcColumns = true;
        SupportPaging = false;
      }
      else if (formatType == FormatType.Oracle) {
        SqlSyntax = Silverlight.Db.SqlSyntax.Oracle;
        LimitClauseTemplate = "";
        RecordCountTemplate = "COUNT(*) OVER()";
        // The double-quoted part is literal text for the .NET formatter, so the Oracle mask inside
        // TO_DATE is written out unchanged. Only the .NET pattern before it is replaced by the
        // value.
        DateFormat = "TO_DATE(\\\'yyyy-MM-dd\\\', \"\\\'YYYY-MM-DD\\\'\")";
        DateTimeFormat = "TO_DATE(\\\'yyyy-MM-dd HH:mm:ss\\\', \"\\\'YYYY-MM-DD HH24:MI:SS\\\'\")";
        TimeFormat = "TO_DATE(\\\'HH:mm:ss\\\', \"\\\'HH24:MI:SS\\\'\")";
        QuoteTime = false; QuoteBool = false;
        SqlQuote1 = '\"'; SqlQuote2 = '\"';
        IdentQuote1 = '\"'; IdentQuote2 = '\"';
        TrueValue = "1"; FalseValue = "0";
        // Oracle is the only preset that turns UseAsInFrom off.
        UseDbName = false; UseSchema = true; UseAsInFrom = false;
        GroupByCalcColumns = true;
        // Oracle is the only preset with an identifier length cap; every other call resets
        // MaxIdentLen to 0.
        MaxIdentLen = 28;
        SupportPaging = false;
        ParameterPrefix = ":";
      }

      else if (formatType == FormatType.MySql) {
        SqlSyntax = Silverlight.Db.SqlSyntax.ANSI;
        // Formatting with 10 and 20 gives " LIMIT 10 OFFSET 20".
        LimitClauseTemplate = " LIMIT {0:d} OFFSET {1:d}";
        RecordCountTemplate = "";
        DateFormat = "yyyy-MM-dd";
        DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        TimeFormat = "HH:mm:ss";
        QuoteTime = true; QuoteBool = false;
        SqlQuote1 = '\"'; SqlQuote2 = '\"';
        // MySQL quotes identifiers with backticks, while string quotes stay as double quotes.
        IdentQuote1 = '`'; IdentQuote2 = '`';
        UseDbName = false; UseSchema = false; UseAsInFrom = true;
        OrderByStyle = OrderByStyles.First;
        GroupByCalcColumns = true;
        SupportPaging = false;
      }
    }

    /// <summary>
    /// Each setting is written as an element whose text is the value's ToString form, so booleans
    /// become True or False and SqlSyntax becomes its enum name. LoadNode reads back the same
    /// element names.
    /// </summary>
    protected override void SaveNodes(XmlWriter writer) {
      base.SaveNodes(writer);
      writer.WriteElementString("AddDirectJoins", AddDirectJoins.ToString());
      writer.WriteElementString("BracketJoins", bracketJoins.ToString());
      writer.WriteElementString("DefaultSchemaName", defaultSchemaName);
      writer.WriteElementString("GroupByCalcColumns", GroupByCalcColumns.ToString());
      writer.WriteElementString("IdentQuote1", identQuote1.ToString());
      writer.WriteElementString("IdentQuote2", identQuote2.ToString());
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
    /// The base class sees every node first. Names that match none of the branches here are
    /// ignored, and a boolean node whose text is not a boolean makes bool.Parse throw
    /// FormatException.
    /// </summary>
    protected override void LoadNode(string nodeName, string nodeValue) {
      base.LoadNode(nodeName, nodeValue);
      if (Utils.TextEq(nodeName, "AddDirectJoins")) {
        AddDirectJoins = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "BracketJoins")) {
        BracketJoins = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "DefaultSchemaName")) {
        DefaultSchemaName = nodeValue;
      }
      else if (Utils.TextEq(nodeName, "GroupByCalcColumns")) {
        GroupByCalcColumns = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "ParameterPrefix")) {
        ParameterPrefix = nodeValue;
      }
      else if (Utils.TextEq(nodeName, "PrefixUnicodeConsts")) {
        PrefixUnicodeConsts = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "IdentQuote1")) {
        // char.TryParse fails for text that is not exactly one character, and in that case it
        // stores '\0' in the field without throwing.
        char.TryParse(nodeValue, out identQuote1);
      }
      else if (Utils.TextEq(nodeName, "IdentQuote2")) {
        char.TryParse(nodeValue, out identQuote2);
      }


      if (Utils.TextEq(nodeName, "SqlQuote1")) {
        char.TryParse(nodeValue, out sqlQuote1);
      }
      else if (Utils.TextEq(nodeName, "SqlQuote2")) {
        char.TryParse(nodeValue, out sqlQuote2);
      }
      else if (Utils.TextEq(nodeName, "SqlSyntax")) {
        // Enum names are matched ignoring case; an unknown name throws ArgumentException.
        SqlSyntax = (SqlSyntax)System.Enum.Parse(typeof(SqlSyntax), nodeValue, true);
      }
      else if (Utils.TextEq(nodeName, "SupportPaging")) {
        SupportPaging = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "LimitClauseTemplate")) {
        LimitClauseTemplate = nodeValue;
      }
      else if (Utils.TextEq(nodeName, "RecordCountTemplate")) {
        RecordCountTemplate = nodeValue;
      }
      else if (Utils.TextEq(nodeName, "UseAsInFrom")) {
        UseAsInFrom = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "UseEntityContainerName")) {
        UseEntityContainerName = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "UseDbName")) {
        UseDbName = bool.Parse(nodeValue);
      }
      else if (Utils.TextEq(nodeName, "UseSchema")) {
        UseSchema = bool.Parse(nodeValue);
      }
    }

    /// <summary>
    /// Stores the same settings as SaveNodes, each as a string, alongside the entries the base
    /// class adds.
    /// </summary>
    public override void SaveToDictionary(IDictionary<string, object> dict) {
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

    /// <summary>
    /// Every entry is checked, including those meant for the base class, and unrecognised keys are
    /// skipped. Values are converted with ToString, so a null value throws NullReferenceException.
    /// </summary>
    public override void LoadFromDictionary(IDictionary<string, object> dict) {
      base.LoadFromDictionary(dict);
      foreach (KeyValuePair<string, object> pair in dict) {
        if (Utils.TextEq("AddDirectJoins", pair.Key)) {
          AddDirectJoins = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("bracketJoins", pair.Key)) {
          bracketJoins = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("defaultSchemaName", pair.Key)) {
          defaultSchemaName = pair.Value.ToString();
        }
        else if (Utils.TextEq("GroupByCalcColumns", pair.Key)) {
          GroupByCalcColumns = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("ParameterPrefix", pair.Key)) {
          ParameterPrefix = pair.Value.ToString();
        }
        else if (Utils.TextEq("PrefixUnicodeConsts", pair.Key)) {
          PrefixUnicodeConsts = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("identQuote1", pair.Key)) {
          // Only the first character of the text is kept. An empty string throws
          // IndexOutOfRangeException here, whereas LoadNode tolerates bad quote text.
          IdentQuote1 = pair.Value.ToString()[0];
        }
        else if (Utils.TextEq("identQuote2", pair.Key)) {
          IdentQuote2 = pair.Value.ToString()[0];
        }
        else if (Utils.TextEq("sqlQuote1", pair.Key)) {
          sqlQuote1 = pair.Value.ToString()[0];
        }
        else if (Utils.TextEq("sqlQuote2", pair.Key)) {
          sqlQuote2 = pair.Value.ToString()[0];
        }
        else if (Utils.TextEq("sqlSyntax", pair.Key)) {
          sqlSyntax = (SqlSyntax)System.Enum.Parse(typeof(SqlSyntax), pair.Value.ToString(), true);
        }
        else if (Utils.TextEq("SupportPaging", pair.Key)) {
          SupportPaging = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("LimitClauseTemplate", pair.Key)) {
          LimitClauseTemplate = pair.Value.ToString();
        }
        else if (Utils.TextEq("RecordCountTemplate", pair.Key)) {
          RecordCountTemplate = pair.Value.ToString();
        }
        else if (Utils.TextEq("UseAsInFrom", pair.Key)) {
          UseAsInFrom = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("useDbName", pair.Key)) {
          useDbName = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("UseEntityContainerName", pair.Key)) {
          UseEntityContainerName = bool.Parse(pair.Value.ToString());
        }
        else if (Utils.TextEq("UseSchema", pair.Key)) {
          UseSchema = bool.Parse(pair.Value.ToString());
        }
      }
    }

    /// <summary>
    /// Combines the fields with XOR, so two equal flags cancel each other out.
    /// </summary>
    public override int GetHashCode() {
      int result = base.GetHashCode();
      // Booleans hash to 1 and 0, so when AddDirectJoins and BracketJoins are both true their 1 ^
      // 1 gives 0, the same result as both false. The identifier quotes are compared in Equals but
      // left out of this hash.
      result = result
             ^ AddDirectJoins.GetHashCode()
             ^ bracketJoins.GetHashCode()
             ^ defaultSchemaName.GetHashCode() 
             ^ ParameterPrefix.GetHashCode()
             ^ PrefixUnicodeConsts.GetHashCode()
             ^ GroupByCalcColumns.GetHashCode()
             ^ sqlQuote1.GetHashCode()
             ^ sqlQuote2.GetHashCode()
             ^ sqlSyntax.GetHashCode()
             ^ LimitClauseTemplate.GetHashCode()
             ^ RecordCountTemplate.GetHashCode()
             ^ UseAsInFrom.GetHashCode()
             ^ useDbName.GetHashCode()
             ^ UseEntityContainerName.GetHashCode()
             ^ UseSchema.GetHashCode()
             ^ UseTableAlias.GetHashCode();
      return result;
    }

    /// <summary>
    /// Equality compares the base settings and each dialect setting of this class.
    /// </summary>
    public override bool Equals(object obj) {
      // A null argument or an object of another type is never equal.
      var that = obj as DbQueryFormats;
      if (that == null) return false;
      // Only the members listed below are compared; FormatType, RecordCountAlias and the
      // base-class settings do not enter the result. String members use ==, which is a
      // case-sensitive ordinal comparison.
      return AddDirectJoins == that.AddDirectJoins
          && bracketJoins == that.bracketJoins
          && defaultSchemaName == that.defaultSchemaName
          && ParameterPrefix == that.ParameterPrefix
          && PrefixUnicodeConsts == that.PrefixUnicodeConsts
          && GroupByCalcColumns == that.GroupByCalcColumns
          && sqlQuote1 == that.sqlQuote1
          && sqlQuote2 == that.sqlQuote2
          && identQuote1 == that.identQuote1
          && identQuote2 == that.identQuote2
          && sqlSyntax == that.sqlSyntax
          && LimitClauseTemplate == that.LimitClauseTemplate
          && RecordCountTemplate == that.RecordCountTemplate
          && UseAsInFrom == that.UseAsInFrom
          && UseTableAlias == that.UseTableAlias
          && useDbName == that.useDbName
          && UseEntityContainerName == that.UseEntityContainerName
          && UseSchema == that.UseSchema;
    }

    /// <summary>
    /// This is a composite format template for the paging clause; the Access and Oracle presets
    /// store an empty string in it.
    /// </summary>
    public string LimitClauseTemplate { get; set; }

    public string RecordCountTemplate { get; set; }

    /// <summary>
    /// SetDefaultFormats never touches this value, so the constructor's value survives every
    /// dialect change.
    /// </summary>
    public string RecordCountAlias { get; set; }

    /// <summary>
    /// DefaultValue only informs designers and serializers of the default; it does not assign the
    /// field.
    /// </summary>
    [DefaultValue('"')]
    public char SqlQuote1 {
      get { return sqlQuote1; }
      set { sqlQuote1 = value; }
    }

    [DefaultValue('"')]
    public char SqlQuote2 {
      get { return sqlQuote2; }
      set { sqlQuote2 = value; }
    }

    /// <summary>
    /// After construction this holds '[' from the SQL Server preset, not the double quote that the
    /// attribute names.
    /// </summary>
    [DefaultValue('"')]
    public char IdentQuote1 {
      get { return identQuote1; }
      set { identQuote1 = value; }
    }

    [DefaultValue('"')]
    public char IdentQuote2 {
      get { return identQuote2; }
      set { identQuote2 = value; }
    }

    [DefaultValue(SqlSyntax.ANSI)]
    public SqlSyntax SqlSyntax {
      get { return sqlSyntax; }
      set { sqlSyntax = value; }
    }

    [DefaultValue(true)]
    public bool UseSchema {
      get { return useSchema; }
      set { useSchema = value; }
    }

    [DefaultValue(false)]
    public bool UseDbName {
      get { return useDbName; }
      set { useDbName = value; }
    }

    [DefaultValue("")]
    public string DefaultSchemaName {
      get { return defaultSchemaName; }
      set { defaultSchemaName = value; }
    }

    /// <summary>
    /// Assigning any value reruns SetDefaultFormats, which overwrites quotes, templates and flags
    /// set earlier, and choosing EntityFramework reads back as EntitySql. Set this before any
    /// custom values.
    /// </summary>
    public FormatType FormatType {
      get { return _formatType; }
      set {
        _formatType = value;
        SetDefaultFormats(_formatType);
      }
    }

    [DefaultValue(true)]
    public bool BracketJoins {
      get { return bracketJoins; }
      set { bracketJoins = value; }
    }

    [DefaultValue(true)]
    public bool UseAsInFrom {
      get {
        return _useAsInFrom;
      }
      set {
        _useAsInFrom = value;
      }
    }

    [DefaultValue(true)]
    public bool UseTableAlias {
      get {
        return _useTableAlias;
      }
      set {
        _useTableAlias = value;
      }
    }

    /// <summary>
    /// Only the EntitySql preset turns this on, and no preset turns it off again.
    /// </summary>
    [DefaultValue(false)]
    public bool UseEntityContainerName {
      get {
        return _useEntityContainerName;
      }
      set {
        _useEntityContainerName = value;
      }
    }

    [DefaultValue(true)]
    public bool GroupByCalcColumns {
      get {
        return _groupByCalcColumns;
      }
      set {
        _groupByCalcColumns = value;
      }
    }

    /// <summary>
    /// The attribute names false, but every instance starts with true because the constructor
    /// applies the SQL Server preset.
    /// </summary>
    [DefaultValue(false)]
    public bool PrefixUnicodeConsts {
      get {
        return _prefixUnicodeConsts;
      }
      set {
        _prefixUnicodeConsts = value;
      }
    }
    public string ParameterPrefix {
      get {
        return _parameterPrefix;
      }
      set {
        _parameterPrefix = value;
      }
    }

    [DefaultValue(false)]
    public bool AddDirectJoins { get; set; }
    protected internal int SubQueryLevel;
    private bool useDbName;
    private FormatType _formatType;
    private bool _useEntityContainerName;
    private bool _prefixUnicodeConsts;
  }

}
