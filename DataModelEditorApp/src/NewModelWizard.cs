/*
 * Builds a new data model from a live database in one modal dialog. The gate combo lists
 * ModelEditor.DbGates in enumeration order, and Connect uses the selected index to fetch the gate
 * back from that shared list, sets it up from the text box and check box, opens it and lists its
 * tables. Finish fills a DbModel from the checked table names through the connected gate, links
 * it, copies the gate's connection settings into the model and closes with OK, and only then does
 * Model hold a value. Any gate connected here is disconnected on close, because the gate objects
 * outlive the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.ModelEditor
{
    /// <summary>
    /// The new-model wizard: pick a gate, get the connection string (from the gate's connection dialog when one
    /// is attached), connect, pick tables, and fill a model from them through the gate.
    /// </summary>
    public class NewModelWizard : Form
    {
        private ComboBox gateComboBox;
        private TextBox connectionStringTextBox;
        private CheckBox loginPromptCheckBox;
        private CheckedListBox tablesListBox;
        private Button finishButton;
        /// <summary>
        /// Assigned only after Connected = true succeeds, so it is null whenever the last connect
        /// failed; tables are listed only after it is set, which is what enables Finish.
        /// </summary>
        private DbGate connectedGate;

        public NewModelWizard()
        {
            Text = "New data model";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 380);

            Controls.Add(new Label { Text = "Database gate:", Location = new Point(10, 13), AutoSize = true });
            gateComboBox = new ComboBox { Name = "gateComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 10), Width = 300 };
            // Names are added in enumeration order so that a combo index also works as an index
            // into DbGates in Connect.
            foreach (DbGate gate in ModelEditor.DbGates)
                gateComboBox.Items.Add(gate.GetName());
            Controls.Add(gateComboBox);

            Controls.Add(new Label { Text = "Connection string:", Location = new Point(10, 45), AutoSize = true });
            connectionStringTextBox = new TextBox { Name = "connectionStringTextBox", Location = new Point(130, 42), Width = 300 };
            Controls.Add(connectionStringTextBox);
            loginPromptCheckBox = new CheckBox { Name = "loginPromptCheckBox", Text = "Ask for user ID and password", Location = new Point(130, 70), Width = 200 };
            Controls.Add(loginPromptCheckBox);
            Button connectButton = new Button { Name = "connectButton", Text = "Connect", Location = new Point(340, 68), Width = 90 };
            connectButton.Click += (s, e) => Connect();
            Controls.Add(connectButton);

            Controls.Add(new Label { Text = "Tables:", Location = new Point(10, 100), AutoSize = true });
            tablesListBox = new CheckedListBox { Name = "tablesListBox", Location = new Point(10, 120), Size = new Size(420, 210), CheckOnClick = true };
            Controls.Add(tablesListBox);

            // Starts disabled; Connect enables it only when the table list ends up non-empty.
            finishButton = new Button { Name = "finishButton", Text = "Finish", Location = new Point(250, 342), Width = 85, Enabled = false };
            finishButton.Click += (s, e) => Finish();
            Controls.Add(finishButton);
            // Its DialogResult closes the modal dialog without running Finish, so Model stays
            // null.
            Button cancelButton = new Button { Text = "Cancel", Location = new Point(345, 342), Width = 85, DialogResult = DialogResult.Cancel };
            Controls.Add(cancelButton);
            AcceptButton = finishButton;
            CancelButton = cancelButton;
        }

        /// <summary>The model filled by the wizard (set when it closes with OK).</summary>
        public DbModel Model { get; private set; }

        private void Connect()
        {
            // Nothing happens until a gate is picked, since the list starts with no selection.
            if (gateComboBox.SelectedIndex < 0)
                return;
            DbGate gate = ModelEditor.DbGates[gateComboBox.SelectedIndex];
            IConnectionStringBuilderDlg dlg = gate.ConnectionStringBuilderDlg;
            if (dlg != null)
            {
                // A cancelled builder dialog returns here, before the current connection and table
                // list are touched.
                if (!dlg.RunDialog(gate, false))
                    return;
                connectionStringTextBox.Text = dlg.ConnectionString;
            }
            // The previous gate is closed and the list emptied first, so a failed connect leaves
            // no tables and Finish disabled.
            Disconnect();
            tablesListBox.Items.Clear();
            try
            {
                gate.ConnectionString = connectionStringTextBox.Text;
                gate.LoginPrompt = loginPromptCheckBox.Checked;
                // Opening can throw on a bad string or a refused login; connectedGate is assigned
                // only after this line succeeds.
                gate.Connected = true;
                connectedGate = gate;
                // Tables come from the connection's current database with no schema restriction,
                // and only names are listed, so Finish later passes names without owners.
                foreach (DbTableInfo table in gate.GetTables(gate.Connection.Database, null))
                    tablesListBox.Items.Add(table.Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs after success and failure alike, so the button always matches the list.
            finishButton.Enabled = tablesListBox.Items.Count > 0;
        }

        private void Finish()
        {
            List<string> tables = new List<string>();
            // CheckedItems holds the strings added in Connect, so the cast holds.
            foreach (object item in tablesListBox.CheckedItems)
                tables.Add((string)item);
            DbModel model = new DbModel();
            // FillByDbGate passes its errors on; an empty model means none of the tables could be loaded.
            try
            {
                model.FillByDbGate(connectedGate, tables, FillModelOptions.Default);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (model.Tables.Count == 0)
            {
                MessageBox.Show(this, "Nothing could be loaded: check the tables and the connection.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Links are derived only after a non-empty fill, through the same gate, which is still
            // open.
            model.AutoLinking(connectedGate);
            model.DbParams.ConnectionString = connectedGate.ConnectionString;
            // The gate is recorded by its type's full name, next to its connection string and
            // login-prompt flag.
            model.DbParams.GateClass = connectedGate.GetType().FullName;
            model.DbParams.LoginPrompt = connectedGate.LoginPrompt;
            Model = model;
            // Setting DialogResult on a modal form closes it, and ShowDialog then returns OK to
            // the caller.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Can run repeatedly: it closes the gate only if it is still open and always clears the
        /// reference.
        /// </summary>
        private void Disconnect()
        {
            if (connectedGate != null && connectedGate.Connected)
                connectedGate.Connected = false;
            connectedGate = null;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Runs on every way out, OK or Cancel, so the shared gate is not left open after the
            // dialog.
            Disconnect();
            base.OnFormClosed(e);
        }
    }
}
