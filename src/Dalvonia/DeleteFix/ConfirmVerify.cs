/*
 * Sends a request through oBririRo made of two XML documents: a settings document, and a
 * MetaFunction action whose ClientXml carries the action name FinishListingFiles, the account
 * email and password, and the machine GUID. It then reads the ErrorCode from the XML reply and
 * hands it to CMFComplete subscribers. Handlers are attached before the request goes out, and the
 * error path detaches both of them after forwarding the error.
 */
using System.Xml;
using System.Text;

using LanreNor;
using Dalvonia.CommonTypes;
using System;

using JalteTra;

namespace Dalvonia.DeleteFix
{
	/// <summary>
	/// Online handler for one request/reply cycle, with the reply's error code reported through
	/// CMFComplete rather than OnlineHandlerActionCompleteEvent.
	/// </summary>
	class ConfirmVerify : OnlineHandlerBase
	{

		#region Public properties

		public string sGetUserInfoXMLPath
		{
			get;
			set;
		}

		#endregion


		#region Public events

		public override event  OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public override event  OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public override event  OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

		public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);

		/// <summary>
		/// Raised once per reply, with the parsed error code, or INTERNAL_SERVER_ERROR when the
		/// reply has no ErrorCode node.
		/// </summary>
		public event ReauthConfirmCompleteDelegate CMFComplete;

		#endregion


		#region Public methods

		public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
			// Handlers are attached before vPrepareActions runs, so a result or error raised
			// during that call still reaches this class.
			oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
			oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

			// The settings document comes first and the action document second; the action
			// document may be null or lack ClientXml if building it failed, because
			// xDocCreateGetUserInfoActionXML logs and does not rethrow.
			oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
		}

		void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
		{
			CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);

			OnlineHandlerErrorEvent(errorCode, errorMessage);

			// Removing a newly built delegate works because delegate equality compares target and
			// method, so this detaches the handlers added in vSendOnlineHandlerRequest.
			oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
			oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
		}

		void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			XmlDocument doc = new XmlDocument();
			// LoadXml throws XmlException on malformed text, and nothing here catches it.
			doc.LoadXml(sMetaActionResult);
			DalvoniaErrorCodes errorCode = DalvoniaErrorCodes._NO_ERROR_;

			XmlNode node = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

			// The numeric text is cast straight to the enum; for example "12" becomes
			// (DalvoniaErrorCodes)12 even without a named member, while non-numeric text makes
			// Convert.ToInt32 throw FormatException.
			if (node != null)
				errorCode = (DalvoniaErrorCodes)Convert.ToInt32(node.InnerText);
			else
			{
				CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
				CMFComplete((DalvoniaErrorCodes.INTERNAL_SERVER_ERROR));
				return;
			}

			CMFComplete((errorCode));
		}

		public override bool bComparePolicy(XmlNode xNodeData)
		{
			throw new System.NotSupportedException();
		}

		#endregion


		#region Private methods

		private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
		{
			XmlDocument xDocOutPut = null;
			try
			{
				// The header supplies the OnlineApi/Action element that the ClientXml child is
				// appended to below.
				xDocOutPut = xmlDocBuildActionHeader("MetaFunction", 1, "");
				XmlElement xNodeClientXmlMetaInfo = (XmlElement)xDocOutPut.SelectSingleNode("OnlineApi/Action");

				if (xNodeClientXmlMetaInfo == null)
					throw new Exception("Failed getting action node");

				XmlElement xNodeClientXML = (XmlElement)xDocOutPut.CreateElement("ClientXml");

				StringBuilder clientXml = new StringBuilder();
				// Each setting becomes a child element of Root/Settings; the credential and GUID
				// values are wrapped in CDATA so markup characters in them are kept as text.
				clientXml.Append("<Root><Settings>");
				clientXml.AppendFormat("<{0}>{1}</{0}>", "Action", "FinishListingFiles");
				clientXml.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "AccountEmail", oMachineInfo.AccountEmail);
				clientXml.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "AccountPassWord", oMachineInfo.AccountPassWord);
				clientXml.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", "GUID", oMachineInfo.MachineGUID);
				clientXml.Append("</Settings></Root>");

				xNodeClientXML.InnerXml = clientXml.ToString();

				xNodeClientXmlMetaInfo.AppendChild(xNodeClientXML);
			}
			catch (System.Exception exp)
			{
				CoreStaticMembers.ologger.LogToFile("FinishListingFiles --- sCreateGetUserInfoActionXML Exception ::: " + exp.Message, LogActionStatus.Failure, LogActionType.Error);
			}

			// On failure this is either null, if the header was never built, or a header without
			// ClientXml.
			return xDocOutPut;
		}



		#endregion


	}
}
