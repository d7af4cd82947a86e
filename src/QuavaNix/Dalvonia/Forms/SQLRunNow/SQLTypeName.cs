/*
 * Shows a small fixed-size dialog that asks for a SQL Server instance name and returns it through
 * ServerNameManual. The constructor builds the controls, then replaces their designer fonts, texts
 * and colors with GHelper's font, localized resource strings and theme colors. OK turns the typed
 * text into host\instance form, adding the local machine name when no host is given, and closes
 * the dialog. Cancel closes without setting the value. CurrentItem holds the constructor argument
 * and is not read in this class.
 */
#region using directives

using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using GMessageBox;

#endregion

namespace Dalvonia.Forms.SQLRunNow
{
    public class SQLTypeName : Form
    {
        #region Members
        private IContainer components;
        private Panel pnlHeader;
        private Panel pnlFooter;
        Label lblServerNameTitle;
        Label lblServerName;
        TextBox txtServerName;
        Button btnServerNameOK;
        Label lblServerNameDescription;
        Button btnServerNameCancel;
        #endregion

        #region Controls

        /// <summary>
        /// Instance Name selitet By User on Textbox 
        /// </summary>
        internal string ServerNameManual
        {
            get;
            set;
        }

		internal int CurrentItem {
			get;
			set;
		}

        #endregion

        #region Constructor

        public SQLTypeName(int _currentItem)
        {
            // InitializeComponent must run first, because every later step uses the controls it
            // creates.
            InitializeComponent();
            InitFormFonts();
            InitForm();
            InitMain();
			LoadColors ();
			CurrentItem = _currentItem;
        }

		void LoadColors ()
		{
			pnlHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor (Theme.ColorIds.Primary);
			lblServerNameTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor (Theme.ColorIds.PrimaryText);
			pnlFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor (Theme.ColorIds.Primary);

		}

        void InitMain()
        {
            lblServerNameTitle.Text = GHelper.GetResourceString("CUSTOM_SERVER_NAME", true);
            lblServerNameDescription.Text = GHelper.GetResourceString("INSERT_CUSTOM_SERVER", true);

            lblServerName.Text = GHelper.GetResourceString("CUSTOM_NAME", true);

            btnServerNameOK.Text = GHelper.GetResourceString("ID_OK", true);
            btnServerNameCancel.Text = GHelper.GetResourceString("ID_CANCEL", true);
        }

        private void InitForm()
        {
            this.Text = GHelper.GetResourceString("APP_TITLE", true);
            
            // Set the form style and the covered area.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;

            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            // Without the control box the title bar has no close, minimize or maximize buttons, so
            // OK and Cancel are the ways to close the dialog from the form itself.
            this.ControlBox = false;

            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
        }

        private void InitFormFonts()
        {
            // Customize form content
            string systemFont = GHelper.GetFont();
            lblServerNameTitle.Font = new Font(systemFont, 16.0f, FontStyle.Regular, GraphicsUnit.Point);
            // The chained assignment gives all four controls one shared Font instance.
            lblServerNameDescription.Font =
            lblServerName.Font =
            btnServerNameOK.Font =
            btnServerNameCancel.Font = new Font(systemFont, 10.0f, FontStyle.Regular, GraphicsUnit.Point);
        }
        #endregion

        #region Events Handlers
        private void btnServerNameOK_Click(object sender, EventArgs e)
        {
            // Only null or empty text is rejected; text made only of spaces passes and is treated
            // as a bare instance name.
            if (!String.IsNullOrEmpty(txtServerName.Text))
            {
                // Forward slashes become backslashes and the result is written back to the box, so
                // "HOST/SQLEXPRESS" is stored as HOST\SQLEXPRESS.
                txtServerName.Text = txtServerName.Text.Replace('/', '\\');

                if (txtServerName.Text.Contains('\\'))
                {
                    ServerNameManual = txtServerName.Text;
                }
                else
                {
                    // A name without a host is taken as an instance on this machine: "SQLEXPRESS"
                    // on a machine named PC1 gives PC1\SQLEXPRESS.
                    ServerNameManual = Environment.MachineName + @"\" + txtServerName.Text; 
                }

                this.Close();
            }
            else
            {
                // After this message the dialog stays open, so the user can try again.
                MsgBox.Show(GHelper.GetResourceString("EMPTY_SERVER_NAME_ERROR", true),
                    GHelper.GetResourceString("APP_TITLE", true),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);
            }
        }

        private void btnServerNameCancel_Click(object sender, EventArgs e)
        {
            // ServerNameManual keeps its previous value, which is null for a new dialog.
            this.Close();
        }
        #endregion

