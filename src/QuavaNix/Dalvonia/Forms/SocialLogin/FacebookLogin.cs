/*
 * Shows a browser dialog that runs Facebook's token sign-in and returns the user's id and email.
 * The constructor reads the app ID from Settings and points the embedded browser at the login URL
 * built by AuthHelper. If the ID is missing, the form closes as soon as it loads and ExitCode is
 * ARG_NOT_SET. When a navigation reaches the login-success page, the Navigated handler reads the
 * access token from the URL fragment, fetches the profile through AuthHelper.GetInfo and closes.
 * DialogResult stays Cancel unless an id is obtained, and ExitCode tells the kinds of failure
 * apart.
 */
#region using directives

using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Web;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Collections.Generic;

#endregion

namespace Dalvonia.Forms.SocialLogin
{
    public class FacebookLogin : System.Windows.Forms.Form
    {
		#region URL

		private const string endPoint ="https://www.facebook.com/v2.9/dialog/oauth";
		private const string fields = "fields=id,name,email";
		private const string userInfoURL = "https://graph.facebook.com/v2.7/me?"
		+ "fields=id,name,email"
		+ "&format=json&method=get&pretty=0&suppress_http_code=1";
		private const string responseType = "&response_type=token";
		private const string scope = 
			"&email,manage_pages,pages_show_list,business_management,public_profile";

		#endregion
		/// <summary>
		/// The Navigated handler recognizes this page only by its path, so that check must stay in
		/// step with this value.
		/// </summary>
		private string redirectURI = "https://www.facebook.com/connect/login_success.html";

        #region Members

        private IContainer components;
        private string AccessToken { get; set; }
        public string UserID { get; set; }
		public string Email { get; set; }

        /// <summary>
        /// NO_ERROR on success, and also when the user simply closes the window; ARG_NOT_SET when
        /// the app ID or token is missing; NETWORK_ERROR when parsing or the profile request fails.
        /// </summary>
        public DalvoniaErrorCodes ExitCode { get; set; }
        private System.Windows.Forms.WebBrowser facebookBrowserControl;

        #endregion

        #region Constructor

        public FacebookLogin()
        {
            this.InitializeComponent();

            this.ExitCode = DalvoniaErrorCodes.NO_ERROR;
			this.DialogResult = DialogResult.Cancel;

			InitForm ();
        }
        #endregion

        #region Methods
        void InitForm()
        {
            this.Text = GHelper.GetResourceString("APP_TITLE", true);
			this.Icon = (System.Drawing.Icon)GHelper.GetResourceImage("CLOUD_MAIN", this);

			string clientID;

			if (!Settings.GetInstance().GetFacebookAppID(out clientID)) {
				CoreStaticMembers.ologger.LogToFile("\nTring to get clientID and from Settings class, GetInstance().\n clientID is: " + clientID );
				this.ExitCode = DalvoniaErrorCodes.ARG_NOT_SET;
				// Closing is put off until Load, so a caller that shows the dialog sees it close
				// at once and the browser never opens.
				this.Load += delegate { this.Close(); };
				CoreStaticMembers.ologger.LogError("Form is closed at acquiring ID and secret, no navigations has been made yet");
				return;				
			}
			AuthHelper help = new AuthHelper ();

			Uri loginUri = help.GetFacebookAuthURI (clientID, endPoint, redirectURI, responseType, scope);

			CoreStaticMembers.ologger.LogToFile ("Created the Login URL and will navigate to it, the URL is: " +
				loginUri.ToString ());	
			
			facebookBrowserControl.Navigate (loginUri);
        }

        private void facebookBrowserControl_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
			CoreStaticMembers.ologger.LogToFile ("Navigated event with the absolute URL " + e.Url.GetLeftPart(UriPartial.Path));

