using System;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// How the value of a condition is entered: the base of the value editors.
    /// </summary>
    public abstract class ValueEditor
    {
        public string ID { get; set; } = "";

        public virtual string XmlDefinition { get { throw new NotImplementedException(); } }
    }

    public class ValueEditorList : Collection<ValueEditor>
    {
        public ValueEditor FindByID(string id)
        {
            foreach (ValueEditor ed in this)
                if (ed.ID == id) return ed;
            return null;
        }
    }

    /// <summary>A list of values read with an SQL statement.</summary>
    public class SqlListValueEditor : ValueEditor
    {
        public string SQL { get; set; } = "";
    }

    /// <summary>A list of values the application supplies by name.</summary>
    public class CustomListValueEditor : ValueEditor
    {
        public CustomListValueEditor() { }

        public CustomListValueEditor(string listName, string mode)
        {
            ListName = listName;
            Mode = mode;
        }

        public string ListName { get; set; } = "";

        public string Mode { get; set; } = "";
    }
}
