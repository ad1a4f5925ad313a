using System;
using System.Windows.Forms;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.ModelEditor
{
    /// <summary>
    /// The gates the editor knows: filled by Main before the main form is created, read by the new-model wizard.
    /// </summary>
    public static class ModelEditor
    {
        private static DbGateList dbGates = new DbGateList();

        public static DbGateList DbGates
        {
            get { return dbGates; }
        }
    }

    /// <summary>
    /// Turns on the visual styles of the controls; called before any window exists.
    /// </summary>
    public static class XPStyle
    {
        public static void EnableVisualStyles()
        {
            Application.EnableVisualStyles();
        }
    }

    /// <summary>
    /// The JSON service handed to the editor's form.
    /// </summary>
    public interface IJsonConvertor
    {
        string SerializeObject(object obj);
        object DeserializeObject(string json);
    }
}
