using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.WinControls;
using Path = System.IO.Path;

namespace Korzh.EasyQuery.ModelEditor
{
    /// <summary>
    /// The editor's main window: the current model in an EntitiesPanel, with New (the wizard), Open, Save,
    /// Save As and Exit. The work folder and the last model file are kept in the settings dictionary.
    /// </summary>
    public class ModelEditorForm : Form
    {
        private const string WorkFolderKey = "WorkFolder";
        private const string LastModelFileKey = "LastModelFile";
        private const string Title = "Data Model Editor";

        private DbModel model;
        private string modelFileName;
        private string lastModelFile;
        private string workFolder = "";
        private EntitiesPanel entitiesPanel;
        private OpenFileDialog openFileDialog;
        private SaveFileDialog saveFileDialog;

        public ModelEditorForm()
        {
            Text = Title;
            ClientSize = new Size(480, 560);

            entitiesPanel = new EntitiesPanel();
            entitiesPanel.Dock = DockStyle.Fill;
            entitiesPanel.ShowColumnsButton = false;
            entitiesPanel.ShowConditionsButton = false;
            entitiesPanel.ShowFilter = true;
            Controls.Add(entitiesPanel);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&New...", null, (s, e) => RunNewModelWizard());
            fileMenu.DropDownItems.Add("&Open...", null, (s, e) => OpenModel());
            fileMenu.DropDownItems.Add("&Save", null, (s, e) => SaveModel(modelFileName));
            fileMenu.DropDownItems.Add("Save &As...", null, (s, e) => SaveModel(null));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.Add(fileMenu);
            Controls.Add(menu);
            MainMenuStrip = menu;

            openFileDialog = new OpenFileDialog();
            saveFileDialog = new SaveFileDialog();
            openFileDialog.Filter = saveFileDialog.Filter = "Data model files (*.xml)|*.xml|All files (*.*)|*.*";
        }

        public IJsonConvertor JsonConverter { get; set; }

        /// <summary>The folder the file dialogs start in; relative model file names are taken from it.</summary>
        public string WorkFolder
        {
            get { return workFolder; }
            set { workFolder = value; }
        }

        /// <summary>When set, the new-model wizard runs as soon as the window is first shown.</summary>
        public bool RunNewModelWizardOnStart { get; set; }

        public void LoadConfig(IDictionary<string, string> config)
        {
            string value;
            if (config.TryGetValue(WorkFolderKey, out value))
                workFolder = value;
            if (config.TryGetValue(LastModelFileKey, out value))
                lastModelFile = value;
        }

        /// <summary>Runs after the form is closed, so it writes only what the fields hold.</summary>
        public void SaveConfig(IDictionary<string, string> config)
        {
            config[WorkFolderKey] = workFolder ?? "";
            if (lastModelFile != null)
                config[LastModelFileKey] = lastModelFile;
        }

        /// <summary>Loads a model file and shows it; an error is shown, not thrown (this may run before the window exists).</summary>
        public void LoadModelFromFile(string fileName)
        {
            if (!Path.IsPathRooted(fileName) && !string.IsNullOrEmpty(workFolder))
                fileName = Path.Combine(workFolder, fileName);
            try
            {
                DbModel newModel = new DbModel();
                newModel.LoadFromFile(fileName);
                SetModel(newModel, fileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't load the model from " + fileName + ":\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (RunNewModelWizardOnStart)
                RunNewModelWizard();
        }

        private void SetModel(DbModel newModel, string fileName)
        {
            model = newModel;
            DbQuery query = new DbQuery();
            query.Model = newModel;
            entitiesPanel.Query = query;
            SetFileName(fileName);
        }

        private void SetFileName(string fileName)
        {
            modelFileName = fileName;
            if (fileName != null)
                lastModelFile = fileName;
            Text = fileName == null ? Title : Title + " - " + Path.GetFileName(fileName);
        }

        private void RunNewModelWizard()
        {
            using (NewModelWizard wizard = new NewModelWizard())
            {
                if (wizard.ShowDialog(this) == DialogResult.OK)
                    SetModel(wizard.Model, null);
            }
        }

        private void OpenModel()
        {
            openFileDialog.InitialDirectory = workFolder;
            // The last file's name is proposed only where the work folder resolves it to that file.
            string lastName = lastModelFile == null ? "" : Path.GetFileName(lastModelFile);
            openFileDialog.FileName = Path.Combine(workFolder, lastName) == lastModelFile ? lastName : "";
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                workFolder = Path.GetDirectoryName(openFileDialog.FileName);
                LoadModelFromFile(openFileDialog.FileName);
            }
        }

        /// <summary>Saves the model to the file; with no file name, asks for one first (Save As).</summary>
        private void SaveModel(string fileName)
        {
            if (model == null)
                return;
            if (fileName == null)
            {
                saveFileDialog.InitialDirectory = workFolder;
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                    return;
                fileName = saveFileDialog.FileName;
                workFolder = Path.GetDirectoryName(fileName);
            }
            try
            {
                model.SaveToFile(fileName);
                SetFileName(fileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Can't save the model to " + fileName + ":\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
