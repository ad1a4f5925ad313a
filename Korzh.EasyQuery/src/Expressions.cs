/*
 * Builds, copies and serializes the expressions of a query. A case-insensitive registry maps a
 * type name to a creator: Load reads the name from XML ("type") or a dictionary ("typeName"),
 * Create makes an empty expression of that kind, and LoadFromXmlReader or LoadFromDictionary fills
 * it through LoadAttribute, which subclasses override. Changes made through Text, Value,
 * SetContent and AssignExpr raise ContentChange, while SetContentSilent sets content without it
 * and is used while loading and copying. The registry starts with constants, model attributes
 * (whose value is an attribute ID looked up in model.EntityRoot) and aggregate functions, which
 * nest another expression and save and load it recursively.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Makes an empty expression bound to a model; EqExpression.Create picks one by type name.
    /// </summary>
    public interface IExpressionCreator
    {
        EqExpression Create(DataModel model);
    }

    /// <summary>
    /// The base of every expression of a query (attributes, constants, aggregates, sub-queries...).
    /// Expressions are stored under their TypeName and made again through the creator registered
    /// for that name.
    /// </summary>
    public abstract class EqExpression
    {
        /// <summary>
        /// Adapts a delegate to IExpressionCreator so the built-in kinds can be registered as
        /// lambdas.
        /// </summary>
        private class Creator : IExpressionCreator
        {
            private readonly Func<DataModel, EqExpression> create;
            public Creator(Func<DataModel, EqExpression> create) { this.create = create; }
            public EqExpression Create(DataModel model) { return create(model); }
        }

        /// <summary>
        /// Static and shared, so every read and write locks it. The AGGRFUNC creator passes an
        /// empty function ID so the constructor skips the function lookup; loading fills in the
        /// function and argument afterwards.
        /// </summary>
        private static readonly Dictionary<string, IExpressionCreator> creators = new Dictionary<string, IExpressionCreator>(StringComparer.OrdinalIgnoreCase) {
            { ConstExpr.STypeName, new Creator(m => new ConstExpr(m)) },
            { EntityAttrExpr.STypeName, new Creator(m => new EntityAttrExpr(m)) },
            { AggrFuncExpr.STypeName, new Creator(m => new AggrFuncExpr(m, "", null)) }
        };

        /// <summary>
        /// text and value start empty; value is private, so subclasses change it only through Value
        /// or SetContentSilent.
        /// </summary>
        protected string text = "";
        protected DataModel model;
        protected DataType dataType = DataType.Unknown;
        /// <summary>
        /// dataType and kind are protected so subclass constructors, loaders and AssignFrom can set
        /// them directly.
        /// </summary>
        protected DataKind kind = DataKind.Scalar;
        private string value = "";

        protected EqExpression() { }

        protected EqExpression(DataModel model)
        {
            this.model = model;
        }

        /// <summary>Registers (or replaces) the creator used for the expressions of one type name.</summary>
        public static void RegisterType(string typeName, IExpressionCreator creator)
        {
            // A later registration under the same name (compared ignoring case) replaces the
            // earlier creator.
            lock (creators)
                creators[typeName] = creator;
        }

        public static EqExpression Create(string typeName, DataModel model)
        {
            IExpressionCreator creator;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; a missing name therefore surfaces as
            // Query.Error like an unknown one.
            lock (creators)
                if (typeName == null || !creators.TryGetValue(typeName, out creator))
                    throw new Query.Error("Unknown expression type: " + typeName);
            // The creator runs outside the lock, so a slow creator does not block other lookups.
            return creator.Create(model);
        }

        /// <summary>Wraps the SQL of an expression in a user function: ("UPPER", "c.Name") gives "UPPER(c.Name)".</summary>
        public static string ApplyCustomFunc(string func, string sql)
        {
            // A null or empty function leaves the SQL unchanged.
            if (string.IsNullOrEmpty(func))
                return sql;
            return func + "(" + sql + ")";
        }

        public event EventHandler ContentChange;

        protected void OnContentChange(EventArgs e)
        {
            if (ContentChange != null)
                ContentChange(this, e);
        }

        public DataModel Model { get { return model; } }

        public string Text
        {
            get { return text; }
            set
            {
                // Raises ContentChange only when the text actually changes; assigning the same
                // text does nothing.
                if (text != value) {
                    text = value;
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can map the value to something they hold, such as an attribute or
        /// a function ID.
        /// </summary>
        public virtual string Value
        {
            get { return value; }
            set
            {
                if (this.value != value) {
                    this.value = value;
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The base returns empty; each subclass returns its STypeName, which is written as "type"
        /// or "typeName" and must match a registered creator for Load to rebuild it.
        /// </summary>
        public virtual string TypeName { get { return ""; } }

        public virtual bool IsAggregate { get { return false; } }

        /// <summary>
        /// Goes through GetDataType so subclasses derive the type (from the attribute or the
        /// aggregate) instead of the stored field.
        /// </summary>
        public DataType DataType { get { return GetDataType(); } }

        protected virtual DataType GetDataType()
        {
            return dataType;
        }

        public DataKind Kind { get { return kind; } }

        /// <summary>A function the generated SQL of the expression is wrapped in (see ApplyCustomFunc).</summary>
        public string CustomFunc { get; set; } = "";

        /// <summary>Takes over the content of another expression (used when a column changes its expression type).</summary>
        public void AssignExpr(EqExpression source)
        {
            // A null source changes nothing and raises no event.
            if (source == null)
                return;
            // Content is copied first and CustomFunc after it, and only then is the single
            // ContentChange raised, so handlers see the finished copy.
            AssignFrom(source);
            CustomFunc = source.CustomFunc;
            OnContentChange(EventArgs.Empty);
        }

        /// <summary>
        /// Passes the source's value to SetContentSilent, so a subclass that overrides that method
        /// interprets the copied value its own way.
        /// </summary>
        protected virtual void AssignFrom(EqExpression source)
        {
            dataType = source.DataType;
            kind = source.Kind;
            SetContentSilent(source.Value, source.Text);
        }

        /// <summary>Sets value and text, then raises ContentChange once.</summary>
        public void SetContent(string value, string text)
        {
            SetContentSilent(value, text);
            OnContentChange(EventArgs.Empty);
        }

        /// <summary>Sets value and text without raising ContentChange.</summary>
        public virtual void SetContentSilent(string value, string text)
        {
            // No event here: loaders and AssignExpr call this and then raise at most one event for
            // the whole change.
            this.value = value;
            this.text = text;
        }

        protected void WriteXmlTagStart(XmlWriter writer, string tagName)
        {
            writer.WriteStartElement(tagName);
            writer.WriteAttributeString("type", TypeName);
            // "func" is written only when set; Load turns a missing attribute back into an empty
            // string.
            if (!string.IsNullOrEmpty(CustomFunc))
                writer.WriteAttributeString("func", CustomFunc);
        }

        /// <summary>Reads the attributes of the expression element the reader is on.</summary>
        public virtual void LoadFromXmlReader(XmlReader reader)
        {
            // Every attribute of the element is offered, "type" and "func" included; names an
            // override does not know are ignored.
            while (reader.MoveToNextAttribute())
                LoadAttribute(reader.Name, reader.Value);
            // Returns the reader from the last attribute to the element so the caller can go on
            // with its children or siblings.
            reader.MoveToElement();
        }

        protected virtual void LoadAttribute(string name, string value)
        {
            // "value" keeps the current text, so the result is the same whichever of "value" and
            // "text" comes first.
            if (Utils.TextEq(name, "value"))
                SetContentSilent(value, text);
            else if (Utils.TextEq(name, "text"))
                text = value;
        }

        /// <summary>
        /// The caller names the element, e.g. "arg" for an aggregate's argument.
        /// </summary>
        public virtual void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            SaveAttributes(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer)
        {
            // Value goes through the virtual property so an override saves what it exposes; text
            // is written from the field.
            writer.WriteAttributeString("value", Value);
            writer.WriteAttributeString("text", text);
        }

        public virtual void LoadFromDictionary(IDictionary<string, object> dict)
        {
            // "typeName" and "func" are skipped because Load already used them; null entries are
            // skipped and the rest turned into strings with the invariant culture so numbers and
            // booleans read back the same on any locale.
            foreach (var pair in dict)
                if (pair.Value != null && !Utils.TextEq(pair.Key, "typeName") && !Utils.TextEq(pair.Key, "func"))
                    LoadAttribute(pair.Key, Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Always holds "typeName", holds "func" only when set, then whatever the subclass adds.
        /// </summary>
        public IDictionary<string, object> SaveToDictionary()
        {
            var dict = new Dictionary<string, object>();
            dict["typeName"] = TypeName;
            if (!string.IsNullOrEmpty(CustomFunc))
                dict["func"] = CustomFunc;
            SaveToDictionaryCore(dict);
            return dict;
        }

        protected virtual void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["value"] = Value;
            dict["text"] = text;
        }

        /// <summary>Creates an expression from the element the reader is on (its "type" and "func" attributes) and loads it.</summary>
        public static EqExpression Load(XmlReader reader, DataModel model)
        {
            // A missing "type" attribute gives null, which Create rejects with Query.Error.
            EqExpression expr = Create(reader.GetAttribute("type"), model);
            expr.CustomFunc = reader.GetAttribute("func") ?? "";
            expr.LoadFromXmlReader(reader);
            return expr;
        }

        public static EqExpression Load(IDictionary<string, object> dict, DataModel model)
        {
            object func;
            // dict["typeName"] throws when the key is absent; a null entry becomes an empty name,
            // which has no creator.
            EqExpression expr = Create(Convert.ToString(dict["typeName"]), model);
            // CustomFunc stays empty unless "func" is present and not null.
            if (dict.TryGetValue("func", out func) && func != null)
                expr.CustomFunc = func.ToString();
            expr.LoadFromDictionary(dict);
            return expr;
        }
    }

    /// <summary>A constant value (or list of values) of a condition.</summary>
    public class ConstExpr : EqExpression
    {
        public static string STypeName { get { return "CONST"; } }

        public ConstExpr(DataModel model) : base(model) { }

        /// <summary>
        /// No model here, so the constant cannot resolve anything through one.
        /// </summary>
        public ConstExpr(DataType dataType) : base()
        {
            this.dataType = dataType;
        }

        public ConstExpr(DataModel model, DataType dataType, DataKind kind) : base(model)
        {
            this.dataType = dataType;
            this.kind = kind;
        }

        public override string TypeName { get { return STypeName; } }

        protected override void LoadAttribute(string name, string value)
        {
            // Parsing ignores case and accepts the enum aliases, e.g. "ftInteger" gives
            // DataType.Int; an unknown name makes Enum.Parse throw.
            if (Utils.TextEq(name, "kind"))
                kind = (DataKind)Enum.Parse(typeof(DataKind), value, true);
            else if (Utils.TextEq(name, "dtype"))
                dataType = (DataType)Enum.Parse(typeof(DataType), value, true);
            else
                base.LoadAttribute(name, value);
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            // Whichever alias ToString picks for kind, Enum.Parse on load maps it back to the same
            // value.
            writer.WriteAttributeString("kind", kind.ToString());
            writer.WriteAttributeString("dtype", Utils.EnumName(dataType));
            base.SaveAttributes(writer);
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["kind"] = kind.ToString();
            dict["dtype"] = Utils.EnumName(dataType);
            base.SaveToDictionaryCore(dict);
        }
    }

    /// <summary>An attribute of the model used in a column or a condition. Its value is the attribute ID.</summary>
    public class EntityAttrExpr : EqExpression
    {
        /// <summary>
        /// The resolved attribute; null when the value is empty.
        /// </summary>
        private EntityAttr attribute;

        public static string STypeName { get { return "ENTATTR"; } }

        public EntityAttrExpr(DataModel model) : base(model) { }

        public EntityAttrExpr(DataModel model, EntityAttr attr) : base(model)
        {
            SetAttribute(attr);
        }

        public override string TypeName { get { return STypeName; } }

        public EntityAttr Attribute { get { return attribute; } }

        /// <summary>True for an attribute of the parent query used inside a sub-query.</summary>
        public virtual bool IsParentExpr { get { return false; } }

        protected void SetAttribute(EntityAttr attr)
        {
            attribute = attr;
            // Calls the base SetContentSilent directly, since the override would look the ID up
            // again; the value becomes attr.ID and the text its Caption, or both empty for null.
            base.SetContentSilent(attr != null ? attr.ID : "", attr != null ? attr.Caption : "");
        }

        protected override DataType GetDataType()
        {
            return attribute != null ? attribute.DataType : DataType.Unknown;
        }

        /// <summary>Setting the value looks the attribute up by ID in the model.</summary>
        public override string Value
        {
            get { return base.Value; }
            set
            {
                // The empty text is ignored: SetContentSilent takes the text from the attribute's
                // caption.
                if (value != base.Value) {
                    SetContentSilent(value, "");
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        public override void SetContentSilent(string value, string text)
        {
            // The lookup runs only with a model and a non-empty value; without a model any
            // non-empty value ends up unresolved and throws below, while an empty value clears the
            // attribute. The text argument is not used.
            EntityAttr attr = (model != null && !string.IsNullOrEmpty(value)) ? model.EntityRoot.FindAttribute(EntityAttrProp.ID, value) : null;
            if (attr == null && !string.IsNullOrEmpty(value))
                throw new Query.Error("Can't find attribute: " + value);
            SetAttribute(attr);
        }

        /// <summary>
        /// An aggregate source is unwrapped first, so taking over SUM(Price) yields the Price
        /// attribute; any source that is not an attribute (a constant, say) clears it.
        /// </summary>
        protected override void AssignFrom(EqExpression source)
        {
            AggrFuncExpr aggr = source as AggrFuncExpr;
            if (aggr != null)
                source = aggr.Argument;
            EntityAttrExpr attrExpr = source as EntityAttrExpr;
            SetAttribute(attrExpr != null ? attrExpr.Attribute : null);
        }

        protected override void LoadAttribute(string name, string value)
        {
            // "id" and "value" are synonyms; "text" and other names are ignored because the text
            // comes from the attribute.
            if (Utils.TextEq(name, "id") || Utils.TextEq(name, "value"))
                SetContentSilent(value, "");
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            // Only the ID is saved; the caption and data type are restored from the model on load.
            writer.WriteAttributeString("id", Value);
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["id"] = Value;
        }
    }

    /// <summary>An aggregate function applied to an expression (COUNT(*) when there is no argument).</summary>
    public class AggrFuncExpr : EqExpression
    {
        protected AggrFunction function;
        protected EqExpression argument;
        protected bool distinct;

        public static string STypeName { get { return "AGGRFUNC"; } }

        /// <summary>
        /// An empty funcID leaves Function null; a non-empty one needs a model and throws
        /// Query.Error when the model has no such function.
        /// </summary>
        public AggrFuncExpr(DataModel model, string funcID, EqExpression argExpr) : base(model)
        {
            argument = argExpr;
            if (!string.IsNullOrEmpty(funcID)) {
                function = model.AggrFunctions.FindByID(funcID);
                if (function == null)
                    throw new Query.Error("Unknown aggregate function: " + funcID);
            }
        }

        public override string TypeName { get { return STypeName; } }

        public override bool IsAggregate { get { return true; } }

        public EqExpression Argument { get { return argument; } }

        public AggrFunction Function
        {
            get { return function; }
            set
            {
                // Raises ContentChange on every assignment, even of the same function.
                function = value;
                OnContentChange(EventArgs.Empty);
            }
        }

        public bool Distinct
        {
            get { return distinct; }
            set
            {
                distinct = value;
                OnContentChange(EventArgs.Empty);
            }
        }

        /// <summary>The function ID is the value of the expression.</summary>
        public override string Value
        {
            get { return function != null ? function.ID : ""; }
            // Unlike the constructor this does not throw: an ID FindByID does not find leaves
            // Function null.
            set { Function = string.IsNullOrEmpty(value) ? null : model.AggrFunctions.FindByID(value); }
        }

        public override void SetContentSilent(string value, string text)
        {
            // Same lookup as the Value setter, without the event; the text is kept as given.
            function = string.IsNullOrEmpty(value) ? null : model.AggrFunctions.FindByID(value);
            this.text = text;
        }

        /// <summary>COUNT gives an integer; the other functions keep the argument's type.</summary>
        protected override DataType GetDataType()
        {
            // No function, COUNT, or no argument all give Int; AVG over a Currency attribute gives
            // Currency.
            if (function == null || Utils.TextEq(function.ID, "COUNT") || argument == null)
                return DataType.Int;
            return argument.DataType;
        }

        protected override void AssignFrom(EqExpression source)
        {
            AggrFuncExpr aggr = source as AggrFuncExpr;
            if (aggr != null) {
                // The argument object is shared with the source, not cloned.
                argument = aggr.argument;
                function = aggr.function;
                distinct = aggr.distinct;
            }
            else
                argument = source;
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            // The argument is nested as an "arg" child carrying its own "type", so loading
            // rebuilds it whatever kind it is.
            writer.WriteAttributeString("funcId", Value);
            writer.WriteAttributeString("distinct", distinct.ToString());
            if (argument != null)
                argument.SaveToXmlWriter(writer, "arg");
        }

        public override void LoadFromXmlReader(XmlReader reader)
        {
            // Overrides the base reader entirely; a missing "funcId" gives null and so no
            // function.
            SetContentSilent(reader.GetAttribute("funcId"), "");
            // SaveAttributes writes the flag with bool.ToString, i.e. "True" or "False".
            distinct = Utils.TextEq(reader.GetAttribute("distinct"), "True");
            // Reset first so an element without an "arg" child loads with no argument.
            argument = null;
            Utils.ReadChildren(reader, delegate {
                // Only a child named "arg" is read; Load recurses, so an argument may itself be
                // any registered expression.
                if (Utils.TextEq(reader.Name, "arg"))
                    argument = Load(reader, model);
            });
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict["funcId"] = Value;
            // Stored as a bool; the loader uses Convert.ToBoolean, which also accepts the string
            // "True".
            dict["distinct"] = distinct;
            if (argument != null)
                dict["arg"] = argument.SaveToDictionary();
        }

        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            object val;
            // Replaces the base loader, so "value" and "text" keys are not read and the text
            // becomes empty.
            SetContentSilent(dict.TryGetValue("funcId", out val) ? Convert.ToString(val) : "", "");
            distinct = dict.TryGetValue("distinct", out val) && Convert.ToBoolean(val);
            // A non-null "arg" must be a string-keyed dictionary, as SaveToDictionary produces; it
            // is loaded recursively.
            argument = dict.TryGetValue("arg", out val) && val != null ? Load((IDictionary<string, object>)val, model) : null;
        }
    }
}
