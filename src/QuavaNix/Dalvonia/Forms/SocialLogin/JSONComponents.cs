/*
 * Holds the access_token field read from Google's token-endpoint JSON reply.
 */
#region using directives


#endregion

namespace Dalvonia.Forms.SocialLogin
{
    public class JSONComponents
    {
		public string access_token{
			get;
			set;
		}
	}
}
