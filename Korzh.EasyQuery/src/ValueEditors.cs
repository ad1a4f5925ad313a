using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// How the value of a condition is entered. An editor is stored as one XML element whose
    /// name is its type name (e.g. SQLLIST) and whose attributes are its settings.
    /// </summary>
    public abstract class ValueEditor
    {
        public string ID { get; set; } = "";

        /// <summary>The type name: the element name of the editor's XML.</summary>
        public abstract string TypeName { get; }

        /// <summary>Creates an editor from its type name.</summary>
        public static ValueEditor Create(string typeName)
        {
            if (Utils.TextEq(typeName, SqlListValueEditor.STypeName))
                return new SqlListValueEditor();
            if (Utils.TextEq(typeName, CustomListValueEditor.STypeName))
                return new CustomListValueEditor();
            if (Utils.TextEq(typeName, CustomValueEditor.STypeName))
                return new CustomValueEditor();
            throw new DataModel.Error("Unknown value editor: " + typeName);
        }

        /// <summary>The editor as XML text (a UI picks its input control by the element name).</summary>
        public virtual string XmlDefinition
        {
            get
            {
                StringWriter sw = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                    SaveToXmlWriter(writer);
                return sw.ToString();
            }
        }

        public void SaveToXmlWriter(XmlWriter writer)
        {
            writer.WriteStartElement(TypeName);
            writer.WriteAttributeString("id", ID);
            SaveAttributes(writer);
            SaveContent(writer);
            writer.WriteEndElement();
        }

        protected virtual void SaveAttributes(XmlWriter writer) { }

        /// <summary>Writes the editor's child elements (after its attributes).</summary>
        protected virtual void SaveContent(XmlWriter writer) { }

        public void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name, "id"))
                    ID = reader.Value;
                else
                    LoadAttribute(reader.Name, reader.Value);
            }
            reader.MoveToElement();
            LoadContent(reader);
        }

        protected virtual void LoadAttribute(string name, string value) { }

        /// <summary>Reads the editor's child elements, with the reader on the editor's start tag.</summary>
        protected virtual void LoadContent(XmlReader reader) { }

        public IDictionary<string, object> SaveToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("id", ID);
            dict.Add("tag", TypeName);
            SaveToDictionaryCore(dict);
            return dict;
        }

        protected virtual void SaveToDictionaryCore(IDictionary<string, object> dict) { }
    }

    public class ValueEditorList : Collection<ValueEditor>
    {
        public ValueEditor FindByID(string id)
        {
            foreach (ValueEditor ed in this)
                if (ed.ID == id) return ed;
            return null;
        }

        /// <summary>The SQL list editor whose statement is sql, or null: a request's SQL runs only when it is one of these.</summary>
        public SqlListValueEditor FindBySql(string sql)
        {
            foreach (ValueEditor ed in this)
                if (ed is SqlListValueEditor sqlEd && sqlEd.SQL == sql) return sqlEd;
            return null;
        }
    }

    /// <summary>A list of values read with an SQL statement.</summary>
    public class SqlListValueEditor : ValueEditor
    {
        public const string STypeName = "SQLLIST";

        public override string TypeName
        {
            get { return STypeName; }
        }

        public string SQL { get; set; } = "";

        // The statement is a child element <SQL>, where the list elements of the WPF controls read it.
        protected override void SaveContent(XmlWriter writer)
        {
            writer.WriteElementString("SQL", SQL);
        }

        protected override void LoadContent(XmlReader reader)
        {
            Utils.ReadChildren(reader, delegate {
                if (Utils.TextEq(reader.Name, "SQL"))
                    SQL = Utils.GetElementContentAsString(reader);
            });
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict.Add("sql", SQL);
        }
    }

    /// <summary>A list of values the application supplies by name; Mode tells how it is shown (e.g. MENU).</summary>
    public class CustomListValueEditor : ValueEditor
    {
        public const string STypeName = "CUSTOMLIST";

        public CustomListValueEditor() { }

        public CustomListValueEditor(string listName, string mode)
        {
            ListName = listName;
            Mode = mode;
        }

        public override string TypeName
        {
            get { return STypeName; }
        }

        public string ListName { get; set; } = "";

        public string Mode { get; set; } = "";

        /// <summary>What the WPF controls are given: their list element "List", which asks for the list by its name
        /// (the model file keeps CUSTOMLIST).</summary>
        public override string XmlDefinition
        {
            get { return base.XmlDefinition.Replace("<" + STypeName + " ", "<List "); }
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("listName", ListName);
            writer.WriteAttributeString("mode", Mode);
        }

        protected override void LoadAttribute(string name, string value)
        {
            if (Utils.TextEq(name, "listName"))
                ListName = value;
            else if (Utils.TextEq(name, "mode"))
                Mode = value;
        }

        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict.Add("listName", ListName);
            dict.Add("mode", Mode);
        }
    }

    /// <summary>A value the application supplies when the user asks for one (the WPF controls raise ValueRequest).</summary>
    public class CustomValueEditor : ValueEditor
    {
        public const string STypeName = "CUSTOM";

        public override string TypeName { get { return STypeName; } }
    }

    // The editors a value gets by default (EntityAttr.GetValueEditor); a UI picks its input by the type name.

    /// <summary>A text box.</summary>
    public class TextValueEditor : ValueEditor
    {
        public override string TypeName { get { return "EDIT"; } }
    }

    /// <summary>A date picker.</summary>
    public class DateValueEditor : ValueEditor
    {
        public override string TypeName { get { return "DateTime"; } }
    }

    /// <summary>A sub-query editor.</summary>
    public class SubQueryValueEditor : ValueEditor
    {
        public override string TypeName { get { return "SubQuery"; } }
    }
}
