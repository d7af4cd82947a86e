/*
 * Shows a browser dialog that runs Google's authorization-code sign-in and returns the user's sub
 * id and email. The constructor loads the client ID and secret from Settings into _appID and
 * _clientSecret and goes to the consent URL; if the pair is missing, the form closes on load with
 * ARG_NOT_SET. When the browser reaches a URL whose fragment is a bare '#', the Navigated handler
 * does the work. It takes the code from the query and exchanges it through GetGoogleToken. It then
 * reads access_token through JSONComponents, fetches the profile and closes. Each failure branch
 * logs, sets ExitCode and closes.
 */
#region using directives

using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Web;
using Newtonsoft.Json;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Collections.Generic;
using ExtendedWebBrowser;

#endregion

namespace Dalvonia.Forms.SocialLogin
{
    public class GoogleLogin : System.Windows.Forms.Form
    {
        #region Constants

		#region URLS
        private const string responseType = "code";
        private const string userinfoURI = "https://www.googleapis.com/oauth2/v3/userinfo";

		#endregion

		private const string redirectURI = "https://intelli.dalvonia.com/thank-you-page/";

		#endregion

        #region Members

        private IContainer components;
        private string AccessToken { get; set; }
        private string codeVerifier { get; set; }
        public string UserID { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// NO_ERROR on success, and also when the user simply closes the window; ARG_NOT_SET for
        /// missing settings, code or token; NETWORK_ERROR for a failed exchange, parse or profile
        /// request.
        /// </summary>
        public DalvoniaErrorCodes ExitCode { get; set; }
        private ExtendedBrowser GoogleLoginControl;

        #endregion

        #region Constructor

        public GoogleLogin()
        {
            this.InitializeComponent();

            this.ExitCode = DalvoniaErrorCodes.NO_ERROR;
			// DialogResult starts as Cancel, so any exit other than the success branch reports
			// Cancel.
			this.DialogResult = DialogResult.Cancel;

			InitForm ();
        }
        #endregion

		/// <summary>
		/// Filled by GetGoogleAppIDAndSecret and used again in the token request, so one pair both
		/// requests and redeems the code.
		/// </summary>
		string _appID = "";
		string _clientSecret = "";

        #region Methods

        void InitForm()
        {
			this.Text = GHelper.GetResourceString("APP_TITLE", true);
			this.Icon = (System.Drawing.Icon)GHelper.GetResourceImage("CLOUD_MAIN", this);

			if (!Settings.GetInstance().GetGoogleAppIDAndSecret(ref _appID, ref _clientSecret)) {
				CoreStaticMembers.ologger.LogToFile ("\nTrying to get clientID and client secret from Settings class, GetInstance().\n clientID is: " +
					_appID + "client Secrect is empty: " + string.IsNullOrEmpty(_clientSecret));
				CoreStaticMembers.ologger.LogError ("Couldn't get Google clientID and client secret");
				this.ExitCode = DalvoniaErrorCodes.ARG_NOT_SET;
				// Putting Close off until Load lets the constructor finish; the dialog then closes
				// as soon as it is shown.
				this.Load += delegate { this.Close(); };
				CoreStaticMembers.ologger.LogError("Form is closed at acquiring ID and secret, no navigations has been made yet");
				return;
			}
			AuthHelper helper = new AuthHelper ();

			// The token endpoint expects the redirect value used here, so the same redirectURI is
			// sent again in GetGoogleToken.
			Uri loginURI = helper.GetGoogleAuthURI (_appID, redirectURI);

			CoreStaticMembers.ologger.LogToFile ("Created the Login URL and will navigate to it, the URL is: " +
				loginURI.ToString ());
			
			GoogleLoginControl.Navigate (loginURI);
        }
        #endregion

        #region Controls Handlers

		private void GoogleLoginControl_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
			CoreStaticMembers.ologger.LogToFile ("Navigated event with the absolute URL " + e.Url.GetLeftPart(UriPartial.Path));
			bool exceptionOccured = false;
			string response;
			// Uri.Fragment is empty when a URL has no '#', and is exactly "#" only when the URL
			// ends in a bare '#', so all other navigations are ignored.
			if (e.Url.Fragment.Equals("#")) {
				AuthHelper helper = new AuthHelper ();
                try
                {
                    // get the access token value
					NameValueCollection queryString = HttpUtility.ParseQueryString(e.Url.Query);

					if (queryString != null)
					{
						try
						{
							// responseType also serves as the query key, so a redirect ending in
							// ?code=XYZ&scope=...# gives "XYZ".
							string code = queryString.Get(responseType);

							CoreStaticMembers.ologger.LogToFile("\"code\" parameter was parsed, empty: " + string.IsNullOrEmpty(code));

							if(!string.IsNullOrEmpty(code))
							{
								// A null result means the exchange failed inside AuthHelper, which
								// has already logged the exception.
								response = helper.GetGoogleToken(code, _appID, _clientSecret, redirectURI, codeVerifier);

								if (string.IsNullOrEmpty(response))
								{
									CoreStaticMembers.ologger.LogToFile ("response from getting access token from \"code\" parameter returned empty");
									CoreStaticMembers.ologger.LogError("could not acquire \"access_token\" from \"code\"");
									ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
									this.Close();
									CoreStaticMembers.ologger.LogToFile ("Form was closed after failing to get the access token");
									return;
								}
							}else{
								CoreStaticMembers.ologger.LogError("\"code\" Parameter is empty");
								ExitCode = DalvoniaErrorCodes.ARG_NOT_SET;
								this.Close();
								return ;
							}
						}
						catch (Exception ex)
						{
							CoreStaticMembers.ologger.LogToFile ("Failed to parse the URL Query to get the \"code\" parameter then the access token");
							CoreStaticMembers.ologger.LogException("Failed parsing returned URL to get access token", ex);
							exceptionOccured = true;
							ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
							CoreStaticMembers.ologger.LogToFile("Form is closed after failing parsing the lognin response");
							this.Close();
							return;
						}

						try
						{
							if (!exceptionOccured)
							{
								JSONComponents parameters;								
								// Only access_token is read; the deserializer skips the other
								// fields in the token JSON.
								parameters = JsonConvert.DeserializeObject<JSONComponents>(response);

								CoreStaticMembers.ologger.LogToFile ("JSON response was deserialized and equals");

								AccessToken = parameters.access_token;

								CoreStaticMembers.ologger.LogToFile ("Access token was parsed, empty: " + string.IsNullOrEmpty(AccessToken));

								if(!string.IsNullOrEmpty(AccessToken)){
								   	
									// As in the Facebook form, a null profile result makes
									// TryGetValue throw, and the catch turns that into
									// NETWORK_ERROR.
									Dictionary<string,string> parsedInfo = helper.GetInfo(userinfoURI, AccessToken, false);

									string sub;
									// The sub claim is the user id and is required; an absent
									// email leaves Email null.
									if (!parsedInfo.TryGetValue("sub", out sub) || string.IsNullOrEmpty(sub))
									{
										CoreStaticMembers.ologger.LogError("Failed retreiving ID from Google");
										ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
										//failed get sub id
										CoreStaticMembers.ologger.LogToFile ("Pase is closed because of the failure of getting the sub id, which equals to " + sub);
										this.Close();
										return;
									}
									string email;
									parsedInfo.TryGetValue("email", out email);
									Email = email;

									UserID = sub;
									ExitCode = DalvoniaErrorCodes.NO_ERROR;
									DialogResult = DialogResult.OK;

									CoreStaticMembers.ologger.LogToFile ("Google+ login succeeded, closing the form");
									this.Close();
									return;
								}else{
									CoreStaticMembers.ologger.LogError("Access Token is empty!");
									ExitCode = DalvoniaErrorCodes.ARG_NOT_SET;
									CoreStaticMembers.ologger.LogToFile ("Form is closed becuase access token is empty");
									this.Close ();
									return;
								}
							}
						}
						catch (Exception ex)
						{
							CoreStaticMembers.ologger.LogException("Failed to retrieve the user's data", ex);
							ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
							CoreStaticMembers.ologger.LogToFile ("Form is closed because of the failing at deserializing the response for user's info");
							this.Close();
							return;
						}
					}
					// Reached only when ParseQueryString returns null, because every branch inside
					// the block above returns.
					CoreStaticMembers.ologger.LogError("Response parameters are empty");
					ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
					CoreStaticMembers.ologger.LogToFile ("Form is closed, parameters was deserialized but user's info response was returned empty");
					this.Close();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to retrieve the user's data", ex);
                    ExitCode = DalvoniaErrorCodes.NETWORK_ERROR;
					CoreStaticMembers.ologger.LogToFile ("Form is closed, couldn't retrieve user's information");
					this.Close();
                }
            }
        }

