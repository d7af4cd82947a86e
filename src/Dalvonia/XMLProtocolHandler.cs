/*
 * Turns a plain-text control message into the ActionType stored in enumReturnedActionType.
 */
using System;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class XMLProtocolHandler
    {
        private ActionType _enumReturnedActionType;

        public ActionType enumReturnedActionType
        {
            get { return _enumReturnedActionType; }
            set { _enumReturnedActionType = value; }
        }

        public XMLProtocolHandler()
        {
        }

        /// <summary>
        /// Matching ignores case, and "cancel" maps to Abort. Unknown text leaves the previous
        /// action unchanged but still returns true. A null message makes ToLower throw, which
        /// returns false.
        /// </summary>
        public bool bParseXMLProtocolRequestMessage(string sMessage)
        {
            try
            {
                switch (sMessage.ToLower())
                {
                    case "pause":
                        _enumReturnedActionType = ActionType.Pause;
                        break;
                    case "resume":
                        _enumReturnedActionType = ActionType.Resume;
                        break;
                    case "cancel":
                        _enumReturnedActionType = ActionType.Abort;
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("XMLProtocolHandler --- bParseXMLProtocolRequestMessage Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
                return false;
            }
        }
    }
}
