/*
 * Shows an error dialog for one of a fixed set of error kinds, with either an Ok button or Retry
 * and Cancel buttons. The constructor stores the error kind and routes its data string, then
 * InitForm fills the text, link and warning image, places the buttons and sizes the form around
 * pnlSubscriptionError through FitPanelToView and FixDimensions. Load, Shown, VisibleChanged and
 * Activated all call UpdateData, so text given later through SetData appears the next time any of
 * those events fires. Clicking the link opens a link by id or starts an external program. The
 * buttons either close the form with a DialogResult or raise events, depending on the block mode.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using Dalvonia.Theme;

namespace Dalvonia.Forms
{
    public partial class SimpleErrorMessage : Form
    {
        /// <summary>
        /// Blocking closes the form with a DialogResult when a button is clicked. NonBlock raises
        /// RetryEvent, CancelEvent or OkEvent instead.
        /// </summary>
        public enum BlockMode
        {
            Blocking,
            NonBlock
        }

        /// <summary>
        /// Selects which button panel InitForm shows: pnlOk or pnlRetryCancel. The other panel is
        /// hidden.
        /// </summary>
        public enum MessageButtons
        {
            ButtonsOk,
            ButtonsRetryCancel
        }

        /// <summary>
        /// Error kind that picks the text, link target and layout. InitForm has no case for
        /// NoErrSpecified, so the designer text stays, _currentPanel stays null and FitPanelToView
        /// returns early, which leaves the hidden panel hidden.
        /// </summary>
        public enum SimpleError
        {
            NoErrSpecified,
            ErrorSubscription,
            ErrorGoPremium,
            ErrorServerAuthentication,
            ConnectionError,
            FrameworkError,
            UserSpecifiedError,
            SQLException
        }

        /// <summary>
        /// InitForm overwrites both defaults with 625 and 190, the designer size of
        /// pnlSubscriptionError. They are read only by the zero check in FitPanelToView.
        /// </summary>
        int _FormWidth = 400;
        int _FormHeight = 200;
       
        /// <summary>
        /// Message text for UserSpecifiedError and SQLException. For SQLException it already holds
        /// the resource title prefix built in the constructor.
        /// </summary>
        string _GeneralData = string.Empty;
        string _LinkText = string.Empty;

        /// <summary>
        /// Parameterless handler type shared by the three button events.
        /// </summary>
        public delegate void Delegate();

        public event Delegate RetryEvent;
        public event Delegate CancelEvent;
        public event Delegate OkEvent;

        /// <summary>
        /// Panel that FitPanelToView sizes the form to and FixDimensions widens. Every kind handled
        /// in InitForm sets it to pnlSubscriptionError.
        /// </summary>
        private Panel _currentPanel;
        private SimpleError _thisError;
        private JalteTra.Logger _logger;
        
        
        private BlockMode _blockMode;
        private MessageButtons _buttons;

        /// <summary>
        /// Holds the started server authentication process, so a second link click can detect that
        /// it is still running and return without starting another.
        /// </summary>
        private Process ProcServerError;

        /// <summary>
        /// Starts as the unspecified-link constant. While it keeps that value, a UserSpecifiedError
        /// link falls back to id 334 and UpdateData hides the link.
        /// </summary>
        private int _linkID = LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;


        /// <summary>
        /// Filled from the data argument for ErrorServerAuthentication and formatted into the label
        /// by InitForm during construction. Setting it later does not change the label text.
        /// </summary>
        public string ServerUserName { get; set; }
     
        /// <summary>
        /// Order matters: the data must be stored before InitForm runs, because InitForm reads
        /// _GeneralData and ServerUserName. LoadColors runs first, so InitForm's layout works on
        /// themed controls. Kinds not listed in the switch ignore data.
        /// </summary>
        public SimpleErrorMessage(SimpleError error, string data , BlockMode bmode = BlockMode.Blocking, MessageButtons buttons = MessageButtons.ButtonsOk,JalteTra.Logger log = null)
        {
            InitializeComponent();
            InitFormFonts();

            this.Text = GHelper.GetResourceString("APP_TITLE");
            this.Icon = (Icon)GHelper.GetResourceImage("CLOUD_MAIN", this);

            // Kept hidden until FitPanelToView makes the chosen panel visible.
            pnlSubscriptionError.Visible = false;
            _thisError = error;
            _logger = log;
            _blockMode = bmode;
            _buttons = buttons;

            switch (_thisError)
            {
                case SimpleError.ErrorServerAuthentication:
                    ServerUserName = data;
                    break;
                case SimpleError.UserSpecifiedError:
                    _GeneralData = data;
                    break;


                case SimpleError.SQLException:
                    {
                        // The message is the localized title, a blank line (two CRLF pairs) and
                        // the raw data. GetLastData returns this combined string.
                        string errMessage = GHelper.GetResourceString("SQL_ERROR_TITLE") + "\r\n\r\n" + data;
                        _GeneralData = errMessage;
                    }
                    break;
            }

            LoadColors();

            InitForm(_thisError);
        }

        /// <summary>
        /// Replaces the designer's fixed blues and whites with theme colors for all three buttons,
        /// including their hover and pressed states.
        /// </summary>
        private void LoadColors()
        {
            this.btnOk.BackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlue);
            this.btnOk.ForeColor = ThemeLoader.GetColor(ColorIds.ForegroundWhite);
            this.btnOk.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueHover);
            this.btnOk.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueLight);

            this.btnRetry.BackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlue);
            this.btnRetry.ForeColor = ThemeLoader.GetColor(ColorIds.ForegroundWhite);
            this.btnRetry.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueHover);
            this.btnRetry.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueLight);

            this.btnCancel.BackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlue);
            this.btnCancel.ForeColor = ThemeLoader.GetColor(ColorIds.ForegroundWhite);
            this.btnCancel.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueHover);
            this.btnCancel.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BackgroundBlueLight);
        }

        /// <summary>
        /// Returns the stored message. For SQLException this includes the title prefix.
        /// </summary>
        public string GetLastData()
        {
            return _GeneralData;
        }

        /// <summary>
        /// Ignored for every kind except UserSpecifiedError. When linkID is omitted, -1 is stored
        /// as given. An empty linkText makes UpdateData use the default troubleshoot text.
        /// </summary>
        public void SetData(string data,int linkID = -1,string linkText = "")
        {
            if (_thisError == SimpleError.UserSpecifiedError)
            {
                _GeneralData = data;
                _linkID = linkID;
                _LinkText = linkText; 
            }
        }

        /// <summary>
        /// Widens the form to fit the message, link and buttons, then centers them. It relies on
        /// _currentPanel, which InitForm assigns. Example: label 518 plus image 60 gives 578; a
        /// visible link of 133 is smaller, so 578 + 40 = 618; 618 beats the Ok panel's 200 + 40, so
        /// the panel becomes 618 wide.
        /// </summary>
        public  void FixDimensions()
        {
            int lastWidth = this.Width;


            int maxWidth = lblSubscribeInfo.Width + ImgWarningSubscription.Width;
            int linkWith = lnkSubscribe.Visible ? lnkSubscribe.Width : 0;

            // The SQL text box replaces the label, so the text box's width sets the content width.
            if (_thisError == SimpleError.SQLException)
                maxWidth = txtErrorSelectable.Width + ImgWarningSubscription.Width;

            maxWidth = ((maxWidth > linkWith) ? maxWidth : linkWith) + 40;

            int buttonWidth = pnlRetryCancel.Width;

            switch (_buttons)
            {
                case MessageButtons.ButtonsOk:
                    buttonWidth = pnlOk.Width;
                    break;

                case MessageButtons.ButtonsRetryCancel:
                    buttonWidth = pnlRetryCancel.Width;
                    break;
            }

            // Keeps the content at least 40 pixels wider than the button row, so a short message
            // never clips the buttons.
            if (maxWidth < buttonWidth + 40)
                maxWidth = buttonWidth + 40;
              


            _currentPanel.Width = maxWidth;
              
            // dif is the border and frame width outside the client area. Adding it makes the
            // client area exactly maxWidth wide.
            int dif = this.Width - this.ClientRectangle.Width;

            this.Width = dif + maxWidth;
            
            switch (_buttons)
            {
                case MessageButtons.ButtonsOk:
                    // Centers within the panel. For a 618 panel and 200 Ok panel: 309 - 100 = 209.
                    pnlOk.Left = (pnlSubscriptionError.Width / 2) - (pnlOk.Width / 2);

                    if (lnkSubscribe.Visible)
                        pnlOk.Top = lnkSubscribe.Bottom + 20;
                    else
                        pnlOk.Top = lnkSubscribe.Top +15;


                    break;

                case MessageButtons.ButtonsRetryCancel:
                    pnlRetryCancel.Left = (pnlSubscriptionError.Width / 2) - (pnlRetryCancel.Width / 2);


                    if (lnkSubscribe.Visible)
                        pnlRetryCancel.Top = lnkSubscribe.Bottom + 20;
                    else 
                        pnlRetryCancel.Top = lnkSubscribe.Top +15;
                    
                    break;
            }

            // With the link visible, the buttons stay 20 pixels under it. With the link hidden,
            // the Top set above is replaced by a position 5 pixels under the message text.
            if (lnkSubscribe.Visible)
                lnkSubscribe.Left = (pnlSubscriptionError.Width / 2) - (lnkSubscribe.Width / 2);

            else
            {
                switch (_buttons)
                {
                    case MessageButtons.ButtonsOk:
                        {
                            if (_thisError == SimpleError.SQLException)
                                pnlOk.Top = txtErrorSelectable.Bottom + 5;
                            else
                                pnlOk.Top = lblSubscribeInfo.Bottom + 5;
                        }
                        break;

                    case MessageButtons.ButtonsRetryCancel:
                        {
                            if (_thisError == SimpleError.SQLException)
                                pnlRetryCancel.Top = txtErrorSelectable.Bottom + 5;
                            else
                                pnlRetryCancel.Top = lblSubscribeInfo.Bottom + 5;
                        }
                        break;
                }
            }


            // Moves Left by half the width change so the form grows or shrinks around its center.
            // Example: width 700 to 760 gives difWidth 60, so Left moves 30 to the left.
            int difWidth = Math.Abs(lastWidth - this.Width);

            if (difWidth > 0)
            {
                bool incr = false;

                if (this.Width > lastWidth)
                    incr = true;

                this.Left = incr ? (this.Left - (difWidth / 2)) : (this.Left + (difWidth / 2));

            }



        }

        /// <summary>
        /// Lays out the dialog for one error kind, then places the button row and fits the form to
        /// the panel. Each handled kind sets the label text, link text and warning image, and
        /// centers the link on the panel.
        /// </summary>
        private void InitForm(SimpleError error)
        {
            _FormWidth = 625;
            _FormHeight = 190;

            // ReadOnly is false while the SQL case edits the box and is set to true at the end of
            // that case.
            txtErrorSelectable.ReadOnly = false;

            switch (error)
            {
                case SimpleError.ErrorSubscription:
                    this.lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_SUBSCRIBE_WARNING_INFO");
                    this.lnkSubscribe.Text = GHelper.GetResourceString("URL");
                    this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                    this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                    _currentPanel = this.pnlSubscriptionError;
                    break;

                case SimpleError.ConnectionError:
                    this.lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                    this.lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                    this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                    this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                    _currentPanel = this.pnlSubscriptionError;
                    break;

                case SimpleError.UserSpecifiedError:
                    {

                        // An empty message falls back to the connection-failure text. UpdateData
                        // repeats the same choice later.
                        if (string.IsNullOrEmpty(_GeneralData))
                            this.lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                        else
                            this.lblSubscribeInfo.Text = _GeneralData;

                        this.lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                        this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                        this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                        _currentPanel = this.pnlSubscriptionError;
                    }
                    break;


                case SimpleError.SQLException:
                    {

                        lblSubscribeInfo.Visible = false;
                        txtErrorSelectable.ReadOnly = false;
                        // The text box is a child of the form, not the panel. Once FitPanelToView
                        // puts the panel at the client origin, the label's panel coordinates match
                        // form coordinates. BringToFront keeps the box drawn above the panel.
                        txtErrorSelectable.Location = lblSubscribeInfo.Location;
                        txtErrorSelectable.Text = _GeneralData;
                        txtErrorSelectable.ScrollBars = ScrollBars.Vertical;
                        txtErrorSelectable.BackColor = this.pnlSubscriptionError.BackColor;
                        // The box height is capped at the measured text height plus 20. Longer
                        // text would need the vertical scroll bar.
                        Size s = TextRenderer.MeasureText(txtErrorSelectable.Text, txtErrorSelectable.Font);

                        txtErrorSelectable.MaximumSize = new Size(txtErrorSelectable.MaximumSize.Width, s.Height + 20);
                        txtErrorSelectable.Height = s.Height + 20;
                        txtErrorSelectable.Visible = true;
                        lnkSubscribe.Visible = false;
                        this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                        _currentPanel = this.pnlSubscriptionError;
                        txtErrorSelectable.ReadOnly = true;
                        txtErrorSelectable.BringToFront();
                    }
                    break;

                case SimpleError.FrameworkError:
                    _FormWidth = 625;
                    _FormHeight = 220;
                    this.lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_FRAMEWROK_CONFIGURATION_ERROR");
                    this.lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                    this.btnOk.Text = GHelper.GetResourceString("ID_OK");
                    this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                    this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                    _currentPanel = this.pnlSubscriptionError;
                    break;

                case SimpleError.ErrorGoPremium:
                    {
                        this.lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_GO_PREMIUM_NOTIFICATION");
                        this.lnkSubscribe.Text = GHelper.GetResourceString("IDS_GO_PREMIUM");
                        this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                        // Centers the image and label as one group, 8 pixels apart. Example: 60 +
                        // 8 + 518 = 586, so the panel is 616 wide; lStart is 308 - 293 = 15, the
                        // image sits at 15 and the label at 83.
                        int totalWidth = this.ImgWarningSubscription.Width + 8 + this.lblSubscribeInfo.Width;
                        this.pnlSubscriptionError.Width = totalWidth + 30;
                        int lStart = (this.pnlSubscriptionError.Width / 2) - (totalWidth / 2);
                        this.ImgWarningSubscription.Left = lStart;
                        this.lblSubscribeInfo.Left = this.ImgWarningSubscription.Right + 8;
                        this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                        _FormWidth = this.pnlSubscriptionError.Width;
                        _currentPanel = this.pnlSubscriptionError;
                        break;
                    }
                case SimpleError.ErrorServerAuthentication:
                    {
                        this.lblSubscribeInfo.Text = String.Format(GHelper.GetResourceString("IDS_GP_NOPERMISSION_SERVER"), this.ServerUserName);
                        this.lnkSubscribe.Text = GHelper.GetResourceString("IDS_LINK_SERVER_AUTHENTICATION_CHANGE");
                        this.ImgWarningSubscription.BackgroundImage = (Image)GHelper.GetResourceImage("WARNING", this);
                        int totalWidth = this.ImgWarningSubscription.Width + 8 + this.lblSubscribeInfo.Width;
                        // Same centering as ErrorGoPremium, with a margin of 60 instead of 30.
                        this.pnlSubscriptionError.Width = totalWidth + 60;
                        int lStart = (this.pnlSubscriptionError.Width / 2) - (totalWidth / 2);
                        this.ImgWarningSubscription.Left = lStart;
                        this.lblSubscribeInfo.Left = this.ImgWarningSubscription.Right + 8;
                        this.lnkSubscribe.Left = (this.pnlSubscriptionError.Width / 2) - (this.lnkSubscribe.Width / 2);
                        _FormWidth = this.pnlSubscriptionError.Width;
                        _currentPanel = this.pnlSubscriptionError;
                    }
                    break;
            }

            // Button captions come from resources for every kind, after the switch, so they
            // replace any caption set inside it.
            this.btnOk.Text = GHelper.GetResourceString("ID_OK");
            this.btnRetry.Text = GHelper.GetResourceString("IDS_RETRY");
            this.btnCancel.Text = GHelper.GetResourceString("CANCEL");
            // pnlRetryCancel sits on the form while pnlOk sits in the panel. Their Tops line up
            // because the panel is later placed at the client origin.
            this.pnlRetryCancel.Top = pnlOk.Top;

            switch (_buttons)
            {
                case MessageButtons.ButtonsOk:
                    pnlRetryCancel.Visible = false;
                    pnlOk.Visible = true;
                    pnlOk.Left = (this.pnlSubscriptionError.Width / 2) - (pnlOk.Width / 2);

                    break;

                case MessageButtons.ButtonsRetryCancel:
                    pnlRetryCancel.Visible = true;
                    pnlOk.Visible = false;
                    pnlRetryCancel.Left = (this.pnlSubscriptionError.Width / 2) - (pnlRetryCancel.Width / 2);
                    break;
            }

            // Pushes the button row below a tall SQL text box and grows the panel to match.
            // Example: box bottom 200 and button Top 130 give 75, so the buttons move to 205 and
            // the panel grows from 190 to 265.
            if (_thisError == SimpleError.SQLException)
            {
                switch (_buttons)
                {
                    case MessageButtons.ButtonsOk:
                        {
                            if (txtErrorSelectable.Bottom > this.pnlOk.Top)
                            {
                                int increase = txtErrorSelectable.Bottom - pnlOk.Top + 5;
                                this.pnlOk.Top += increase;
                                this._FormHeight += increase;
                                this.pnlSubscriptionError.Height += increase;
                            }

                        }
                        break;

                    case MessageButtons.ButtonsRetryCancel:
                        {
                            if (txtErrorSelectable.Bottom > this.pnlRetryCancel.Top)
                            {

                                int increase = txtErrorSelectable.Bottom - this.pnlRetryCancel.Top + 5;
                                this.pnlRetryCancel.Top += increase;
                                this._FormHeight += increase;
                                this.pnlSubscriptionError.Height += increase;
                            }

                        }
                        break;
                }
               



            }

            FitPanelToView(_currentPanel);


            // Second layout pass that widens and centers the form when a message string is
            // present.
            if (_thisError == SimpleError.UserSpecifiedError || _thisError == SimpleError.SQLException || _thisError == SimpleError.ConnectionError)
            {
                if (!string.IsNullOrEmpty(_GeneralData))
                    FixDimensions();
            }

        }

        /// <summary>
        /// Applies the font returned by GHelper.GetFont at 10 points (9 for the link). btnRetry and
        /// btnCancel keep their designer Arial.
        /// </summary>
        private void InitFormFonts()
        {
            string fontName = GHelper.GetFont();

            lblSubscribeInfo.Font = new Font(fontName, 10,
                                        FontStyle.Regular, GraphicsUnit.Point);

            txtErrorSelectable.Font = new Font(fontName, 10,
                                        FontStyle.Regular, GraphicsUnit.Point);

            lnkSubscribe.Font = new Font(fontName, 9,
                                        FontStyle.Regular, GraphicsUnit.Point);

            btnOk.Font = new Font(fontName, 10,
                                        FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Sizes the form so its client area matches the panel, and moves the panel to the client
        /// origin. It returns with no change for a null panel or when both stored dimensions are
        /// zero.
        /// </summary>
        private void FitPanelToView(Panel panel)
        {
            if (panel == null)
                return;

            if (_FormHeight == _FormWidth && _FormHeight == 0)
                return;

            this.Width = panel.Width;
            this.Height = panel.Height;

            panel.AutoSize = false;
            panel.Left = this.ClientRectangle.Left;
            panel.Top = this.ClientRectangle.Top;
            panel.Visible = true;


            // Replaces the designer's FixedDialog border before measuring, because the frame size
            // depends on the border style.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;

            this.Size = panel.Size;

            // leftSpace holds the vertical non-client height and rightSpace the horizontal one.
            // Example: a 625x190 window with a 609x151 client area grows to 641x229, leaving a
            // 625x190 client area.
            int leftSpace = this.Height - this.ClientRectangle.Height;
            int rightSpace = this.Width - this.ClientRectangle.Width;

            this.Width = this.Width + rightSpace;
            this.Height = this.Height + leftSpace;
           
        }

        /// <summary>
        /// Each kind maps to a fixed link id through the LinkBuilder singleton. UserSpecifiedError
        /// uses the id from SetData unless it is unspecified. ErrorServerAuthentication starts an
        /// external program instead. SQLException and NoErrSpecified do nothing.
        /// </summary>
        private void lnkSubscribe_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkBuilder builder = LinkBuilder.GetInstance();

            switch (_thisError)
            {
                case SimpleError.ErrorSubscription:
                    builder.GoLinkId(317);
                    break;

                case SimpleError.ErrorGoPremium:
                    builder.GoLinkId(301);
                    break;

                case SimpleError.ConnectionError:
                    builder.GoLinkId(334);
                    break;

                case SimpleError.UserSpecifiedError:
                    {
                        if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
                            builder.GoLinkId(334);
                        else
                            builder.GoLinkId(_linkID);
                    }
                    break;

                case SimpleError.FrameworkError:
                    builder.GoLinkId(335);
                    break;

                case SimpleError.ErrorServerAuthentication:
                    ShowServerAuthError();
                    break;
            };

        }

        /// <summary>
        /// Starts the program named in settings from the root directory through the shell, logging
        /// when a logger was given. It closes the dialog afterwards, even when starting fails. It
        /// returns without closing only when the earlier process is still running.
        /// </summary>
        private void ShowServerAuthError()
        {

            Settings _AppSettings = Settings.GetInstance();
            string path;

            if (ProcServerError != null && !ProcServerError.HasExited)
            {
                if (_logger != null)
                    _logger.LogToFile("Server authentication app already running");
                return;
            }

            try
            {
                // GHelper.AddBS joins the root directory and the program name from settings.
                path = GHelper.AddBS(_AppSettings._DalvoniaPaths.RootDirectory) + _AppSettings.DalvoniaPWCheckAppName;

                if (_logger != null)
                    _logger.LogToFile("Server Auth Path: " + path);

                ProcessStartInfo procStarter = new System.Diagnostics.ProcessStartInfo();

                procStarter.FileName = path;
                procStarter.CreateNoWindow = false;
                procStarter.UseShellExecute = true;
                procStarter.WindowStyle = ProcessWindowStyle.Normal;
                procStarter.WorkingDirectory = _AppSettings._DalvoniaPaths.RootDirectory;


                // With UseShellExecute, Process.Start can return null when no new process is
                // started, so the null check below logs that case instead of failing.
                ProcServerError = Process.Start(procStarter);


                if (ProcServerError == null && _logger != null)
                    _logger.LogToFile("Failed to start Server Auth Path: " + path);
            }
            catch (Exception e)
            {
                if (_logger != null)
                {
                    _logger.LogException("Failed to start Server Auth app");
                    _logger.LogException("Exception: ", e);
                }
            }


            this.Close();
        }

        /// <summary>
        /// In NonBlock mode a subscribed OkEvent decides what happens and the form stays open. With
        /// no subscriber, it closes with OK as in Blocking mode.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.Blocking:
                    this.DialogResult = System.Windows.Forms.DialogResult.OK;
                    this.Close();
                    break;
                case BlockMode.NonBlock:
                    {
                        if (this.OkEvent != null)
                            this.OkEvent();
                        else
                        {
                            this.DialogResult = System.Windows.Forms.DialogResult.OK;
                            this.Close();
                        }
                    }
                    break;
            }
        }

        private void SimpleErrorMessage_Shown(object sender, EventArgs e)
        {
            // Brings the dialog to the foreground through a Win32 helper, then refreshes the data
            // before link visibility is decided.
            GMessageBox.Win32.SetForegroundWindow(this.Handle);

            UpdateData();

            Settings info = Settings.GetInstance();

            // The brand setting hides the link outright. Otherwise it is hidden when EditionMode
            // is 1 or when UserSpecifiedError has no link id, and always hidden for SQLException.
            if (!Settings.GetInstance().IsShowLinkForBrand())
            {
                this.lnkSubscribe.Visible = false;
            }
            else
            {

                bool fromPremiumSettings = !Settings.GetInstance().IsShowLinkForBrand() && (_linkID == 335 ||
                    _linkID == 334);

                if (((Convert.ToInt32(info.GetValue("AppConfig:EditionMode")) == 1) || ((_thisError == SimpleError.UserSpecifiedError) && (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED))) || fromPremiumSettings)
                    this.lnkSubscribe.Visible = false;
                else
                    this.lnkSubscribe.Visible = !(_thisError == SimpleError.SQLException);
            }
        }

        /// <summary>
        /// Blocking returns Retry and closes. NonBlock raises RetryEvent and leaves the form open.
        /// </summary>
        private void btnRetry_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.Blocking:
                    this.DialogResult = System.Windows.Forms.DialogResult.Retry;
                    this.Close();
                    break;
                case BlockMode.NonBlock:
                    this.RetryEvent();
                    break;
            }
        }

        /// <summary>
        /// Blocking returns Cancel and closes. NonBlock raises CancelEvent and leaves the form
        /// open.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.Blocking:
                    this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    this.Close();
                    break;
                case BlockMode.NonBlock:
                    this.CancelEvent();
                    break;
            }
        }

        private void SimpleErrorMessage_Load(object sender, EventArgs e)
        {
            UpdateData();
        }

        private void SimpleErrorMessage_VisibleChanged(object sender, EventArgs e)
        {
            UpdateData();
        }

        /// <summary>
        /// Acts only for UserSpecifiedError: it reapplies the message from SetData, chooses link
        /// text and visibility, then reruns FixDimensions. Four form events call it, so it must
        /// stay repeatable without side effects that build up.
        /// </summary>
        private void UpdateData()
        {
            switch (_thisError)
            {
                case SimpleError.UserSpecifiedError:
                    {
                        
                        
                        if (string.IsNullOrEmpty(_GeneralData))
                            this.lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                        else
                            this.lblSubscribeInfo.Text = _GeneralData;


                        if (!Settings.GetInstance().IsShowLinkForBrand())
                        {
                            this.lnkSubscribe.Visible = false;
                        }
                        else
                        {
                            if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
                                this.lnkSubscribe.Visible = false;

                            else
                            {
                                // An empty _LinkText falls back to the troubleshoot resource text.
                                this.lnkSubscribe.Text = string.IsNullOrEmpty(_LinkText) ? GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION") : _LinkText;

                                
                              
                                    this.lnkSubscribe.Visible = !(_thisError == SimpleError.SQLException);
                            }
                        }


                        FixDimensions();
                        
                    }
                    break;
            }
        }

        private void SimpleErrorMessage_Activated(object sender, EventArgs e)
        {
            UpdateData();
        }
    }
}