		/// <summary>
		/// Reads the URL but acts on nothing, like DocumentCompleted below.
		/// </summary>
		private void GoogleLoginControl_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
			string url = e.Url.AbsoluteUri;
        }

		private void GoogleLoginControl_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
			string url = e.Url.AbsoluteUri;
		}

#endregion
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
			this.GoogleLoginControl = new ExtendedWebBrowser.ExtendedBrowser();
			this.SuspendLayout();
			// 
			// GoogleLoginControl
			// 
			this.GoogleLoginControl.AllowWebBrowserDrop = false;
			this.GoogleLoginControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GoogleLoginControl.Location = new System.Drawing.Point(0, 0);
			this.GoogleLoginControl.MinimumSize = new System.Drawing.Size(20, 20);
			this.GoogleLoginControl.Name = "GoogleLoginControl";
			this.GoogleLoginControl.Size = new System.Drawing.Size(514, 601);
			this.GoogleLoginControl.TabIndex = 0;
			this.GoogleLoginControl.UserAgent = null;
			this.GoogleLoginControl.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.GoogleLoginControl_Navigated);
			this.GoogleLoginControl.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.GoogleLoginControl_Navigating);
			this.GoogleLoginControl.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.GoogleLoginControl_DocumentCompleted);
			// 
			// GoogleLogin
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(514, 601);
			this.Controls.Add(this.GoogleLoginControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GoogleLogin";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Google Login";
			this.ResumeLayout(false);
		}

        #endregion
    }
}
