/*
 * Fetches the list of machines from an online service and returns it as XML shaped for JSON
 * conversion. ListDevices loads the local machine record, registers three handlers on a
 * ListMachines object and sends the request. The complete and error handlers store their outcome
 * in _items, _errorCode and _errorMessage, and ListDevices then builds the response from those
 * fields. The complete handler parses each Machine element and leaves out iPhone, Android and
 * MSSQL server entries. Because the result is read from instance fields, it reflects whatever the
 * handlers set before the send call returned, and values from an earlier call remain if no handler
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListDevices
    {
        /// <summary>
        /// One machine as read from the service reply; MachineName and ComputerName are both filled
        /// from the ComputerName attribute.
        /// </summary>
        public class MachineItem
        {
            string machineName = string.Empty;
            string machineGUID = string.Empty;
            long machineDate = 0;
            public string SystemAccount = string.Empty;
            public string ComputerName = string.Empty;
            MachineInfo.FlagsNumbers _machineFlags;
            MachineInfo.MachineStatus _machineStatus;

            public string MachineName { get { return machineName; } set { machineName = value; } }
            public string MachineGUID { get { return machineGUID; } set { machineGUID = value; } }
            public long MachineDate { get { return machineDate; } set { machineDate = value; } }
            public MachineInfo.FlagsNumbers MachineFlags { get { return _machineFlags; } set { _machineFlags = value; } }
            public MachineInfo.MachineStatus MachineStatus { get { return _machineStatus; } set { _machineStatus = value; } }
        }

        /// <summary>
        /// ItemsXML is an empty string when there are no machines or an error was reported.
        /// </summary>
        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        private List<MachineItem> _items;
        private DalvoniaErrorCodes _errorCode;
        private string _errorMessage;

        public InvisibleListDevices()
        {
            _items = null;
            _errorCode = DalvoniaErrorCodes.NO_ERROR;
            _errorMessage = "";
        }

        public ListResponse ListDevices(string request)
        {
            Dalvonia.CommonTypes.MachineInfo mi = new Dalvonia.CommonTypes.MachineInfo();

            // Throws before any request is sent if the local machine information cannot be loaded
            // from disk.
            if (!mi.bloadMachineInfoFromDisk())
            {
                throw new Exception("Failed Loading Device Information");
            }

            ListMachines lm = new ListMachines();
            lm.SetSettings(Settings.GetInstance());
            // The handlers write into this instance's fields, which is how the outcome reaches the
            // response built below.
            lm.OnlineHandlerActionCompleteEvent += DevicesListViewManager_OnlineHandlerActionCompleteEvent;
            lm.OnlineHandlerErrorEvent += DevicesListViewManager_OnlineHandlerErrorEvent;
            lm.OnlineHandlerActionProgressEvent += DevicesListViewManager_OnlineHandlerActionProgressEvent;
            lm.vSendOnlineHandlerRequest(mi);

            // Reads the fields as the handlers left them when vSendOnlineHandlerRequest returned.
            var result = new ListResponse()
                {
                    ErrorCode = _errorCode,
                    ErrorMessage = _errorMessage,
                    ItemsXML = BuildResponse(_items)
                };

            return result;
        }

        /// <summary>
        /// Parses the service reply into _items. A nonzero ErrorCode is passed to the error handler
        /// and no list is built. Any exception, such as a missing Machines node or a machine
        /// without a required attribute, is logged and swallowed. Because _items is replaced before
        /// the loop, a failure partway through leaves the machines read so far.
        /// </summary>
        private void DevicesListViewManager_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument docResponse = new XmlDocument();
                docResponse.XmlResolver = null;
                docResponse.LoadXml(sXMLResponse);

                XmlNode xmlErrorCode = docResponse.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xmlErrorCode != null)
                {
                    LanreNor.DalvoniaErrorCodes TransactionError = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(xmlErrorCode.InnerText);
                    // Any nonzero code counts as a failure and is reported with an empty message.
                    if (TransactionError != 0)
                    {
                        this.DevicesListViewManager_OnlineHandlerErrorEvent(TransactionError, string.Empty);
                        return;
                    }
                }



                XmlNodeList xmlMachinesNode = docResponse.SelectSingleNode("/OnlineApi/Response/Message/Machines").SelectNodes("Machine");
                _items = new List<MachineItem>();
                foreach (XmlNode xmlMachine in xmlMachinesNode)
                {
                    // Flags must be integer text; a missing attribute throws and ends the whole
                    // parse.
                    MachineInfo.FlagsNumbers flags = (MachineInfo.FlagsNumbers)Convert.ToInt32(xmlMachine.Attributes.GetNamedItem("Flags").Value);

                    // A machine with any of these three flag bits set is left out of the list.
                    if ((flags & MachineInfo.FlagsNumbers.IsiPhoneDevice) == MachineInfo.FlagsNumbers.IsiPhoneDevice ||
                        (flags & MachineInfo.FlagsNumbers.IsAndroidDevice) == MachineInfo.FlagsNumbers.IsAndroidDevice ||
                        (flags & MachineInfo.FlagsNumbers.IsMSSQLServer) == MachineInfo.FlagsNumbers.IsMSSQLServer)
                    {
                        continue;
                    }
                    MachineItem mc = new MachineItem();
                    mc.MachineFlags = flags;
                    string SystemAccount = xmlMachine.Attributes.GetNamedItem("SystemAccount").Value;
                    string computerName = xmlMachine.Attributes.GetNamedItem("ComputerName").Value;
                    string nickName = "";
                    try
                    {
                        nickName = xmlMachine.Attributes.GetNamedItem("NickName").Value;
                        nickName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(nickName));
                    }
                    catch (Exception) { }
                    long machineDate = Convert.ToInt64(xmlMachine.Attributes.GetNamedItem("Date").Value);
                    // FromFileTime throws for values outside its range, which ends the parse and
                    // is logged below.
                    string dateTimeFormatted = DateTime.FromFileTime(machineDate).Date.ToShortDateString();

                    mc.SystemAccount = SystemAccount;
                    mc.ComputerName = computerName;
                    mc.MachineName = computerName;
                    // Status is cast from the raw integer without a range check and is written
                    // back out as a number.
                    mc.MachineStatus = (MachineInfo.MachineStatus)(Convert.ToInt32(xmlMachine.Attributes.GetNamedItem("Status").Value));
                    mc.MachineGUID = xmlMachine.Attributes.GetNamedItem("GUID").Value;
                    mc.MachineDate = machineDate;
                    _items.Add(mc);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing list of machines response", ex);
            }
        }

        private void DevicesListViewManager_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Records a failure and clears _items so that BuildResponse returns an empty string;
        /// errorMessage is empty when this is called from the complete handler.
        /// </summary>
        private void DevicesListViewManager_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string errorMessage)
        {
            _errorCode = enumErrorCode;
            _items = null;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// Builds the XML from the _items field. No items gives an empty string. A single device
        /// becomes child elements under a devices root that carries the Json.NET json:Array
        /// attribute, so a JSON conversion still gives an array of one. More devices become
        /// repeated devices elements with attributes under root, which a conversion turns into an
        /// array because the elements repeat.
        /// </summary>
        private string BuildResponse(List<MachineItem> items)
        {
            var doc = new XmlDocument();
            if (_items == null || _items.Count == 0) return doc.InnerXml;

            // The empty case has already returned, so this branch handles exactly one item.
            if (_items.Count <= 1)
            {
                XmlElement xRoot = doc.CreateElement(string.Empty, "devices", string.Empty);
                XmlAttribute jsonAttributesRoot = doc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                jsonAttributesRoot.Value = "http://james.newtonking.com/projects/json";
                XmlAttribute is_array = doc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                is_array.Value = "true";
                xRoot.SetAttributeNode(is_array);
                doc.AppendChild(xRoot);
                doc.DocumentElement.SetAttributeNode(jsonAttributesRoot);

                foreach (var item in _items)
                {
                    // Setting IsEmpty to true removes the root's child elements; with one item the
                    // loop runs once, so it only makes sure the root starts empty.
                    xRoot.IsEmpty = true;

                    XmlElement xDeviceId = doc.CreateElement("device_id");
                    xDeviceId.InnerText = item.MachineGUID;
                    xRoot.AppendChild(xDeviceId);

                    // Zero or negative dates are written as 0; for example, -5 gives "0".
                    long date = (item.MachineDate <= 0) ? 0 : item.MachineDate;
                    XmlElement xDate = doc.CreateElement("creation_date");
                    xDate.InnerText = date.ToString();
                    xRoot.AppendChild(xDate);

                    XmlElement xDeviceName = doc.CreateElement("device_name");
                    xDeviceName.InnerText = item.MachineName;
                    xRoot.AppendChild(xDeviceName);

                    XmlElement xUser = doc.CreateElement("device_user_name");
                    xUser.InnerText = item.SystemAccount;
                    xRoot.AppendChild(xUser);

                    XmlElement xStatus = doc.CreateElement("device_status");
                    // Status is written as its numeric value, not as its enum name.
                    xStatus.InnerText = ((long)(item.MachineStatus)).ToString();
                    xRoot.AppendChild(xStatus);
                }
            }
            else
            {
                XmlElement xRoot = doc.CreateElement(string.Empty, "root", string.Empty);
                doc.AppendChild(xRoot);

                foreach (var item in _items)
                {
                    XmlElement xDevice = doc.CreateElement("devices");
                    xDevice.SetAttribute("device_id", item.MachineGUID);
                    // Same rule as the single-item case: a date of zero or less becomes "0".
                    xDevice.SetAttribute("creation_date", (item.MachineDate <= 0) ? "0" : (item.MachineDate.ToString()));
                    xDevice.SetAttribute("device_name", item.MachineName);
                    xDevice.SetAttribute("device_user_name", item.SystemAccount);
                    xDevice.SetAttribute("device_status", ((long)(item.MachineStatus)).ToString());
                    xRoot.AppendChild(xDevice);
                }
            }
            return doc.InnerXml;
        }
    }
}
