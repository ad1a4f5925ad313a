/*
 * A fixed-size, centred modal prompt with a user ID box and a masked password box. Callers set
 * UserID and Password before ShowDialog and read them back afterwards, because both properties
 * read and write the text boxes directly.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DataModelEditorApp
{
    public class LoginPromptDlg : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label labelUserID;
        private System.Windows.Forms.TextBox textBoxUserID;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Label labelPassword;
        /// <summary>
        /// Its DialogResult is OK and it is the form's AcceptButton, so Enter or a click closes the
        /// dialog with OK. With ControlBox off, this button is the only visible way to close it.
        /// </summary>
        private System.Windows.Forms.Button buttonOK;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public LoginPromptDlg()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.labelUserID = new System.Windows.Forms.Label();
			this.textBoxUserID = new System.Windows.Forms.TextBox();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelUserID
			// 
			this.labelUserID.AutoSize = true;
			this.labelUserID.Location = new System.Drawing.Point(16, 12);
			this.labelUserID.Name = "labelUserID";
			this.labelUserID.Size = new System.Drawing.Size(46, 13);
			this.labelUserID.TabIndex = 0;
			this.labelUserID.Text = "User ID:";
			// 
			// textBoxUserID
			// 
			this.textBoxUserID.Location = new System.Drawing.Point(72, 8);
			this.textBoxUserID.Name = "textBoxUserID";
			this.textBoxUserID.Size = new System.Drawing.Size(182, 20);
			this.textBoxUserID.TabIndex = 1;
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Location = new System.Drawing.Point(72, 46);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.Size = new System.Drawing.Size(182, 20);
			this.textBoxPassword.TabIndex = 3;
			// 
			// labelPassword
			// 
			this.labelPassword.AutoSize = true;
			this.labelPassword.Location = new System.Drawing.Point(13, 50);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(56, 13);
			this.labelPassword.TabIndex = 2;
			this.labelPassword.Text = "Password:";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(96, 80);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 20);
			this.buttonOK.TabIndex = 4;
			this.buttonOK.Text = "OK";
			// 
			// LoginPromptDlg
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(266, 112);
			this.ControlBox = false;
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBoxPassword);
			this.Controls.Add(this.labelPassword);
			this.Controls.Add(this.textBoxUserID);
			this.Controls.Add(this.labelUserID);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoginPromptDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Login and password";
			this.Load += new System.EventHandler(this.LoginPromptDlg_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

        #endregion

        /// <summary>
        /// This handler is empty, but InitializeComponent still subscribes it to Load.
        /// </summary>
        private void LoginPromptDlg_Load(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// These properties pass straight through to the text boxes, so they work only after the
        /// constructor has run InitializeComponent. The password is masked only on screen; Password
        /// returns the plain text.
        /// </summary>
        public string UserID
        {
            get
            {
                return textBoxUserID.Text;
            }
            set
            {
                textBoxUserID.Text = value;
            }
        }

        public string Password
        {
            get
            {
                return textBoxPassword.Text;
            }
            set
            {
                textBoxPassword.Text = value;
            }
        }
    }
}
