/*
 * Holds a query's result columns, sort order, condition tree and parameters, and moves them to and
 * from XML, a dictionary form and .NET serialization. The Model setter, Clear and both loaders go
 * through CoreClear, which builds a new root predicate and a new extra-conditions predicate with
 * the current model. The loaders read both column lists into one shared map of saved sort indexes,
 * and RestoreSortOrder rebuilds SortedColumns once every column exists. OnColumnChanged and
 * OnColumnListChanged turn column changes into ColumnsChanged and SortOrderChanged events. The
 * virtual Create methods let derived query types supply their own columns, conditions and
 * expressions, and DictUtils reads the dictionary values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A query over a data model: result columns, sorting, conditions and parameters. It is saved
    /// as a "query" element holding Columns, JustSortedColumns and Conditions (and what the
    /// derived classes add in SaveNodes), or as a dictionary with the same content.
    /// </summary>
    [Serializable]
    public class Query
    {
        /// <summary>
        /// Thrown by CheckDataModel and Validate, with a message naming the column or the condition
        /// number that failed.
        /// </summary>
        public class Error : Exception
        {
            public Error(string message) : base(message) { }
        }

        /// <summary>
        /// Flags combine with |. The file and string methods pass IncludeOptions | IncludeFormats
        /// (value 3), and SaveNodes tests only IncludeOptions.
        /// </summary>
        [Flags]
        public enum RWOptions
        {
            None = 0,
            IncludeOptions = 1,
            IncludeFormats = 2,
            WithoutSchema = 4,
            WithoutSQL = 8
        }

        /// <summary>
        /// CoreClear replaces this with a new Predicate, so a reference to the old root taken
        /// before Clear, a model change or a load no longer belongs to the query.
        /// </summary>
        protected Predicate root;

        /// <summary>
        /// The Create methods read this field when they are called, so objects created before a
        /// model change keep the old model.
        /// </summary>
        private DataModel model;
        private readonly Query parent;
        /// <summary>
        /// Rebuilt by CoreClear like the root, and checked by Validate together with it.
        /// </summary>
        private Predicate extraConditions;
        private readonly ColumnList columns;
        private readonly SortedColumnList sortedColumns;
        /// <summary>
        /// Saved as "JustSortedColumns". In XML it is written only when not empty, but
        /// SaveToDictionary always writes it.
        /// </summary>
        private readonly ColumnList justSortedColumns;
        /// <summary>
        /// Filled through AddParams, which skips IDs already present, and emptied by CoreClear.
        /// </summary>
        private readonly QueryParamList queryParams = new QueryParamList();
        private readonly QueryOptions options;
        /// <summary>
        /// Used by Texts only while the query has no model.
        /// </summary>
        private readonly TextResourceList texts = new TextResourceList();

        /// <summary>Makes a query; parentQuery is the query a sub-query belongs to (or null).</summary>
        public Query(Query parentQuery)
        {
            // The three lists must exist before CoreClear runs, because it clears them.
            parent = parentQuery;
            columns = new ColumnList(this);
            sortedColumns = new SortedColumnList(this);
            justSortedColumns = new ColumnList(this);
            // CreateOptionsObject and CoreClear are virtual and run here, before the body of any
            // derived constructor, so overrides must not depend on fields that body sets.
            options = CreateOptionsObject();
            CoreClear();
        }

        public string ID { get; set; } = "";
        public string QueryName { get; set; } = "";

        /// <summary>Setting another model clears the query.</summary>
        public DataModel Model
        {
            get { return model; }
            set
            {
                // The check runs before the assignment, so an override that throws leaves the old
                // model and content in place.
                if (value != null)
                    CheckModelObject(value);
                model = value;
                // Unlike Clear, this clear raises only ModelChanged, not ConditionsChanged or
                // ColumnsChanged.
                CoreClear();
                if (ModelChanged != null)
                    ModelChanged(this, EventArgs.Empty);
            }
        }

        public Query Parent { get { return parent; } }
        public Predicate Root { get { return root; } }
        public ColumnList Columns { get { return columns; } }
        public SortedColumnList SortedColumns { get { return sortedColumns; } }
        public ColumnList JustSortedColumns { get { return justSortedColumns; } }

        /// <summary>Extra text for the SELECT list, set by the builders.</summary>
        public string ExtraColumns { get; set; } = "";

        /// <summary>Conditions added to the generated WHERE besides the query's own (not saved with the query).</summary>
        public Predicate ExtraConditions { get { return extraConditions; } }

        public QueryParamList Params { get { return queryParams; } }
        public QueryOptions Options { get { return options; } }
        public QueryFormats Formats { get { return GetFormats(); } }
        public TextResourceList Texts { get { return model != null ? model.Texts : texts; } }

        /// <summary>When true, the options are always saved and loaded with the query.</summary>
        public bool StoreOptions { get; set; }

        public event ConditionsChangedEventHandler ConditionsChanged;
        public event ColumnsChangedEventHandler ColumnsChanged;
        public event SortOrderChangedEventHandler SortOrderChanged;
        public event EventHandler ModelChanged;

        /// <summary>
        /// The sender of the event is the changed condition. OnSubQueryConditionsChanged and
        /// OnQueryChanged pass the query instead.
        /// </summary>
        internal void OnConditionsChanged(Condition condition)
        {
            if (ConditionsChanged != null)
                ConditionsChanged(condition, EventArgs.Empty);
        }

        protected void OnSubQueryConditionsChanged(EventArgs e)
        {
            if (ConditionsChanged != null)
                ConditionsChanged(this, e);
        }

        /// <summary>A change of a column's sorting (3) is a change of the sort order and of the column.</summary>
        internal void OnColumnChanged(Column column, int changeKind)
        {
            if (changeKind == 3)
                SortOrderChanged?.Invoke(column, EventArgs.Empty);
            ColumnsChanged?.Invoke(column, EventArgs.Empty);
        }

        /// <summary>
        /// A change of the SortedColumns list counts only as a sort-order change. Changes to
        /// Columns or JustSortedColumns raise ColumnsChanged.
        /// </summary>
        internal void OnColumnListChanged(ColumnList list)
        {
            if (list == sortedColumns)
                SortOrderChanged?.Invoke(list, EventArgs.Empty);
            else
                ColumnsChanged?.Invoke(list, EventArgs.Empty);
        }

        public void CheckDataModel()
        {
            if (model == null)
                throw new Error("The query has no data model");
        }

        /// <summary>Checks that every column has an expression and every enabled condition an operator and its operands,
        /// and collects the parameters of the attributes the query uses.</summary>
        public void Validate()
        {
            // Checks run in this order and stop at the first Error. Parameters already added stay,
            // and a repeated Validate adds no duplicates because AddParams skips known IDs.
            CheckDataModel();
            foreach (Column column in columns)
                if (column.Expr == null)
                    throw new Error("Column \"" + column.Caption + "\" has no expression");
            foreach (Column column in justSortedColumns)
                if (column.Expr == null)
                    throw new Error("Column \"" + column.Caption + "\" has no expression");
            ValidatePredicate(root);
            ValidatePredicate(extraConditions);
            foreach (Column column in columns)
                if (column.BaseAttr != null)
                    AddAttributeParams(column.BaseAttr);
        }

        private void ValidatePredicate(Predicate predicate)
        {
            // A disabled condition is skipped together with everything under it when it is a
            // group.
            foreach (Condition cond in predicate.Conditions) {
                if (!cond.Enabled)
                    continue;
                if (cond is Predicate) {
                    ValidatePredicate((Predicate)cond);
                    continue;
                }
                SimpleCondition simple = cond as SimpleCondition;
                // Conditions that are neither groups nor simple conditions pass without a check.
                if (simple == null)
                    continue;
                if (simple.Operator == null || simple.BaseExpr == null)
                    throw new Error("Condition " + cond.FullNum + " has no operator or no expression");
                // The first expression is the base expression and each operand needs one more. An
                // operator with 2 operands therefore needs at least 3 expressions, and 2 gives the
                // "lacks a value" error.
                if (simple.Expressions.Count < simple.Operator.Operands.Count + 1)
                    throw new Error("Condition " + cond.FullNum + " lacks a value for operator \"" + simple.Operator.ID + "\"");
                foreach (EqExpression expr in simple.Expressions)
                    if (expr is EntityAttrExpr && ((EntityAttrExpr)expr).Attribute != null)
                        AddAttributeParams(((EntityAttrExpr)expr).Attribute);
            }
        }

        public void Clear()
        {
            CoreClear();
            OnQueryChanged();
        }

        /// <summary>
        /// The sender is the query itself. SortOrderChanged is not raised here, even though
        /// CoreClear also empties SortedColumns.
        /// </summary>
        private void OnQueryChanged()
        {
            if (ConditionsChanged != null)
                ConditionsChanged(this, EventArgs.Empty);
            if (ColumnsChanged != null)
                ColumnsChanged(this, EventArgs.Empty);
        }

        /// <summary>The root of the entities of the parent query that a sub-query may refer to (empty for a query with none).</summary>
        public virtual Entity GetParentQueryRootEntity()
        {
            // A new empty Entity is made on each call when there is no parent query or the parent
            // has no model.
            return parent != null && parent.Model != null ? parent.Model.EntityRoot : new Entity();
        }

        /// <summary>Drops columns, conditions and parameters. Runs from the constructor too.</summary>
        protected virtual void CoreClear()
        {
            columns.Clear();
            justSortedColumns.Clear();
            sortedColumns.Clear();
            queryParams.Clear();
            // Both predicates are created with the model current at this moment. Setting Query
            // gives them access to the factory methods, which Predicate.AddPredicate and
            // AddSimpleCondition call through Query.
            root = CreatePredicate();
            root.Query = this;
            extraConditions = CreatePredicate();
            extraConditions.Query = this;
            ExtraColumns = "";
        }

        protected virtual QueryFormats GetFormats()
        {
            return QueryFormats.Default;
        }

        protected virtual QueryOptions CreateOptionsObject()
        {
            return new QueryOptions();
        }

        protected virtual void CheckModelObject(DataModel model) { }

        /// <summary>Adds the parameters of an attribute used by the query. A plain attribute has none;
        /// the Db query adds those of the attribute's tables.</summary>
        protected virtual void AddAttributeParams(EntityAttr attr) { }

        /// <summary>
        /// When two lists share a parameter ID, the first one added is kept and later ones are
        /// ignored.
        /// </summary>
        protected void AddParams(QueryParamList list)
        {
            foreach (QueryParam param in list)
                if (queryParams.FindByID(param.ID) == null)
                    queryParams.Add(param);
        }

        public virtual Column CreateColumn()
        {
            return new Column("", SortDirection.None) { Model = model };
        }

        public virtual Predicate CreatePredicate()
        {
            return new Predicate(model);
        }

        public virtual SimpleCondition CreateSimpleCondition()
        {
            return new SimpleCondition(this);
        }

        public virtual SimpleCondition CreateSimpleCondition(DataModel model)
        {
            return new SimpleCondition(model);
        }

        public virtual EntityAttrExpr CreateEntityAttrExpr(DataModel model, EntityAttr attr)
        {
            return new EntityAttrExpr(model, attr);
        }

        public virtual EntityAttrExpr CreateParentEntityAttrExpr(DataModel model, EntityAttr attr)
        {
            return new EntityAttrExpr(model, attr);
        }

        public virtual AggrFuncExpr CreateAggrFuncExpr(DataModel model, string funcID, EqExpression argExpr)
        {
            return new AggrFuncExpr(model, funcID, argExpr);
        }

        public virtual Query CreateSubQuery()
        {
            // The sub-query shares this query's model, and the Model setter clears it once more
            // after construction.
            return new Query(this) { Model = model };
        }

        public virtual DataModel NewModel()
        {
            return new DataModel();
        }

        /// <summary>Adds a condition on an attribute to a predicate (at the given position, or at the end when index is -1),
        /// with the first operator the attribute allows.</summary>
        public SimpleCondition AddSimpleCondition(Predicate predicate, int index, EntityAttr attr)
        {
            SimpleCondition cond = CreateSimpleCondition();
            cond.BaseExpr = CreateEntityAttrExpr(model, attr);
            // The attribute's own operators are preferred. The model's operators are used only
            // when the attribute lists none, and the first entry of the chosen list becomes the
            // operator.
            OperatorList operators = attr.Operations.Count > 0 ? attr.Operations : model.Operators;
            if (operators.Count > 0)
                cond.Operator = operators[0];
            // With 3 conditions, index 1 inserts at the second position, while index -1 or 5
            // appends. Index 3 inserts at the end too.
            if (index < 0 || index > predicate.Conditions.Count)
                predicate.Conditions.Add(cond);
            else
                predicate.Conditions.Insert(index, cond);
            return cond;
        }

        #region XML
        public void LoadFromFile(string fileName)
        {
            LoadFromFile(fileName, RWOptions.IncludeOptions | RWOptions.IncludeFormats);
        }

        public void LoadFromFile(string fileName, RWOptions options)
        {
            using (XmlReader reader = XmlReader.Create(fileName))
                LoadFromXmlReader(reader, options);
        }

        public void LoadFromString(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                LoadFromXmlReader(reader, RWOptions.IncludeOptions | RWOptions.IncludeFormats);
        }

        public void SaveToFile(string fileName)
        {
            // Indent only adds line breaks and indentation, so LoadFromFile reads the indented
            // file back the same.
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
                SaveToXmlWriter(writer, RWOptions.IncludeOptions | RWOptions.IncludeFormats);
        }

        public string SaveToString()
        {
            var sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true }))
                SaveToXmlWriter(writer, RWOptions.IncludeOptions | RWOptions.IncludeFormats);
            return sb.ToString();
        }

        public void SaveToXmlWriter(XmlWriter writer, RWOptions rwOptions)
        {
            // Element order: id and name attributes, Columns (even when empty), JustSortedColumns
            // when not empty, the root as "Conditions", then whatever SaveNodes adds.
            writer.WriteStartElement("query");
            writer.WriteAttributeString("id", ID);
            writer.WriteAttributeString("name", QueryName);
            SaveColumns(writer, "Columns", columns);
            if (justSortedColumns.Count > 0)
                SaveColumns(writer, "JustSortedColumns", justSortedColumns);
            root.SaveToXmlWriter(writer);
            SaveNodes(writer, rwOptions);
            writer.WriteEndElement();
        }

        private void SaveColumns(XmlWriter writer, string tagName, ColumnList list)
        {
            writer.WriteStartElement(tagName);
            foreach (Column column in list) {
                writer.WriteStartElement("Column");
                writer.WriteAttributeString("caption", column.Caption);
                writer.WriteAttributeString("sorting", column.Sorting.ToString());
                // The loader reads this position back into RestoreSortOrder and uses -1 when the
                // attribute is missing.
                writer.WriteAttributeString("sortIndex", sortedColumns.IndexOf(column).ToString());
                // bool.ToString writes "True" or "False", which LoadColumns compares with TextEq
                // against "True".
                writer.WriteAttributeString("distinct", column.Distinct.ToString());
                if (column.Expr != null)
                    column.Expr.SaveToXmlWriter(writer, "Expr");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>Reads a "query" element: each child element goes to LoadNode with the reader on its start tag.</summary>
        public void LoadFromXmlReader(XmlReader reader, RWOptions rwOptions)
        {
            // Loading needs a model because columns and expressions are built against it.
            // CoreClear then drops the current content before anything is read.
            CheckDataModel();
            CoreClear();
            reader.MoveToContent();
            ID = reader.GetAttribute("id") ?? "";
            QueryName = reader.GetAttribute("name") ?? "";
            // One map serves both column lists, so sorted columns from Columns and
            // JustSortedColumns are put into one common order.
            var sortIndexes = new Dictionary<Column, int>();
            Utils.ReadChildren(reader, delegate {
                if (Utils.TextEq(reader.Name, "Columns"))
                    LoadColumns(reader, columns, sortIndexes);
                else if (Utils.TextEq(reader.Name, "JustSortedColumns"))
                    LoadColumns(reader, justSortedColumns, sortIndexes);
                else
                    LoadNode(reader, rwOptions);
            });
            // The order can only be rebuilt here, after both lists have been read completely.
            RestoreSortOrder(sortIndexes);
            // Listeners are told only once, after the whole query is loaded, not for each column
            // added.
            OnQueryChanged();
        }

        private void LoadColumns(XmlReader reader, ColumnList list, Dictionary<Column, int> sortIndexes)
        {
            Utils.ReadChildren(reader, delegate {
                if (!Utils.TextEq(reader.Name, "Column"))
                    return;
                Column column = CreateColumn();
                column.Caption = reader.GetAttribute("caption") ?? "";
                // Enum.Parse ignores case here, and a missing attribute means None. A name that is
                // not a SortDirection member throws ArgumentException.
                column.SetSortingSilent((SortDirection)Enum.Parse(typeof(SortDirection), reader.GetAttribute("sorting") ?? "None", true));
                column.Distinct = Utils.TextEq(reader.GetAttribute("distinct"), "True");
                // int.Parse throws FormatException for a sortIndex that is not a number.
                sortIndexes[column] = int.Parse(reader.GetAttribute("sortIndex") ?? "-1");
                // Each child element of Column is loaded as the expression, so when there are
                // several, the last one wins.
                Utils.ReadChildren(reader, delegate { column.Expr = EqExpression.Load(reader, model); });
                list.Add(column);
            });
        }

        /// <summary>Puts the sorted columns into SortedColumns in their saved order.</summary>
        private void RestoreSortOrder(Dictionary<Column, int> sortIndexes)
        {
            // Sorting by saved index with saved indexes 2, -1 and 0 gives the order -1, 0, 2.
            // Columns whose Sorting is None are then left out, even though they still got an
            // index.
            var sorted = new List<KeyValuePair<Column, int>>(sortIndexes);
            // List.Sort is not stable, so columns with equal saved indexes may come out in either
            // order.
            sorted.Sort((a, b) => a.Value.CompareTo(b.Value));
            sortedColumns.Clear();
            foreach (var pair in sorted)
                if (pair.Key.Sorting != SortDirection.None)
                    sortedColumns.Add(pair.Key);
        }

        /// <summary>Reads one child element of the query element. Unknown elements are left to the derived classes.</summary>
        protected virtual void LoadNode(XmlReader reader, RWOptions rwOptions)
        {
            // Only the root's "Conditions" element is read here, and other elements are ignored at
            // this level.
            if (Utils.TextEq(reader.Name, "Conditions"))
                root.LoadFromXmlReader(reader);
        }

        /// <summary>Writes what follows the columns and conditions (options, formats...).</summary>
        protected virtual void SaveNodes(XmlWriter writer, RWOptions rwOptions)
        {
            // StoreOptions forces the options out even when the caller's flags leave
            // IncludeOptions off. XML carries only SelectDistinct, while SaveToDictionary also
            // writes selectTop and limitClause.
            if ((rwOptions & RWOptions.IncludeOptions) == RWOptions.IncludeOptions || StoreOptions) {
                writer.WriteStartElement("Options");
                writer.WriteElementString("SelectDistinct", options.SelectDistinct.ToString());
                writer.WriteEndElement();
            }
        }
        #endregion

        #region Dictionary
        /// <summary>Loads what SaveToDictionary gives, also after a trip through JSON (JavaScriptSerializer gives
        /// Dictionary&lt;string, object&gt;, ArrayList, int/decimal and bool).</summary>
        public void LoadFromDictionary(IDictionary<string, object> dict)
        {
            // A missing "columns" or "justSortedColumns" key gives an empty list. A missing or
            // null "root" leaves the fresh empty root from CoreClear.
            CheckDataModel();
            CoreClear();
            ID = DictUtils.GetString(dict, "id", "");
            QueryName = DictUtils.GetString(dict, "name", "");
            var sortIndexes = new Dictionary<Column, int>();
            LoadColumns(DictUtils.GetList(dict, "columns"), columns, sortIndexes);
            LoadColumns(DictUtils.GetList(dict, "justSortedColumns"), justSortedColumns, sortIndexes);
            object rootDict;
            // A "root" value that is not a string-keyed dictionary throws InvalidCastException
            // here.
            if (dict.TryGetValue("root", out rootDict) && rootDict != null)
                root.LoadFromDictionary((IDictionary<string, object>)rootDict);
            object optDict;
            // The options are read from the dictionary, while the base XML loader does not read
            // the "Options" element.
            if (dict.TryGetValue("options", out optDict) && optDict != null)
                options.LoadFromDictionary((IDictionary<string, object>)optDict);
            RestoreSortOrder(sortIndexes);
            OnQueryChanged();
        }

        private void LoadColumns(IEnumerable<IDictionary<string, object>> list, ColumnList columnList, Dictionary<Column, int> sortIndexes)
        {
            foreach (IDictionary<string, object> colDict in list) {
                Column column = CreateColumn();
                column.Caption = DictUtils.GetString(colDict, "caption", "");
                column.SetSortingSilent((SortDirection)Enum.Parse(typeof(SortDirection), DictUtils.GetString(colDict, "sorting", "None"), true));
                column.Distinct = DictUtils.GetBool(colDict, "distinct", false);
                // GetInt converts through Convert.ToInt32, so a JSON number that arrives as an int
                // or a decimal both work.
                sortIndexes[column] = DictUtils.GetInt(colDict, "sortIndex", -1);
                object exprDict;
                if (colDict.TryGetValue("expr", out exprDict) && exprDict != null)
                    column.Expr = EqExpression.Load((IDictionary<string, object>)exprDict, model);
                columnList.Add(column);
            }
        }

        public IDictionary<string, object> SaveToDictionary()
        {
            var dict = new Dictionary<string, object>();
            dict["id"] = ID;
            dict["name"] = QueryName;
            // Both column lists are always present here, and the options are written whether or
            // not StoreOptions is set.
            dict["columns"] = SaveColumns(columns);
            dict["justSortedColumns"] = SaveColumns(justSortedColumns);
            dict["root"] = root.SaveToDictionary();
            dict["options"] = new Dictionary<string, object> {
                { "selectDistinct", options.SelectDistinct }, { "selectTop", options.SelectTop }, { "limitClause", options.LimitClause }
            };
            return dict;
        }

        private List<object> SaveColumns(ColumnList list)
        {
            var result = new List<object>();
            foreach (Column column in list) {
                var colDict = new Dictionary<string, object>();
                colDict["caption"] = column.Caption;
                colDict["sorting"] = column.Sorting.ToString();
                // Stored as an int. LoadColumns reads it back with GetInt and uses -1 when it is
                // missing.
                colDict["sortIndex"] = sortedColumns.IndexOf(column);
                colDict["distinct"] = column.Distinct;
                if (column.Expr != null)
                    colDict["expr"] = column.Expr.SaveToDictionary();
                result.Add(colDict);
            }
            return result;
        }
        #endregion

        /// <summary>Stores the model and the query's XML (for ISerializable in the derived classes).</summary>
        protected void Serialize(SerializationInfo info, StreamingContext context)
        {
            // The query travels as its XML text. With no model, an empty string is stored, and
            // Deserialize then skips loading.
            info.AddValue("Model", model);
            info.AddValue("Query", model != null ? SaveToString() : "");
        }

        protected void Deserialize(SerializationInfo info, StreamingContext context)
        {
            // Assigning through the Model setter clears the query and raises ModelChanged before
            // the XML is loaded.
            Model = (DataModel)info.GetValue("Model", typeof(DataModel));
            string xml = info.GetString("Query");
            if (model != null && !string.IsNullOrEmpty(xml))
                LoadFromString(xml);
        }
    }

    /// <summary>Reads values of dictionaries that came from SaveToDictionary or from JSON.</summary>
    internal static class DictUtils
    {
        /// <summary>
        /// Any non-null value is turned into text with the invariant culture, so a number 5 gives
        /// "5" and 1.5 gives "1.5" whatever the current culture is.
        /// </summary>
        public static string GetString(IDictionary<string, object> dict, string key, string defValue)
        {
            object val;
            return dict.TryGetValue(key, out val) && val != null ? Convert.ToString(val, CultureInfo.InvariantCulture) : defValue;
        }

        public static bool GetBool(IDictionary<string, object> dict, string key, bool defValue)
        {
            object val;
            // Accepts a bool, a number (non-zero is true) or the text "true"/"false" in any case.
            // Any other text throws FormatException.
            return dict.TryGetValue(key, out val) && val != null ? Convert.ToBoolean(val, CultureInfo.InvariantCulture) : defValue;
        }

        public static int GetInt(IDictionary<string, object> dict, string key, int defValue)
        {
            object val;
            // A decimal is rounded to the nearest integer with ties going to the even one, so 2.5
            // gives 2 and 3.5 gives 4. Text such as "7" is parsed.
            return dict.TryGetValue(key, out val) && val != null ? Convert.ToInt32(val, CultureInfo.InvariantCulture) : defValue;
        }

        /// <summary>The dictionaries of a list value (a List&lt;object&gt;, an ArrayList or an array).</summary>
        public static IEnumerable<IDictionary<string, object>> GetList(IDictionary<string, object> dict, string key)
        {
            object val;
            // A missing key or a value that is not enumerable gives an empty sequence. The items
            // are cast lazily, so an item that is not a dictionary throws while the caller's loop
            // runs, after the earlier items were already handled.
            if (dict.TryGetValue(key, out val) && val is IEnumerable)
                foreach (object item in (IEnumerable)val)
                    yield return (IDictionary<string, object>)item;
        }
    }
}
