/*
 * Builds the Google and Facebook sign-in URLs and runs the HTTP steps the login forms need
 * afterwards. One step trades a Google authorization code for a token response; the other fetches
 * the user profile with an access token. Each network method catches every exception, logs it
 * through CoreStaticMembers.ologger and returns null, so callers must check for null. The class
 * holds no state, and the forms create a new instance each time they use it.
 */
using System;
using System.Net;
using Dalvonia.CommonTypes;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Collections.Generic;


namespace Dalvonia.Forms.SocialLogin
{
	class AuthHelper
	{

		#region "Google"

		/// <summary>
		/// Response type "code" makes Google put an authorization code in the redirect query, which
		/// GoogleLogin then exchanges through GetGoogleToken.
		/// </summary>
		public Uri GetGoogleAuthURI(string clientId, string redirectUri)
		{
			string scope = "https://www.googleapis.com/auth/plus.login email";

			return new Uri(string.Format("https://accounts.google.com/o/oauth2/auth?client_id={0}&redirect_uri={1}&scope={2}&response_type=code",
				clientId,redirectUri,scope));
		}



		public Uri GetFacebookAuthURI(
			string id,
			string endPoint,
			string redirectURI,
			string responseType = null, 
			string scope = null)
		{
			try
			{
				// {0} is the only format placeholder, and the redirect, response type and scope
				// are joined on before formatting. A null for either optional part adds nothing.
				// With FacebookLogin's values the result is
				// endPoint?client_id=ID&display=popup&redirect_uri=REDIRECT&response_type=token
				// followed by the scope text, and the whole string is then escaped.
				return new Uri(Uri.EscapeUriString(string.Format(
					endPoint + "?client_id={0}&display=popup&redirect_uri="
					+ redirectURI + responseType + scope, id)));
			}
			catch (Exception e)
			{
				CoreStaticMembers.ologger.LogException("Error in forming Goolge Uri request",e);
				return null;
			}
		}

		/// <summary>
		/// POST sends the token as the ASCII request body, while GET sends it in a Bearer
		/// Authorization header. The reply must be a flat JSON object, because it is read into a
		/// string-to-string dictionary. An error status, a network failure or an unreadable reply
		/// returns null.
		/// </summary>
		public Dictionary<string, string> GetInfo(string URL, string token, bool isPostMethod)
		{
			string method;
			if (isPostMethod)
				method = "POST";
			else
				method = "GET";
			
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(URL);
				httpRequest.Method = method;
				httpRequest.ContentType = "application/x-www-form-urlencoded";
				httpRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
				
				
				if (isPostMethod)
				{
					CoreStaticMembers.ologger.LogToFile("Access token will be sent by POST method to the URL" + URL);
					var data = Encoding.ASCII.GetBytes(token);
					httpRequest.ContentLength = data.Length;
					httpRequest.GetRequestStream().Write(data, 0, data.Length);
				}
				else
				{
					httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", token));
				}

				Dictionary<string, string> parsedString;
				using (StreamReader reader = new StreamReader(httpRequest.GetResponse().GetResponseStream()))
				{
					var txtResponse = reader.ReadToEnd();
					CoreStaticMembers.ologger.LogToFile("Text response is " + txtResponse);
					parsedString = JsonConvert.DeserializeObject<Dictionary<string, string>>(txtResponse);
				}
				return (parsedString);
			}
			catch (Exception e)
			{
				CoreStaticMembers.ologger.LogToFile("An exception occurred while getting user's information, the exception is " + e);
				CoreStaticMembers.ologger.LogException("Error in getting user's information",e);
				return null;
			}
		}

		public string GetGoogleToken(
			string code,
			string clientID,
			string clientSecret,
			string redirectURL,
			string codeVerifier)
		{
			string grant_type = "authorization_code";
			var wc = new WebClient();
				try
				{
					// UploadValues posts these fields form-encoded, and redirect_uri must equal
					// the one used in the authorization request. The reply body comes back as
					// UTF-8 text for the caller to deserialize.
					var response = wc.UploadValues("https://www.googleapis.com/oauth2/v4/token", new System.Collections.Specialized.NameValueCollection
					{
						{ "code", code },
						{ "client_id", clientID },
						{ "client_secret", clientSecret },
						{ "code_verifier", codeVerifier },
						{ "redirect_uri", redirectURL },
						{ "grant_type", grant_type}
					});
					CoreStaticMembers.ologger.LogToFile("Navigation to the URL" + wc.BaseAddress);
					CoreStaticMembers.ologger.LogToFile("The response of the navigation to get \"code\" parameter was " + response);
					return Encoding.UTF8.GetString(response);
				}
				catch (Exception e)
				{
					CoreStaticMembers.ologger.LogToFile("Navigation and failed to the URL" + wc.BaseAddress);
					CoreStaticMembers.ologger.LogException("Error in getting access token for Google account", e);
					return null;
				}
		}
		#endregion
	}
}