         #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when disposing is true; base.Dispose then handles the
            // child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.pnlFooter = new System.Windows.Forms.Panel();
            this.lblServerNameTitle = new System.Windows.Forms.Label();
            this.lblServerName = new System.Windows.Forms.Label();
            this.txtServerName = new System.Windows.Forms.TextBox();
            this.btnServerNameOK = new System.Windows.Forms.Button();
            this.lblServerNameDescription = new System.Windows.Forms.Label();
            this.btnServerNameCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(564, 54);
            this.pnlHeader.TabIndex = 0;
            // 
            // pnlFooter
            // 
            this.pnlFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlFooter.Location = new System.Drawing.Point(0, 215);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new System.Drawing.Size(564, 40);
            this.pnlFooter.TabIndex = 1;
            // 
            // lblServerNameTitle
            // 
            this.lblServerNameTitle.AutoSize = true;
            this.lblServerNameTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblServerNameTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblServerNameTitle.ForeColor = System.Drawing.Color.White;
            this.lblServerNameTitle.Location = new System.Drawing.Point(13, 14);
            this.lblServerNameTitle.Name = "lblServerNameTitle";
            this.lblServerNameTitle.Size = new System.Drawing.Size(221, 25);
            this.lblServerNameTitle.TabIndex = 2;
            this.lblServerNameTitle.Text = "Server Custom Name";
            // 
            // lblServerName
            // 
            this.lblServerName.AutoSize = true;
            this.lblServerName.Font = new System.Drawing.Font("Arial", 10F);
            this.lblServerName.Location = new System.Drawing.Point(12, 110);
            this.lblServerName.Name = "lblServerName";
            this.lblServerName.Size = new System.Drawing.Size(90, 16);
            this.lblServerName.TabIndex = 3;
            this.lblServerName.Text = "Server Name";
            // 
            // txtServerName
            // 
            this.txtServerName.Font = new System.Drawing.Font("Arial", 10F);
            this.txtServerName.Location = new System.Drawing.Point(108, 107);
            this.txtServerName.Name = "txtServerName";
            this.txtServerName.Size = new System.Drawing.Size(376, 23);
            this.txtServerName.TabIndex = 4;
            // 
            // btnServerNameOK
            // 
            this.btnServerNameOK.Font = new System.Drawing.Font("Arial", 10F);
            this.btnServerNameOK.Location = new System.Drawing.Point(145, 157);
            this.btnServerNameOK.Name = "btnServerNameOK";
            this.btnServerNameOK.Size = new System.Drawing.Size(130, 29);
            this.btnServerNameOK.TabIndex = 5;
            this.btnServerNameOK.Text = "OK";
            this.btnServerNameOK.UseVisualStyleBackColor = true;
            this.btnServerNameOK.Click += new System.EventHandler(this.btnServerNameOK_Click);
            // 
            // lblServerNameDescription
            // 
            this.lblServerNameDescription.AutoSize = true;
            this.lblServerNameDescription.Font = new System.Drawing.Font("Arial", 10F);
            this.lblServerNameDescription.Location = new System.Drawing.Point(12, 66);
            this.lblServerNameDescription.Name = "lblServerNameDescription";
            this.lblServerNameDescription.Size = new System.Drawing.Size(447, 32);
            this.lblServerNameDescription.TabIndex = 6;
            this.lblServerNameDescription.Text = "Please type server name in the format <ServerHost>\\<your_instance>\r\n\r\n";
            // 
            // btnServerNameCancel
            // 
            this.btnServerNameCancel.Font = new System.Drawing.Font("Arial", 10F);
            this.btnServerNameCancel.Location = new System.Drawing.Point(305, 157);
            this.btnServerNameCancel.Name = "btnServerNameCancel";
            this.btnServerNameCancel.Size = new System.Drawing.Size(130, 29);
            this.btnServerNameCancel.TabIndex = 7;
            this.btnServerNameCancel.Text = "Cancel";
            this.btnServerNameCancel.UseVisualStyleBackColor = true;
            this.btnServerNameCancel.Click += new System.EventHandler(this.btnServerNameCancel_Click);
            // 
            // SQLTypeName
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(564, 254);
            this.Controls.Add(this.btnServerNameCancel);
            this.Controls.Add(this.lblServerNameDescription);
            this.Controls.Add(this.btnServerNameOK);
            this.Controls.Add(this.txtServerName);
            this.Controls.Add(this.lblServerName);
            this.Controls.Add(this.lblServerNameTitle);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.pnlHeader);
            this.Name = "SQLTypeName";
            this.Text = "SQL Server Name";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
