/*
 * Starts the data model editor. It reads key=value settings from a per-user file, loads database
 * gate classes and connection dialog classes from DLLs by reflection, then runs the editor form
 * and writes the settings back once it closes. Gates are registered before dialogs because each
 * dialog is attached to an already registered gate whose name it reports. Every gate gets the same
 * login handler, which reuses one lazily created prompt. Assembly load failures are shown in
 * message boxes and startup goes on, except when no data-gates DLL is found, which throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using System.IO;
using System.Reflection;

using Korzh.EasyQuery.ModelEditor;
using Korzh.EasyQuery.Db;

using Newtonsoft.Json;
using Path = System.IO.Path;

namespace DataModelEditorApp
{
    public class ModelEditorMain
    {
        /// <summary>
        /// Created on the first login request and kept afterwards, so every gate shares one prompt
        /// instance.
        /// </summary>
        private static LoginPromptDlg loginPromptDlg;
        
        [STAThread]
        static void Main(string[] args)
        {
            XPStyle.EnableVisualStyles();

            var configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KorzhDataModelEditor", "settings.ini");
            
            IDictionary<string, string> configInfo = new Dictionary<string, string>();
            // A missing or unreadable file leaves the dictionary empty or partly filled, and the
            // form receives whatever keys were read.
            LoadConfigFile(configFilePath, configInfo);


            string appExeFolder = Path.GetDirectoryName(Application.ExecutablePath);
            // The first DLL in the executable folder whose file name starts with the data-gates
            // prefix is used.
            string connectionDlgsAssemblyPath = FindDbGatesAssembly(appExeFolder);

            if (connectionDlgsAssemblyPath == null)
            {
                throw new Exception("Can not find Korzh.EasyQuery.DataGates assembly");
            }

            LoadDbGateAssembly(connectionDlgsAssemblyPath);
            
            //we now look for external gates    
	        LoadDbGates(Path.Combine(appExeFolder, "dbgates"));
            //now lets load external connection dialogs

            string assemblyPath = FindConnectionDlgsAssembly(appExeFolder);
            // Unlike the data-gates DLL, this one is optional, so its absence is not an error.
            if (assemblyPath != null)
            {
                LoadConnectionDlgsAssembly(assemblyPath);
            }

            // This runs after all gates are registered, because each dialog is matched to an
            // existing gate by name.
            LoadConnectionDlgs(Path.Combine(appExeFolder, "connectiondlgs"));

            ModelEditorForm editorForm = new ModelEditorForm();
            editorForm.JsonConverter = new DMEJsonConvertor();
            editorForm.LoadConfig(configInfo);

            // Arguments are handled left to right, so "-workdir:D:\m model.json" sets the folder
            // before loading the file. Any argument that starts with "-new" sets the wizard flag.
            // Any argument without a known prefix is treated as a model file path.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-workdir:"))
                {
                    editorForm.WorkFolder = args[i].Substring("-workdir:".Length);
                } else if (args[i].StartsWith("-new"))
                {
                    editorForm.RunNewModelWizardOnStart = true;
                } else if (args[i].StartsWith("-file:"))
                {
                    editorForm.LoadModelFromFile(args[i].Substring("-file:".Length));
                } else 
                {
                    editorForm.LoadModelFromFile(args[i]);
                }
            }

            // This call blocks until the editor form closes; the cleanup and settings save below
            // run only after that.
            Application.Run(editorForm);

            ModelEditor.DbGates.Clear();            
            editorForm.SaveConfig(configInfo);
            SaveConfigFile(configFilePath, configInfo);
        }

        /// <summary>
        /// Copies the gate's current credentials into the prompt, shows it modally, then copies the
        /// box contents back into the event args. The ShowDialog result is not checked.
        /// </summary>
        private static void DoLoginRequest(Object sender, LoginRequestEventArgs e)
        {
            if (loginPromptDlg == null)
            {
                loginPromptDlg = new LoginPromptDlg();
            }
            loginPromptDlg.UserID = e.UserID;
            loginPromptDlg.Password = e.Password;
            loginPromptDlg.ShowDialog();
            e.UserID = loginPromptDlg.UserID;
            e.Password = loginPromptDlg.Password;
        }

        /// <summary>
        /// Returns a full path, because Directory.GetFiles returns full paths, or null when no file
        /// name matches.
        /// </summary>
        private static string FindDbGatesAssembly(string path)
        {
            string[] files = Directory.GetFiles(path, "*.dll");
            foreach (string s in files)
            {
                String fileName = Path.GetFileName(s);
                if (fileName.StartsWith("Korzh.EasyQuery.DataGates"))
                {
                    return s;
                }
            }
            return null;
        }
        static string FindConnectionDlgsAssembly(string path)
        {
            string[] files = Directory.GetFiles(path, "*.dll");
            foreach (string s in files)
            {
                String fileName = Path.GetFileName(s);
                if (fileName.StartsWith("Korzh.EasyQuery.ConnectionDialogs")) 
                {
                    return s;
                }
            }
            return null;
        }
        /// <summary>
        /// A missing folder is skipped silently. Each DLL is loaded on its own, so a failure in one
        /// shows a message and the rest are still loaded.
        /// </summary>
        static void LoadDbGates(string dbGatesFolder) 
        {
            if (!Directory.Exists(dbGatesFolder))
                return;
            string[] files = Directory.GetFiles(dbGatesFolder, "*.dll");
            foreach (string fileName in files)
            {
                // The file names are already rooted, so Path.Combine returns fileName unchanged.
                string dlgPath = Path.Combine(dbGatesFolder, fileName);
                LoadDbGateAssembly(dlgPath);
            }
        }
        
        static void LoadConnectionDlgs(string conDlgsFolder) {
            if (!Directory.Exists(conDlgsFolder))
                return;
            string[] files = Directory.GetFiles(conDlgsFolder, "*.dll");
            foreach (string fileName in files)
            {
                string dlgPath = Path.Combine(conDlgsFolder, fileName);
                LoadConnectionDlgsAssembly(dlgPath);
            }
        }
        /// <summary>
        /// Walks up the base-type chain and compares full names as strings, so a match depends on
        /// the name rather than on type identity.
        /// </summary>
        static Boolean IsInheritedFrom(Type type, string fullTypeName)
        {
            while (type != null)
            {
                if (type.FullName.Equals(fullTypeName))
                {
                    return true;
                }
                type = type.BaseType;
            }
            return false;
        }
        static void LoadDbGateAssembly(string AssemblyPath)
        {
            try
            {
                Assembly asm = Assembly.LoadFrom(AssemblyPath);
                Type[] types = asm.GetTypes();
                foreach (Type type in types)
                {
                    // Passing type.BaseType means a class qualifies only when the named gate type
                    // is one of its ancestors. For example, with class G : DbGate, G's BaseType is
                    // DbGate, so G qualifies, but DbGate itself does not.
                    if (type.IsClass && IsInheritedFrom(type.BaseType, "Korzh.EasyQuery.Db.DbGate"))
                    {
                        // This needs a public parameterless constructor. If it throws, the outer
                        // catch reports the error and the remaining types in this assembly are not
                        // examined.
                        DbGate gate = (DbGate)Activator.CreateInstance(type);
                        gate.LoginRequest += new LoginRequestEventHandler(DoLoginRequest);
                        ModelEditor.DbGates.Add(gate);
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer message and one level of inner message are joined with a newline.
                string strMsg = ex.Message;

                if (ex.InnerException != null) 
                { 
                    strMsg = strMsg + "\n" + ex.InnerException.Message; 
                }
                MessageBox.Show(strMsg);
            }
        }

        static void LoadConnectionDlgsAssembly(string AssemblyPath) 
        {
            try 
            {
                Assembly asm = Assembly.LoadFrom(AssemblyPath);
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException tle)
                {
                    // Types that did load are still processed; null entries are skipped by the
                    // per-type catch below.
                    types = tle.Types;
                    string loadMsg = tle.Message;
                    // Each non-null loader error is appended on its own line under the summary
                    // message.
                    foreach (Exception le in tle.LoaderExceptions)
                    {
                        if (le != null)
                        {
                            loadMsg = loadMsg + "\n" + le.Message;
                        }
                    }
                    MessageBox.Show(loadMsg);
                }
                foreach (Type type in types)
                {
                    
                    try 
                    {
                        // Matches any class that implements the dialog interface, directly or
                        // through a base class.
                        if (type.IsClass && typeof(IConnectionStringBuilderDlg).IsAssignableFrom(type))
                        {
                            try
                            {
                                // Each dialog is created inside its own try, so one failing
                                // constructor is reported and the loop continues with the next
                                // type.
                                IConnectionStringBuilderDlg dialog = (IConnectionStringBuilderDlg)Activator.CreateInstance(type);
                                // find appropriate DB gate by the DBGateName of the dialog
                                DbGate gate = ModelEditor.DbGates.FindByName(dialog.DBGateName, null);
                                // The name is compared again, so only a gate whose name exactly
                                // equals the dialog's gets it. A later dialog with the same name
                                // replaces an earlier one.
                                if (gate != null && gate.GetName() == dialog.DBGateName)
                                {
                                    gate.ConnectionStringBuilderDlg = dialog;
                                }
                            }
                            catch (Exception KZ)
                            {
                                MessageBox.Show(KZ.InnerException != null ? KZ.InnerException.Message : KZ.Message);
                            }
                        }
                    }
                    catch 
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;

                if (ex.InnerException != null) 
                { 
                    strMsg = strMsg + "\n" + ex.InnerException.Message; 
                }
                MessageBox.Show(strMsg);
            }
        }

        /// <summary>
        /// Each line is split at its first "=". Lines with no "=" or starting with "=" are ignored,
        /// and a repeated key keeps its last value. Any exception ends reading but keeps the keys
        /// already stored.
        /// </summary>
        static private void LoadConfigFile(string filePath, IDictionary<string, string> config)
        {
            if (File.Exists(filePath))
            {
                try 
                {
                    using (TextReader reader = new StreamReader(filePath))
                    {
                        string line;

                        while ((line = reader.ReadLine()) != null)
                        {
                            string key = null;
                            string value = null;
                            if (SplitKeyAndValue(line, "=", out key, out value)) {
                                config[key] = value;
                            }
                        }
                    }
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Creates the settings folder if needed, then overwrites the file with one key=value line
        /// per entry in dictionary order.
        /// </summary>
        static private void SaveConfigFile(string filePath, IDictionary<string, string> config)
        {
            var folderPath = new FileInfo(filePath).DirectoryName;
            Directory.CreateDirectory(folderPath);

            using (TextWriter writer = new StreamWriter(filePath))
            {
                foreach (var pair in config)
                {
                    writer.WriteLine(pair.Key + "=" + pair.Value);
                }
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Returns true only when the separator appears after position 0. For "size=10=x", i is 4,
        /// so key is "size" and value is "10=x". For "=x", i is 0, so the method returns false with
        /// value "=x".
        /// </summary>
        static private bool SplitKeyAndValue(string line, string separator, out string key, out string value) 
        {
            key = null;
            value = null;

            if (String.IsNullOrEmpty(line))
                return false;

            int i = line.IndexOf(separator);
            if (i <= 0)
            {
                value = line;
                return false;
            }
            else
            {
                key = line.Substring(0, i);
                value = line.Substring(i + 1);
                return true;
            }
        }

        /// <summary>
        /// The interface is implemented explicitly, so both methods are reachable only through
        /// IJsonConvertor. Deserializing without a target type returns Json.NET's generic objects,
        /// such as JObject for a JSON object.
        /// </summary>
        class DMEJsonConvertor : IJsonConvertor {
            string IJsonConvertor.SerializeObject(object obj)
            {
                return JsonConvert.SerializeObject(obj);
            }

            object IJsonConvertor.DeserializeObject(string json)
            {
                return JsonConvert.DeserializeObject(json);
            }
        }       
    }
}