			// Only the redirect page is handled; every other navigation, such as the login and
			// consent pages, passes through untouched.
			if (e.Url.AbsolutePath.Equals ("/connect/login_success.html")) {
                try
                {
                    // get the access token value
					  NameValueCollection queryString = HttpUtility.ParseQueryString(e.Url.Fragment);
                      // The fragment keeps its leading '#', so the first key parses as
                      // "#access_token": the fragment "#access_token=abc&expires_in=60" gives
                      // "abc" here.
                      this.AccessToken = queryString.Get("#access_token");

					  CoreStaticMembers.ologger.LogToFile ("Access token was parsed, empty: " +
						  string.IsNullOrEmpty(this.AccessToken));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("could not parse access token from the response", ex);
                    ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
					CoreStaticMembers.ologger.LogToFile ("could not parse access token from the response, an exception occurred" + ex);
					this.Close();
                    return;
                }
				if(!string.IsNullOrEmpty(AccessToken)){
				try{					
					AuthHelper facebookAuth = new AuthHelper ();
					Dictionary<string,string> parsedInfo;
					// If GetInfo returns null, TryGetValue throws, and the catch below turns that
					// into NETWORK_ERROR.
					parsedInfo = facebookAuth.GetInfo (userInfoURL, AccessToken, false);
					
					
                    string sub;
                    // The profile id is required; email may be absent, which leaves Email null.
                    if (!parsedInfo.TryGetValue("id", out sub) || string.IsNullOrEmpty(sub))
                    {
						CoreStaticMembers.ologger.LogError ("Form will close, Failed retreiving ID from facebook");
                        ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
                        //failed get sub id
						CoreStaticMembers.ologger.LogToFile ("Form will close, Failed retreiving ID from facebook");
                        this.Close();
                        return;
                    }

					string email;
					parsedInfo.TryGetValue ("email", out email);
					Email = email;

					UserID = sub;
					ExitCode = DalvoniaErrorCodes.NO_ERROR;
					// This is the only place DialogResult becomes OK.
					DialogResult = DialogResult.OK;

					CoreStaticMembers.ologger.LogToFile ("Succeeded, form will close");
					this.Close ();
					}catch(Exception ep){
						CoreStaticMembers.ologger.LogException("parsing username's information failed", ep);
						CoreStaticMembers.ologger.LogToFile ("parsing username's information failed, an exception occurred" + ep.Message);
						ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
						this.Close ();
					}
				}else{
					CoreStaticMembers.ologger.LogError("Access token is empty, can't get user's information");
					ExitCode = DalvoniaErrorCodes.ARG_NOT_SET;
					CoreStaticMembers.ologger.LogToFile ("Form will close, access token is empty");
					this.Close ();
				}
            }
        }

		/// <summary>
		/// Reads the URL but acts on nothing; the Navigating handler below does the same.
		/// </summary>
		private void facebookBrowserControl_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
			string url = e.Url.AbsoluteUri;
		}

		private void facebookBrowserControl_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
			string url = e.Url.AbsoluteUri;
        }

        #region Windows Designer generated code

        protected override
                    void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
			this.facebookBrowserControl = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// facebookBrowserControl
			// 
			this.facebookBrowserControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.facebookBrowserControl.Location = new System.Drawing.Point(0, 0);
			this.facebookBrowserControl.MinimumSize = new System.Drawing.Size(20, 20);
			this.facebookBrowserControl.Name = "facebookBrowserControl";
			this.facebookBrowserControl.Size = new System.Drawing.Size(514, 601);
			this.facebookBrowserControl.TabIndex = 0;
			this.facebookBrowserControl.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.facebookBrowserControl_DocumentCompleted);
			this.facebookBrowserControl.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.facebookBrowserControl_Navigated);
			this.facebookBrowserControl.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.facebookBrowserControl_Navigating);
			// 
			// FacebookLogin
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(514, 601);
			this.Controls.Add(this.facebookBrowserControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FacebookLogin";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Facebook Login";
			this.ResumeLayout(false);
		}

        #endregion

        #endregion
    }
}
