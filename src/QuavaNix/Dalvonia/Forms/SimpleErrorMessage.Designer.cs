namespace Dalvonia.Forms
{
    partial class SimpleErrorMessage
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SimpleErrorMessage));
            this.pnlSubscriptionError = new System.Windows.Forms.Panel();
            this.pnlOk = new System.Windows.Forms.Panel();
            this.btnOk = new System.Windows.Forms.Button();
            this.lnkSubscribe = new System.Windows.Forms.LinkLabel();
            this.ImgWarningSubscription = new System.Windows.Forms.PictureBox();
            this.lblSubscribeInfo = new System.Windows.Forms.Label();
            this.pnlRetryCancel = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnRetry = new System.Windows.Forms.Button();
            this.txtErrorSelectable = new System.Windows.Forms.TextBox();
            this.pnlSubscriptionError.SuspendLayout();
            this.pnlOk.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgWarningSubscription)).BeginInit();
            this.pnlRetryCancel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlSubscriptionError
            // 
            this.pnlSubscriptionError.BackColor = System.Drawing.Color.White;
            this.pnlSubscriptionError.Controls.Add(this.pnlOk);
            this.pnlSubscriptionError.Controls.Add(this.lnkSubscribe);
            this.pnlSubscriptionError.Controls.Add(this.ImgWarningSubscription);
            this.pnlSubscriptionError.Controls.Add(this.lblSubscribeInfo);
            this.pnlSubscriptionError.Location = new System.Drawing.Point(64, 56);
            this.pnlSubscriptionError.Name = "pnlSubscriptionError";
            this.pnlSubscriptionError.Size = new System.Drawing.Size(625, 190);
            this.pnlSubscriptionError.TabIndex = 1;
            // 
            // pnlOk
            // 
            this.pnlOk.Controls.Add(this.btnOk);
            this.pnlOk.Location = new System.Drawing.Point(212, 130);
            this.pnlOk.Name = "pnlOk";
            this.pnlOk.Size = new System.Drawing.Size(200, 50);
            this.pnlOk.TabIndex = 2;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnOk.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnOk.FlatAppearance.BorderSize = 0;
            this.btnOk.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnOk.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
            this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOk.Font = new System.Drawing.Font("Arial", 10F);
            this.btnOk.ForeColor = System.Drawing.Color.White;
            this.btnOk.Location = new System.Drawing.Point(40, 5);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(130, 40);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = false;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lnkSubscribe
            // 
            this.lnkSubscribe.ActiveLinkColor = System.Drawing.Color.FromArgb(43, 144, 219);
            this.lnkSubscribe.AutoSize = true;
            this.lnkSubscribe.Font = new System.Drawing.Font("Arial", 9F);
            this.lnkSubscribe.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkSubscribe.LinkColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.lnkSubscribe.Location = new System.Drawing.Point(235, 96);
            this.lnkSubscribe.Name = "lnkSubscribe";
            this.lnkSubscribe.Size = new System.Drawing.Size(133, 15);
            this.lnkSubscribe.TabIndex = 3;
            this.lnkSubscribe.TabStop = true;
            this.lnkSubscribe.Text = "Click here to subscribe";
            this.lnkSubscribe.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSubscribe_LinkClicked);
            // 
            // ImgWarningSubscription
            // 
            this.ImgWarningSubscription.BackColor = System.Drawing.Color.Transparent;
            this.ImgWarningSubscription.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ImgWarningSubscription.BackgroundImage")));
            this.ImgWarningSubscription.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ImgWarningSubscription.Location = new System.Drawing.Point(20, 20);
            this.ImgWarningSubscription.Name = "ImgWarningSubscription";
            this.ImgWarningSubscription.Size = new System.Drawing.Size(60, 60);
            this.ImgWarningSubscription.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.ImgWarningSubscription.TabIndex = 1;
            this.ImgWarningSubscription.TabStop = false;
            // 
            // lblSubscribeInfo
            // 
            this.lblSubscribeInfo.AutoSize = true;
            this.lblSubscribeInfo.Font = new System.Drawing.Font("Arial", 10F);
            this.lblSubscribeInfo.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
            this.lblSubscribeInfo.Location = new System.Drawing.Point(88, 25);
            this.lblSubscribeInfo.MaximumSize = new System.Drawing.Size(520, 0);
            this.lblSubscribeInfo.Name = "lblSubscribeInfo";
            this.lblSubscribeInfo.Size = new System.Drawing.Size(518, 48);
            this.lblSubscribeInfo.TabIndex = 0;
            this.lblSubscribeInfo.Text = "Unfortunately, either your email is not registered on the Dalvonia free invitation list or your turn has not arrived yet.\r\nIf you haven't registered your email to our invitation list, please go to:";
            this.lblSubscribeInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlRetryCancel
            // 
            this.pnlRetryCancel.BackColor = System.Drawing.Color.White;
            this.pnlRetryCancel.Controls.Add(this.btnCancel);
            this.pnlRetryCancel.Controls.Add(this.btnRetry);
            this.pnlRetryCancel.Location = new System.Drawing.Point(280, 312);
            this.pnlRetryCancel.Name = "pnlRetryCancel";
            this.pnlRetryCancel.Size = new System.Drawing.Size(330, 50);
            this.pnlRetryCancel.TabIndex = 3;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Font = new System.Drawing.Font("Arial", 10F);
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(180, 5);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(130, 40);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnRetry
            // 
            this.btnRetry.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnRetry.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnRetry.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRetry.FlatAppearance.BorderSize = 0;
            this.btnRetry.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
            this.btnRetry.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
            this.btnRetry.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRetry.Font = new System.Drawing.Font("Arial", 10F);
            this.btnRetry.ForeColor = System.Drawing.Color.White;
            this.btnRetry.Location = new System.Drawing.Point(20, 5);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new System.Drawing.Size(130, 40);
            this.btnRetry.TabIndex = 2;
            this.btnRetry.Text = "Retry";
            this.btnRetry.UseVisualStyleBackColor = false;
            this.btnRetry.Click += new System.EventHandler(this.btnRetry_Click);
            // 
            // txtErrorSelectable
            // 
            this.txtErrorSelectable.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtErrorSelectable.Font = new System.Drawing.Font("Arial", 10F);
            this.txtErrorSelectable.Location = new System.Drawing.Point(155, 380);
            this.txtErrorSelectable.MaximumSize = new System.Drawing.Size(520, 0);
            this.txtErrorSelectable.Multiline = true;
            this.txtErrorSelectable.Name = "txtErrorSelectable";
            this.txtErrorSelectable.Size = new System.Drawing.Size(520, 174);
            this.txtErrorSelectable.TabIndex = 4;
            this.txtErrorSelectable.Text = "Unfortunately, either your email is not registered on the Dalvonia free invitation list or your turn has not arrived yet.";
            // 
            // SimpleErrorMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(781, 590);
            this.Controls.Add(this.txtErrorSelectable);
            this.Controls.Add(this.pnlRetryCancel);
            this.Controls.Add(this.pnlSubscriptionError);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SimpleErrorMessage";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Dalvonia";
            this.Activated += new System.EventHandler(this.SimpleErrorMessage_Activated);
            this.Load += new System.EventHandler(this.SimpleErrorMessage_Load);
            this.Shown += new System.EventHandler(this.SimpleErrorMessage_Shown);
            this.VisibleChanged += new System.EventHandler(this.SimpleErrorMessage_VisibleChanged);
            this.pnlSubscriptionError.ResumeLayout(false);
            this.pnlSubscriptionError.PerformLayout();
            this.pnlOk.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ImgWarningSubscription)).EndInit();
            this.pnlRetryCancel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Panel pnlSubscriptionError;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.PictureBox ImgWarningSubscription;
        private System.Windows.Forms.Label lblSubscribeInfo;
        private System.Windows.Forms.LinkLabel lnkSubscribe;
        private System.Windows.Forms.Panel pnlOk;
        private System.Windows.Forms.Panel pnlRetryCancel;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnRetry;
        private System.Windows.Forms.TextBox txtErrorSelectable;
    }
}
