/*
 * Drives the restore wizard's page flow, in which each page is a Panel that GotoPage slides in
 * from the right or left, or swaps in place, while _CurrentPage tracks which page is showing.
 * LoadFormState picks the first page: a remote restore job, a resumed restore, the finish page for
 * system backups, the sign-in page, or the restore-type or browse page. TransitionComplete snaps
 * the new panel to the origin once an animation ends. The file also scrolls the breadcrumb strip
 * on a background thread, moves the form by dragging its main panel, builds DPI-sized checkbox
 * images, and handles several page buttons.
 */
namespace Dalvonia
{
    using System;
    using System.Windows.Forms;
    using System.IO;
    using System.Threading;
    using System.Net.NetworkInformation;
    using Transitions;
    using System.Drawing;
    using Dalvonia.CommonTypes;
    using System.Windows.Forms.VisualStyles;

    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Chooses and shows the start page, so it must run after the panels are initialised and
        /// after _UserInfo, ContinueOldCSRestore and IsRemoteRestoreInit have been set.
        /// </summary>
        private void LoadFormState()
        {
            CoreStaticMembers.ologger.LogToFile("Load form state enter");
            
            // The form first takes the auth panel's size. The border and caption difference is
            // then added back so that the client area, not the outer frame, matches the panel; for
            // example an 800x600 panel with a 16x39 frame gives an 816x639 form.
            Size = panelAuth.Size;
            int restWidth = this.Width - this.ClientRectangle.Width;
            int restheight = this.Height - this.ClientRectangle.Height;

            this.Width = this.Width + restWidth;
            this.Height = this.Height + restheight;

            bool bShowLocalUI = true;

            // Remote mode needs both the info file on disk and IsRemoteRestoreInit. If the file
            // exists but the flag is off, the desktop branch below runs and the tray is shown.
            bIsRemoteRestore = File.Exists(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);

            if (bIsRemoteRestore && IsRemoteRestoreInit)
            {
                Visible = false;
                CoreStaticMembers.ologger.LogToFile("Creating Remote restore Job");
                // If the job cannot be created, the form falls back to the local wizard. It stays
                // hidden only for system backups, which go straight to the finish page further
                // down.
                if (!CreateRemoteRestoreJob())
                {
                    CoreStaticMembers.ologger.LogError("FAILED Creating Remote restore Job");
                    bIsRemoteRestore = false;
                    bShowLocalUI = true;
                    Visible = !Settings.GetInstance().IsSystemBackup();
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Remote restore Job created");
                    // Hide local UI
                    if (IsRemoteRestoreInit)
                    {
                        Hide();
                        QuavaNix.QuavaNixMain.UIClosing();
                    }
                }
            }
            else
            {
                // Desktop Restore is launched
                QuavaNix.QuavaNixMain.ShowTray();
            }

            // Both a resumed restore and a created remote job open on the progress page with every
            // other panel hidden, and the local page selection below is skipped.
            if (ContinueOldCSRestore || bIsRemoteRestore)
            {
                SetPanelSizeAndDefProps(panelRestoreProgress, true, true, true);
                _CurrentPage = Pages.PageProgress;
                SetPanelSizeAndDefProps(panelOptions, true, false, false);
                SetPanelSizeAndDefProps(panelRestoreFinished, true, false, false);
                SetPanelSizeAndDefProps(panelAuth, true, false, false);
                SetPanelSizeAndDefProps(panelBrowse, true, false, false);
                bShowLocalUI = false;
            }

            if (bShowLocalUI)
            {
                CoreStaticMembers.ologger.LogToFile("Revert to normal view");

                // Reaching the local UI means any pending resume is dropped.
                ContinueOldCSRestore = false;
                
                if (Settings.GetInstance().IsSystemBackup())
                {
                    // System backups skip sign-in and browsing entirely: the restore is finalised
                    // here and the finish page is shown.
                    FinalizeRestore();
                    
                    _CurrentPage = Pages.PageFinish;

                    SetPanelSizeAndDefProps(panelRestoreFinished, true, true, true);
                }
                else if (_UserInfo == null || string.IsNullOrEmpty(_UserInfo.UserName) || string.IsNullOrEmpty(_UserInfo.Password))
                {
                    panelAuth.Visible = true;
                    panelBrowse.Visible = false;
                    pnlRestoreType.Visible = false;

                    btnAuthBack.Image = GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                    btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));

                    // Tag 1 marks the back button as "Later" (cancel image), while Tag 0 below
                    // marks it as a plain Back; btnSignInDiff_Click sets the same pair.
                    btnAuthBack.Tag = 1;
                    
                    SetAuthIdleState();
                    
                    SetPanelSizeAndDefProps(panelAuth, true, true, true);
                    _CurrentPage = Pages.PageAuth;
                }
                else
                {
                    // The stored credentials load the online settings before IsDBBackupEnabled is
                    // checked, since that check reads _OnlineSettings.
                    Settings.GetInstance().LoadOnlineSettings(_UserInfo.UserName, _UserInfo.Password, _UserInfo.GUID, "", "", "", "");
                    Settings.GetInstance().LoadUserInfo();

                    panelAuth.Visible = false;
                    btnAuthBack.Image = GHelper.GetResourceImage("IMG_BACK", this);
                    btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));

                    btnAuthBack.Tag = 0;

                    if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                    {
                        // _CurrentPage is set to the target before GotoPage is called, so GotoPage
                        // takes its same-page branch: it only forces the panel visible and to the
                        // front, with no slide.
                        _CurrentPage = Pages.PageResType;
                        pnlRestoreType.Visible = true;
                        pnlRestoreType.BringToFront();
                        panelBrowse.Visible = false;

                        SetPanelSizeAndDefProps(pnlRestoreType, true, true, true);
                        SetPanelSizeAndDefProps(panelBrowse, true, false, false);

                        GotoPage(Pages.PageResType);
                    }
                    else
                    {
                        _CurrentPage = Pages.PageBrowse;
                        pnlRestoreType.Visible = false;
                        panelBrowse.Visible = true;
                        panelBrowse.BringToFront();

                        SetPanelSizeAndDefProps(panelBrowse, true, true, true);
                        SetPanelSizeAndDefProps(pnlRestoreType, true, false, false);

                        GotoPage(Pages.PageBrowse);
                        // The machine list is only fetched on the browse path; the restore-type
                        // path leaves it for later.
                        GetMachines();
                    }
                }
                // Whichever local page was chosen, the options, progress and finish panels start
                // hidden.
                SetPanelSizeAndDefProps(panelOptions, true, false, false);
                SetPanelSizeAndDefProps(panelRestoreProgress, true, false, false);
                SetPanelSizeAndDefProps(panelRestoreFinished, true, false, false);
            }

            CoreStaticMembers.ologger.LogToFile("Load form state leave");

            // Sizing to the primary screen's working area can set the netbook and adjusted-size
            // flags that decide scroll bars here and animation in GotoPage.
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);

            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }

            StartPosition = FormStartPosition.CenterScreen;

            // The restore-type panel is raised again after resizing so it stays on top of the
            // browse panel it overlaps.
            if (_CurrentPage == Pages.PageResType)
            {
                pnlRestoreType.BringToFront();
            }
        }

        /// <summary>
        /// Runs when a slide animation completes. It looks the panel up through _CurrentPage and
        /// pins it to (0,0), which clears any pixel offset left by the animation, then gives it
        /// focus and repaints.
        /// </summary>
        private void TransitionComplete(object sender, EventArgs e)
        {
            Panel CurrentPanel = GetPanel(_CurrentPage);

            CurrentPanel.Top = 0;
            CurrentPanel.Left = 0;
            CurrentPanel.BringToFront();

            CurrentPanel.Focus();
            CurrentPanel.Refresh();
            this.Refresh();
        }

        /// <summary>
        /// Returns a two-image list, with index 0 unchecked and index 1 checked. Each image is a
        /// system-drawn checkbox offset by (2,2) inside a square whose side comes from
        /// GetBitmapOnDpi.
        /// </summary>
        public ImageList GenerateCheckedTriStateImageList()
        {
            var dpi = DpiChecker.Instance(this).dpiHorizontalResolution;
            CheckBoxState untickedState;
            Graphics graph;
            Bitmap bitmap;
            ImageList li = new ImageList();
            untickedState = CheckBoxState.UncheckedNormal;

            // For example, a 144 dpi screen gives 24x24 images.
            int size = GetBitmapOnDpi(dpi);
            li.ImageSize = new Size(size, size);

            //create 2 imagelist, CheckBoxState.CheckedNormal and CheckBoxState.UncheckedNormal
            for (int i = 0; i <= 1; i++)
            {
                bitmap = new Bitmap(size, size);
                graph = Graphics.FromImage(bitmap);
                switch (i)
                {
                    case 0:
                        untickedState = CheckBoxState.UncheckedNormal;
                        break;
                    case 1:
                        untickedState = CheckBoxState.CheckedNormal;
                        break;
                }
                //draw CheckBox on graphics of this bmp
                CheckBoxRenderer.DrawCheckBox(graph, new Point(2, 2), untickedState);
                graph.Save();
                li.Images.Add(bitmap);
            }
            return li;
        }

        /// <summary>
        /// Maps horizontal DPI to an icon side length in bands: up to 96 gives 16, 97–120 gives 20,
        /// 121–144 gives 24, 145–168 gives 28, and anything above gives 32. Zero or negative DPI
        /// falls through to 16.
        /// </summary>
        public static int GetBitmapOnDpi(int dpi)
        {
            if (dpi > 96 && dpi <= 120)
                return 20;

            if (dpi > 120 && dpi <= 144)
                return 24;

            if (dpi > 144 && dpi <= 168)
                return 28;
            
            if (dpi > 168)
                return 32;

            return 16;
        }

        /// <summary>
        /// Switches to a page and may be called from any thread; off the UI thread it re-enters
        /// itself synchronously through Invoke.
        /// </summary>
        private void GotoPage(Pages page)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new GotoPageDel(GotoPage), new object[] { page });
                return;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(String.Format("Goto Page... {0}-->{1}", _CurrentPage, page));
                // Asking for the page already showing only forces its panel visible and to the
                // front, without updating focus or running formOrganizer.
                if (_CurrentPage == page)
                {
                    CoreStaticMembers.ologger.LogToFile("Forcing current panel to front and enabling visibility");

                    Panel control = this.GetPanel(this._CurrentPage);
                    CoreStaticMembers.ologger.LogToFile("Current panel visible(BEFORE): " + control.Visible.ToString());

                    control.Visible = true;
                    CoreStaticMembers.ologger.LogToFile("Current panel visible(AFTER): " + control.Visible.ToString());
                    control.BringToFront();
                }
                else
                {
                    Panel currentPanel = this.GetPanel(this._CurrentPage);
                    Panel panelTo = this.GetPanel(page);

                    // Going to the browse panel always leaves version-restore mode.
                    if (panelTo == panelBrowse)
                        IsVersionRestore = false;

                    // The 300 passed to TransitionType_Linear is handed to the Transitions library
                    // unchanged. TransitionComplete is attached before it is known whether the
                    // transition will run.
                    Transitions.Transition t = new Transitions.Transition(new Transitions.TransitionType_Linear(300));
                    t.TransitionCompletedEvent += new EventHandler<Transitions.Transition.Args>(TransitionComplete);

                    CoreStaticMembers.ologger.LogToFile("is remote restore init: " + IsRemoteRestoreInit.ToString());
                    // Remote-restore sessions never animate, and netbook or size-adjusted forms
                    // also switch animation off just below.
                    bool animateTransition = !IsRemoteRestoreInit;
                    CoreStaticMembers.ologger.LogToFile("Animate Transition: " + animateTransition.ToString());

                    if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
                    {
                        ShowScrollBars();
                        animateTransition = false;
                    }

                    // Direction comes from comparing the Pages values: a higher target slides in
                    // from the right and pushes the current panel off to the left, and a lower one
                    // does the reverse.
                    if (IsMovePanelForward(_CurrentPage, page))
                    {
                        panelTo.Left = this.ClientRectangle.Width;
                        panelTo.Top = this.ClientRectangle.Top;
                        currentPanel.Visible = true; // to be able to animate the slide
                        panelTo.BringToFront();
                        panelTo.Visible = true;
                        if (!animateTransition)
                        {
                            // Without animation, the target takes the current panel's Left and the
                            // old panel is parked one client-width off screen and hidden.
                            panelTo.Left = currentPanel.Left;
                            currentPanel.Left = this.ClientRectangle.Width * -1;
                            currentPanel.Visible = false;
                        }
                        else
                        {
                            // With animation, the outgoing panel's Left is driven to minus the
                            // client width while the incoming one goes to 0.
                            t.add(currentPanel, "Left", this.ClientRectangle.Width * -1);
                            t.add(panelTo, "Left", 0);
                        }
                    }
                    else
                    {
                        //Move Panel Backwards
                        panelTo.Top = this.ClientRectangle.Top;
                        panelTo.Left = this.ClientRectangle.Width * -1;
                        currentPanel.Visible = true; // to be able to animate the slide
                        panelTo.BringToFront();
                        panelTo.Visible = true;
                        if (!animateTransition)
                        {
                            panelTo.Left = currentPanel.Left;
                            currentPanel.Left = this.ClientRectangle.Width;
                            currentPanel.Visible = false;
                        }
                        else
                        {
                            t.add(currentPanel, "Left", this.ClientRectangle.Width);
                            t.add(panelTo, "Left", 0);
                        }
                    }

                    if (animateTransition)
                    {
                        CoreStaticMembers.ologger.LogToFile("Animated transition");
                        t.TransitionCompletedEvent += new EventHandler<Transitions.Transition.Args>(this.t_TransitionCompletedEvent);
                        t.run();
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Static transition");
                    
                        // On a scrolled form the target is pinned at (0,0) and the old panel
                        // hidden. The auto-scroll margin is then grown, never shrunk, by how far
                        // panelBrowse overflows the client area. For example, a 900-wide browse
                        // panel in an 800-wide client gives a width margin of 100.
                        if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
                        {
                            SetPanelSizeAndDefProps(panelTo, false, true, false);
                            ShowScrollBars();

                            panelTo.Top = 0;
                            panelTo.Left = 0;
                            panelTo.BringToFront();
                            panelTo.Visible = true;
                            currentPanel.Visible = false;

                            int autoScrollHeightInverseMargin = panelBrowse.Width - this.ClientRectangle.Width;
                            int autoScrollWidthInverseMargin = panelBrowse.Height - this.ClientRectangle.Height;

                            if (panelTo.AutoScrollMargin.Width < autoScrollHeightInverseMargin || panelTo.AutoScrollMargin.Height < autoScrollWidthInverseMargin)
                            {
                                panelTo.SetAutoScrollMargin(autoScrollHeightInverseMargin, autoScrollWidthInverseMargin);
                            }
                        }

                        // A remote restore keeps the window hidden even while it changes pages.
                        if (IsRemoteRestoreInit)
                        {
                            Hide();
                        }
                    }
                    Refresh();

                    // _CurrentPage is only updated after the transition has been queued, so the
                    // old panel is still found by GetPanel above. Any later TransitionComplete
                    // will use this new value.
                    _CurrentPage = page;

                    switch (_CurrentPage)
                    {
                        case Pages.PageAuth:
                            txtUserName.Focus();
                            break;
                        case Pages.PageBrowse:
                            MachinesCBox.Focus();
                            break;
                        case Pages.PageOption:
                            // The options page focuses "restore to original location" when that
                            // option is allowed, and otherwise focuses the alternate-location
                            // choice.
                            if (EnableRestoreOriginal())
                                rbRestoreOriginal.Focus();
                            else
                                rbRestoreAlternateLocation.Focus();
                            break;
                        case Pages.PageProgress:
                            lblFileNameStatus.Focus();
                            break;
                        case Pages.PageFinish:
                            btnShowLog.Focus();
                            break;
                    }

                    // formOrganizer runs straight away only for static switches.
                    if (!animateTransition)
                        formOrganizer();
                }
            }
        }

        /// <summary>
        /// Only marshals itself onto the UI thread through Invoke; on the UI thread it does
        /// nothing.
        /// </summary>
        private void t_TransitionCompletedEvent(object sender, Transitions.Transition.Args e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new t_TransitionCompletedEventDelegate(t_TransitionCompletedEvent), new object[] { sender, e });
                return;
            }
        }

        /// <summary>
        /// Relies on the declared order of the Pages values, so reordering that enum changes which
        /// way panels slide.
        /// </summary>
        private bool IsMovePanelForward(Pages Currentpage, Pages NextPage)
        {
            return NextPage > Currentpage;
        }

        /// <summary>
        /// Any Pages value that has no case below falls back to the auth panel.
        /// </summary>
        private Panel GetPanel(Pages page)
        {
            Panel panel = this.panelAuth;
            switch (page)
            {
                case Pages.PageAuth:
                    panel = this.panelAuth;
                    break;

                case Pages.PageBrowse:
                    panel = this.panelBrowse;
                    break;

                case Pages.PageOption:
                    panel = this.panelOptions;
                    break;

                case Pages.PageProgress:
                    panel = this.panelRestoreProgress;
                    break;

                case Pages.PageFinish:
                    panel = this.panelRestoreFinished;
                    break;

                case Pages.PageResType:
                    panel = this.pnlRestoreType;
                    break;

                case Pages.PageResSQL:
                    panel = this.pnlSQLRestore;
                    break;
                case Pages.PageResSQLOptions:
                    panel = this.pnlSQLRestoreOptions;
                    break;
            }
            return panel;
        }

        /// <summary>
        /// Despite the name, this never resizes the panel. It turns off AutoSize, can move the
        /// panel to the client origin, and can set its visibility. _FormSize is filled from
        /// _FormWidth and _FormHeight on first use, while both of its sides are still zero.
        /// </summary>
        private void SetPanelSizeAndDefProps(Panel panel, bool bSetVisibility = false, bool bVisible = true, bool bSetLocation = false)
        {
            if (panel == null)
                return;

            if (_FormSize.Height == _FormSize.Width && _FormSize.Height == 0)
            {
                _FormSize = new Size(_FormWidth, _FormHeight);
            }

            panel.AutoSize = false;

            if (bSetLocation)
            {
                panel.Location = this.ClientRectangle.Location;
            }

            if (bSetVisibility)
            {
                panel.Visible = bVisible;
            }
        }

        /// <summary>
        /// Returns to sign-in in idle state. The back button offers Back when machines are already
        /// listed, and otherwise "Later".
        /// </summary>
        private void btnSignInDiff_Click(object sender, EventArgs e)
        {
            SetAuthIdleState();

            if (MachinesCBox.Items.Count > 0)
            {
                btnAuthBack.Image = GHelper.GetResourceImage("IMG_BACK", this);
                btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true));
                btnAuthBack.Tag = 0;
            }
            else
            {
                btnAuthBack.Image = GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));
                btnAuthBack.Tag = 1;
            }

            GotoPage(Pages.PageAuth);
        }
        /// <summary>
        /// Each panel is set up before the form is sized to the screen, and scroll bars are shown
        /// only if that sizing had to shrink the form.
        /// </summary>
        private void InitializeViewPanels()
        {
            InitializeAuthPanel();
            IntializeRestoreOptionsPanel();
            InitializeBrowserViewPanel();
            InitializeRestoreProgressPanel();
            InitializeRestoreFinishPanel();
            InitializeRestoreTypePanel();
            InitializeRestoreSQLPanel();
            InitializeRestoreSQLOptionsPanel();

            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);

            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }
        }
        /// <summary>
        /// Only starts scrolling while the strip's left edge is under 20. A positive speed moves it
        /// right, and leaving the arrow sets the speed to 0, which ends the worker loop.
        /// </summary>
        private void pnlBreadCrumbLeft_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = panelNavServer.Location.X;
            int pnlWidth = panelNavServer.Width;

            if (xLocation < 20)
            {
                _breadCrumbSpeed = 5;
                new Thread(() => this.MoveBreadCrumb(xLocation, pnlWidth)).Start();
            }
        }

        private void pnlBreadCrumbLeft_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        /// <summary>
        /// Starts scrolling left only while the strip's left edge is right of 820 minus its width.
        /// For example, a 1000-wide strip needs an X above -180.
        /// </summary>
        private void pnlBreadCrumbRight_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = panelNavServer.Location.X;
            int pnlWidth = panelNavServer.Width;

            if (xLocation > 820 - pnlWidth)
            {
                _breadCrumbSpeed = -5;
                new Thread(() => this.MoveBreadCrumb(xLocation, pnlWidth)).Start();
            }
        }

        private void pnlBreadCrumbRight_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        /// <summary>
        /// Runs on a worker thread. Every 30 ms it moves X by _breadCrumbSpeed and clamps between
        /// 820 minus the strip width and pnlLeft.Right, then hands the position to the UI thread.
        /// For example, with speed 5, X 10 and pnlLeft.Right 18: the first step reaches 15, and the
        /// next would reach 20, so it clamps to 18 and stops.
        /// </summary>
        private void MoveBreadCrumb(int xLocation, int pnlWidth)
        {
            while (_breadCrumbSpeed != 0)
            {
                if (xLocation + _breadCrumbSpeed > pnlLeft.Right)
                {
                    xLocation = pnlLeft.Right;
                    _breadCrumbSpeed = 0;
                }
                else if (xLocation + _breadCrumbSpeed < 820 - pnlWidth)
                {
                    xLocation = 820 - pnlWidth;
                    _breadCrumbSpeed = 0;
                }
                else
                {
                    xLocation = xLocation + _breadCrumbSpeed;
                }
                // Control positions are only changed on the UI thread, so each step goes through
                // Invoke, and the worker waits for it before sleeping.
                panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), xLocation, true);
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// At either clamp position the arrow that can no longer scroll is hidden and the other
        /// shown; anywhere between, both arrows are visible. The exact equality tests match the
        /// values MoveBreadCrumb clamps to.
        /// </summary>
        private void SetBreadCrumbLocation(int xLocation, bool ChangeVisibility = true)
        {
            panelNavServer.Location = new Point(xLocation, panelNavServer.Location.Y);
            if (ChangeVisibility == false)
                return;
            if (xLocation == pnlLeft.Right)
            {
                pnlLeft.Visible = false;
                pnlRight.Visible = true;
            }
            else if (xLocation == 820 - panelNavServer.Width)
            {
                pnlRight.Visible = false;
                pnlLeft.Visible = true;
            }
            else
                pnlLeft.Visible = pnlRight.Visible = true;
        }
        /// <summary>
        /// When database backups are on, closing the browser goes back to the restore-type page;
        /// otherwise the form is flagged as closing and closed.
        /// </summary>
        private void btnBrowserClose_Click(object sender, EventArgs e)
        {
            if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
            {
                GotoPage(Pages.PageResType);
            }
            else
            {
                _bFormClosing = true;
                this.Close();
            }
        }

        /// <summary>
        /// _beginTrace marks that a drag started here, so RestoreForm_ResizeEnd knows to check the
        /// final position.
        /// </summary>
        public void DragMe()
        {
            _beginTrace = true;
            SendMessage(this.Handle, 0xA1, 2, 0);
        }

        /// <summary>
        /// Only left-button presses start a drag. The form's Y and the mouse's Y are recorded
        /// together under YLock before mouse capture is released and the drag message is sent.
        /// </summary>
        private void OnMainPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            lock (YLock)
            {
                nFirstY = this.Location.Y;
                nFirstMouseY = MousePosition.Y;
            }
            ReleaseCapture((sender as Control).Handle);
            DragMe();
        }
        /// <summary>
        /// After a drag started by OnMainPanelMouseDown, the target Y is the starting form Y
        /// shifted by the mouse movement. For example, form 50, press 300, release 200 gives a
        /// target of -50. That negative Y is applied only on working areas narrower than 1024 and
        /// shorter than 768.
        /// </summary>
        private void RestoreForm_ResizeEnd(object sender, EventArgs e)
        {
            if (_beginTrace)
            {
                int nCurrentMouseY = MousePosition.Y;
                int deltaY = nFirstMouseY - nCurrentMouseY;
                int nNextY = nFirstY - deltaY;
                if (nNextY < 0)
                {
                    lock (YLock)
                    {
                        System.Drawing.Size resolution = Screen.PrimaryScreen.WorkingArea.Size;
                        if (resolution.Width < 1024 && resolution.Height < 768)
                        {
                            this.Location = new Point(this.Location.X, nNextY);
                        }
                    }
                }
            }
            // The flag is cleared on every resize end, so later ordinary resizes do not run the
            // drag check.
            _beginTrace = false;
        }

        /// <summary>
        /// An Indeterminate request becomes a plain toggle of the current state. Newly checked
        /// items tagged "Manual" only have the tag cleared; other checked files call
        /// SetCoupledExtension with their text, while folders are skipped.
        /// </summary>
        private void myListView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (e.NewValue == CheckState.Indeterminate)
            {
                switch (e.CurrentValue)
                {
                    case CheckState.Unchecked:
                        {
                            e.NewValue = CheckState.Checked;
                        }
                        break;
                    case CheckState.Checked:
                        {
                            e.NewValue = CheckState.Unchecked;
                        }
                        break;
                }
            }
            if (e.NewValue == CheckState.Checked)
            {
                DalvoniaListViewLib.MyListViewItem item = myListView1.Items[e.Index] as DalvoniaListViewLib.MyListViewItem;
                if (((string)item.Tag) == "Manual")
                {
                    item.Tag = "";
                }
                else if (!item.IsFolder)
                {
                    SetCoupledExtension(item.Text);
                }
            }
        }

        /// <summary>
        /// The local-drive and manual-path controls are mutually exclusive; each radio button's
        /// handler enables its own pair and disables the other.
        /// </summary>
        private void rbLocalPathRestore_CheckedChanged(object sender, EventArgs e)
        {
            lblDLocation.Enabled = true;
            cmbLocalDrivesRestore.Enabled = true;

            lblManualPathRestore.Enabled = false;
            txtManualPathRestore.Enabled = false;
        }

        private void rbManualPathRestore_CheckedChanged(object sender, EventArgs e)
        {
            lblManualPathRestore.Enabled = true;
            txtManualPathRestore.Enabled = true;

            lblDLocation.Enabled = false;
            cmbLocalDrivesRestore.Enabled = false;
        }

        /// <summary>
        /// The dialog opens with the current path and credentials. All four values are read back
        /// after it closes, whatever result ShowDialog returned.
        /// </summary>
        private void btnHybridChange_Click(object sender, EventArgs e)
        {
            using (QuavaNix.HybridLocationSelector t = new QuavaNix.HybridLocationSelector(txtResOptHybridPath.Text, sRestoreHybridCredentialsEnabled, sRestoreHybridCredentialsUsername, sRestoreHybridCredentialsPassword))
            {
                t.ShowDialog();

                txtResOptHybridPath.Text = t.HybridLocationPath;
                sRestoreHybridCredentialsEnabled = t.HybridCredentialsEnabled;
                sRestoreHybridCredentialsUsername = t.HybridCredentialsUsername;
                sRestoreHybridCredentialsPassword = t.HybridCredentialsPassword;
            }
        }

        /// <summary>
        /// Disposes the designer components container when disposing is true, then defers to Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
