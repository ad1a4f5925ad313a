using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// The data model: a tree of entities with their attributes, the operators the attributes can
    /// be compared with, the aggregate functions and the value editors. DbModel extends it with
    /// tables, links and connection parameters.
    /// </summary>
    [Serializable]
    public partial class DataModel : ISerializable
    {
        /// <summary>Error raised while loading or checking a model.</summary>
        public class Error : Exception
        {
            public Error(string message) : base(message) { }
        }

        /// <summary>Which parts of a model file are read: the connection parameters and the tables with their links.</summary>
        [Flags]
        public enum RWOptions
        {
            None = 0,
            ROOptCon = 1,
            ROOptTables = 2,
            All = ROOptCon | ROOptTables
        }

        public const string CommonOperatorGroup = "Common";

        /// <summary>The format version written into model files.</summary>
        public const int CurrentFormatVersion = 7;

        protected Entity entityRoot;
        private int nextEntityAttrID;
        private int progressMin, progressMax;

        /// <summary>Creates an empty model with the standard operators and aggregate functions.</summary>
        public DataModel()
        {
            entityRoot = CreateRootEntity();
            AddDefaultOperators();
        }

        public Entity EntityRoot
        {
            get { return entityRoot; }
        }

        public string ID { get; set; } = "";

        public int FormatVersion { get; set; }

        public object ContextObject { get; set; }

        public TextResourceList Texts { get; } = new TextResourceList();

        public OperatorList Operators { get; } = new OperatorList();

        public AggrFunctionList AggrFunctions { get; } = new AggrFunctionList();

        public ValueEditorList Editors { get; } = new ValueEditorList();

        /// <summary>True when the model has no attributes in its whole entity tree.</summary>
        public bool IsEmpty
        {
            get { return entityRoot.IsEmpty; }
        }

        #region factories
        public virtual Entity CreateRootEntity() { return new Entity(this); }

        public virtual Entity CreateEntity() { return new Entity(); }

        public virtual EntityAttr CreateEntityAttr() { return new EntityAttr(); }

        public virtual Operator CreateOperator() { return new Operator(this); }

        public virtual Operator CreateOperator(string id, string caption, string expr, string displayFormat)
        {
            return new Operator(this, id, caption, expr, displayFormat);
        }

        /// <summary>The operator a condition gets when the one it names is not in the model.</summary>
        public virtual Operator CreateNullOperator()
        {
            return CreateOperator("NullOperator", Texts.Get("opNullOperatorCaption"), "{expr1} unrecognized {expr2}", Texts.Get("opNullOperatorFormat"));
        }

        /// <summary>The attribute an expression gets when the one it names is not in the model.</summary>
        protected virtual EntityAttr CreateNullAttribute()
        {
            return CreateEntityAttr();
        }

        /// <summary>The first attribute (depth first) that can be used in conditions.</summary>
        public virtual EntityAttr GetDefaultUICAttribute()
        {
            return FindUICAttribute(entityRoot);
        }

        private static EntityAttr FindUICAttribute(Entity entity)
        {
            foreach (EntityAttr attr in entity.Attributes)
                if (attr.UseInConditions) return attr;
            foreach (Entity sub in entity.SubEntities)
            {
                EntityAttr attr = FindUICAttribute(sub);
                if (attr != null) return attr;
            }
            return null;
        }
        #endregion

        #region IDs
        /// <summary>Gives the attribute a numbered ID ("VEA_n") not used in the model yet.</summary>
        public virtual void AssignEntityAttrID(EntityAttr attr)
        {
            string id;
            do
            {
                id = "VEA_" + GetNextEntityAttrID().ToString();
            } while (entityRoot.FindAttribute(EntityAttrProp.ID, id) != null);
            attr.ID = id;
        }

        protected int GetNextEntityAttrID()
        {
            return ++nextEntityAttrID;
        }
        #endregion

        #region operators
        /// <summary>Removes everything from the model: entities, operators, aggregate functions and editors.</summary>
        public virtual void Clear()
        {
            entityRoot.Attributes.Clear();
            entityRoot.SubEntities.Clear();
            Operators.Clear();
            AggrFunctions.Clear();
            Editors.Clear();
            nextEntityAttrID = 0;
            ID = "";
        }

        /// <summary>Adds the standard operators and aggregate functions (those missing from the model).</summary>
        public void AddDefaultOperators()
        {
            foreach (DefaultOperators.Definition def in DefaultOperators.All)
            {
                if (Operators.FindByID(def.ID) != null) continue;
                Operator op = CreateOperator(def.ID, def.Caption, def.Expr, def.DisplayFormat);
                op.Group = def.Group;
                op.AppliesTo.AddRange(def.Types);
                foreach (DataKind kind in def.Operands)
                    op.Operands.Add(new Operand() { Kind = kind });
                Operators.Add(op);
            }
            foreach (string[] func in DefaultOperators.AggrFunctions)
                if (AggrFunctions.FindByID(func[0]) == null)
                    AggrFunctions.Add(new AggrFunction(func[0], func[1], func[2]));
        }

        /// <summary>
        /// Adds an operator, or changes the one with the same ID in place (so attributes that
        /// hold it get the new definition). Its one value operand is of the given kind.
        /// </summary>
        protected void AddUpdateOperator(string id, string caption, string expr, string displayFormat, DataKind kind, string group)
        {
            Operator op = Operators.FindByID(id);
            if (op == null)
            {
                op = CreateOperator(id, caption, expr, displayFormat);
                Operators.Add(op);
            }
            else
            {
                op.Caption = caption;
                op.Expr = expr;
                op.DisplayFormat = displayFormat;
            }
            op.Group = group;
            op.Operands.Clear();
            op.Operands.Add(new Operand() { Kind = kind });
        }
        #endregion

        #region progress
        /// <summary>Raised while a long job (e.g. DbModel.AutoLinking) runs.</summary>
        public event EventHandler<ProgressEventArgs> Progress;

        protected void SetProgressMinMax(int min, int max)
        {
            progressMin = min;
            progressMax = max;
        }

        protected void SetProgress(int value)
        {
            if (Progress != null)
                Progress(this, new ProgressEventArgs(progressMin, progressMax, value));
        }
        #endregion

        #region load
        public void LoadFromFile(string fileName)
        {
            using (XmlReader reader = XmlReader.Create(fileName))
                LoadFromXmlReader(reader, RWOptions.All);
        }

        public void LoadFromString(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                LoadFromXmlReader(reader, RWOptions.All);
        }

        /// <summary>
        /// Reads a model: the root element's attributes one by one, then each child element through
        /// LoadNode, which a derived model extends with its own nodes.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader, RWOptions options)
        {
            InitModelLoading();
            Clear();
            FormatVersion = 0;
            reader.MoveToContent();
            while (reader.MoveToNextAttribute())
                LoadOneModelAtrributeFromXmlReader(reader);
            reader.MoveToElement();
            Utils.ReadChildren(reader, delegate { LoadNode(reader, options); });
            OnModelLoaded();
            OnModelChanged();
        }

        /// <summary>Called before a model is read.</summary>
        protected virtual void InitModelLoading() { }

        /// <summary>Reads one attribute of the model's root element (the reader is on it).</summary>
        protected virtual void LoadOneModelAtrributeFromXmlReader(XmlReader reader)
        {
            if (Utils.TextEq(reader.Name, "version"))
                FormatVersion = int.Parse(reader.Value);
            else if (Utils.TextEq(reader.Name, "id"))
                ID = reader.Value;
        }

        /// <summary>
        /// Reads one child element of the model (the reader is on its start tag). A node read here
        /// is read up to its end tag; any other is left as it is.
        /// </summary>
        protected virtual void LoadNode(XmlReader reader, RWOptions rwOptions)
        {
            if (Utils.TextEq(reader.Name, "Operators"))
                ReadList(reader, "Operator", delegate {
                    Operator op = CreateOperator();
                    op.LoadFromXmlReader(reader);
                    Operators.Add(op);
                });
            else if (Utils.TextEq(reader.Name, "AggrFunctions"))
                ReadList(reader, "Function", delegate {
                    AggrFunctions.Add(new AggrFunction(reader.GetAttribute("id"), reader.GetAttribute("caption"), reader.GetAttribute("expr")));
                });
            else if (Utils.TextEq(reader.Name, "Editors"))
                ReadList(reader, null, delegate {
                    ValueEditor editor = ValueEditor.Create(reader.LocalName);
                    editor.LoadFromXmlReader(reader);
                    Editors.Add(editor);
                });
            else if (Utils.TextEq(reader.Name, "EntityRoot"))
                entityRoot.LoadFromXmlReader(reader);
        }

        /// <summary>Calls read for each child element named itemName (null: every child).</summary>
        private static void ReadList(XmlReader reader, string itemName, Action read)
        {
            Utils.ReadChildren(reader, delegate {
                if (itemName == null || Utils.TextEq(reader.Name, itemName)) read();
            });
        }

        /// <summary>Called when a model has been read.</summary>
        protected virtual void OnModelLoaded() { }

        /// <summary>Called when the model has changed: when a model is read and when an entity is added to the tree.</summary>
        protected virtual void OnModelChanged() { }

        internal void NotifyModelChanged()
        {
            OnModelChanged();
        }
        #endregion

        #region save
        public void SaveToFile(string fileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings() { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
                SaveToXmlWriter(writer, RWOptions.All);
        }

        public string SaveToString()
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
                SaveToXmlWriter(writer, RWOptions.All);
            return sb.ToString();
        }

        public void SaveToXmlWriter(XmlWriter writer, RWOptions options)
        {
            writer.WriteStartElement("DataModel");
            SaveAttributes(writer, options);
            SaveNodes(writer, options);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer, RWOptions options)
        {
            writer.WriteAttributeString("version", CurrentFormatVersion.ToString());
            if (!string.IsNullOrEmpty(ID))
                writer.WriteAttributeString("id", ID);
        }

        /// <summary>Writes the operators, aggregate functions and editors (which the entities refer to), then the entity tree.</summary>
        protected virtual void SaveNodes(XmlWriter writer, RWOptions options)
        {
            writer.WriteStartElement("Operators");
            foreach (Operator op in Operators)
                op.SaveToXmlWriter(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("AggrFunctions");
            foreach (AggrFunction func in AggrFunctions)
            {
                writer.WriteStartElement("Function");
                writer.WriteAttributeString("id", func.ID);
                writer.WriteAttributeString("caption", func.Caption);
                writer.WriteAttributeString("expr", func.SqlExpr);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("Editors");
            foreach (ValueEditor editor in Editors)
                editor.SaveToXmlWriter(writer);
            writer.WriteEndElement();

            entityRoot.SaveToXmlWriter(writer, "EntityRoot");
        }
        #endregion

        #region dictionary
        /// <summary>
        /// The model as nested dictionaries and lists (for JSON): the entity tree, the operators,
        /// the aggregate functions and the editors.
        /// </summary>
        public IDictionary<string, object> SaveToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("id", ID);
            dict.Add("entityRoot", entityRoot.SaveToDictionary());

            List<object> ops = new List<object>();
            foreach (Operator op in Operators)
                ops.Add(op.SaveToDictionary());
            dict.Add("operators", ops);

            List<object> funcs = new List<object>();
            foreach (AggrFunction func in AggrFunctions)
                funcs.Add(new Dictionary<string, object>() { { "id", func.ID }, { "caption", func.Caption }, { "expr", func.SqlExpr } });
            dict.Add("aggrFunctions", funcs);

            List<object> editors = new List<object>();
            foreach (ValueEditor editor in Editors)
                editors.Add(editor.SaveToDictionary());
            dict.Add("editors", editors);
            return dict;
        }
        #endregion

        #region serialization
        /// <summary>The model is serialized as its XML text.</summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("model", SaveToString());
        }

        protected void Deserialize(SerializationInfo info, StreamingContext context)
        {
            LoadFromString(info.GetString("model"));
        }
        #endregion
    }

    /// <summary>Progress of a long job of the model.</summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int min, int max, int value)
        {
            Min = min;
            Max = max;
            Value = value;
        }

        public int Min { get; private set; }

        public int Max { get; private set; }

        public int Value { get; private set; }
    }
}
