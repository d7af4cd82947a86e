/*
 * Keeps per-server SQL Server login settings in an XML document, with one Server element per name
 * holding an AuthType element and, for SQL Server authentication, Username and Password elements
 * in that order. vSaveXML adds a server, or rebuilds its element when the stored auth type or
 * credentials differ. It uses VerifyServerDuplication, whose Server check records the matched
 * element in DuplicatedServer for the later checks, and CreateNewXMLNode to build the replacement.
 * LoadXMLDocument and LoadServers read the secure settings file, and the latter turns each Server
 * element into a ServerAuth. Exceptions are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
    public class ServerAuth
    {
        const string authTypeNode = "AuthType";
        /// <summary>
        /// Unset, this is SQLServerAuthentication, the enum member with value 0.
        /// </summary>
        private SharedClass.AuthenticationType nAuthType; //default value is 0
        public SharedClass.AuthenticationType AuthType
        {
            get { return nAuthType; }
            set { this.nAuthType = value; }
        }
        private string sUsername;
        public string Username
        {
            get { return this.sUsername; }
            set { this.sUsername = value; }
        }
        private string sServerName;
        public string ServerName
        {
            get { return this.sServerName; }
            set { this.sServerName = value; }
        }
        private string sPassword;
        /// <summary>
        /// Holds the Server element last matched by the Server check in VerifyServerDuplication;
        /// the AuthType and Credentials checks and both ReplaceChild calls read it, so the Server
        /// check must run first on the same instance.
        /// </summary>
        private XmlNode DuplicatedServer { get; set; }

        public string Password
        {
            get { return this.sPassword; }
            set { this.sPassword = value; }
        }

        /// <summary>
        /// Changes only the passed document in memory; nothing here writes it back to the file. For
        /// a new name it appends a Server element under the root; for a known name it replaces the
        /// stored element only when the auth type or SQL credentials changed, and otherwise leaves
        /// it as is.
        /// </summary>
        public void vSaveXML(string sServerName, XmlDocument doc)
        {
            try
            {
                XmlElement root = doc.DocumentElement;
                // Besides answering, this call sets DuplicatedServer when it finds the name, which
                // the else branch depends on.
                if (!this.VerifyServerDuplication(SharedClass.XmlElementTag.Server, doc, sServerName))
                {
                    XmlElement serverNode = doc.CreateElement("Server");
                    serverNode.SetAttribute("Name", sServerName);
                    XmlNode xmlnAppendedNode = root.AppendChild(serverNode);
                    XmlElement authTypeNode = doc.CreateElement(ServerAuth.authTypeNode);
                    XmlNode authTypeVal = xmlnAppendedNode.AppendChild(authTypeNode);
                    authTypeVal.InnerText = Convert.ToString(this.AuthType);

                    // Credentials are written only for SQL Server authentication and right after
                    // AuthType, the child order the Credentials check relies on.
                    if (AuthType == SharedClass.AuthenticationType.SQLServerAuthentication)
                    {
                        XmlElement usernameNode = doc.CreateElement("Username");
                        XmlNode usernameVal = xmlnAppendedNode.AppendChild(usernameNode);
                        usernameVal.InnerText = this.Username;

                        XmlElement passwordNode = doc.CreateElement("Password");
                        XmlNode passwordVal = xmlnAppendedNode.AppendChild(passwordNode);
                        passwordVal.InnerText = this.Password;
                    }
                }
                else
                {
                    XmlNode newNode;
                    // Example: stored AuthType text WindowsAuthentication while AuthType is now
                    // SQLServerAuthentication gives true, so the element is rebuilt with Username
                    // and Password and the method returns before the credential check.
                    if (this.VerifyServerDuplication(SharedClass.XmlElementTag.AuthType, doc))
                    {
                       if (AuthType == SharedClass.AuthenticationType.SQLServerAuthentication)
                        {
                            newNode = this.CreateNewXMLNode(sServerName, SharedClass.AuthenticationType.SQLServerAuthentication, doc);
                        }
                        else
                        {
                            newNode = this.CreateNewXMLNode(sServerName, SharedClass.AuthenticationType.WindowsAuthentication, doc);
                        }
                        root.ReplaceChild(newNode, this.DuplicatedServer); return;
                    }

                    // Reached when the auth type matches; rebuilds the element only if it stores
                    // SQL Server authentication and its username or password differs from this
                    // instance's values.
                    if (this.VerifyServerDuplication(SharedClass.XmlElementTag.Credentials, doc))
                    {
                            newNode = this.CreateNewXMLNode(sServerName, SharedClass.AuthenticationType.SQLServerAuthentication, doc);
                            root.ReplaceChild(newNode, this.DuplicatedServer);
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException(e.Message, e);
            }
        }

        /// <summary>
        /// Server mode searches every Server element by its Name attribute and needs serverName;
        /// the other modes ignore serverName and compare against DuplicatedServer. Any exception is
        /// logged and reported as false, so in vSaveXML a failed check reads as no duplicate or no
        /// change.
        /// </summary>
        private bool VerifyServerDuplication(SharedClass.XmlElementTag xmlTag, XmlDocument xmlDocument, string serverName = null)
        {
            try
            {
                XmlNodeList serverList = xmlDocument.DocumentElement.GetElementsByTagName("Server");
                switch (xmlTag)
                {
                    case SharedClass.XmlElementTag.Server:
                        foreach (XmlNode node in serverList)
                        {
                            if (node.Attributes["Name"].Value.Equals(serverName))
                            {
                                this.DuplicatedServer = node;
                                return true;
                            }
                        }
                break;

                    case SharedClass.XmlElementTag.AuthType:
                        // True means the stored type differs from the current one; FirstChild is
                        // taken to be the AuthType element.
                        if (!this.DuplicatedServer.FirstChild.InnerText.Equals(Convert.ToString(this.AuthType)))
                        {
                            return true;
                        }
                break;

                    case SharedClass.XmlElementTag.Credentials:
                        if (this.DuplicatedServer.FirstChild.InnerText.Equals(Convert.ToString(SharedClass.AuthenticationType.SQLServerAuthentication)))
                        {
                            // Username is read as AuthType's next sibling and Password as the last
                            // child, matching the order both writers in this class produce.
                            if (!this.DuplicatedServer.FirstChild.NextSibling.InnerText.Equals(this.Username) || !this.DuplicatedServer.LastChild.InnerText.Equals(this.Password))
                            {
                                return true;
                            }
                        }
                break;
                }
                return false;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException(e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// Builds a detached Server element owned by xmlDocument, ready for ReplaceChild. _authType
        /// decides whether Username and Password are added, while the AuthType text comes from this
        /// instance's AuthType property.
        /// </summary>
        private XmlNode CreateNewXMLNode(string serverName, SharedClass.AuthenticationType _authType, XmlDocument xmlDocument)
        {
            XmlElement serverNode = xmlDocument.CreateElement("Server");
            serverNode.SetAttribute("Name", serverName);
            XmlElement authTypeNode = xmlDocument.CreateElement(ServerAuth.authTypeNode);
            authTypeNode.InnerText = Convert.ToString(this.AuthType);
            XmlNode node = serverNode;
            node.AppendChild(authTypeNode);
            if (_authType == SharedClass.AuthenticationType.SQLServerAuthentication)
            {
                XmlElement usernameNode = xmlDocument.CreateElement("Username");
                usernameNode.InnerText = this.Username;
                XmlElement passwordNode = xmlDocument.CreateElement("Password");
                passwordNode.InnerText = this.Password;
                node.AppendChild(usernameNode);
                node.AppendChild(passwordNode);
            }
            return node;
        }

        /// <summary>
        /// Reads the settings file through Settings.LoadSecureFile with the configured path and key
        /// member; if nothing comes back, the document is returned empty, with no root element.
        /// </summary>
        public XmlDocument LoadXMLDocument()
        {
            string xmlStr = null;
            XmlDocument xmlDocument = new XmlDocument();
            Dalvonia.Settings.LoadSecureFile(Dalvonia.Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath, Dalvonia.Settings.GetInstance()._MK, ref xmlStr);
            if(!string.IsNullOrEmpty(xmlStr))
                xmlDocument.LoadXml(xmlStr);

            return xmlDocument;
        }

        /// <summary>
        /// Parses the same file into ServerAuth objects; any failure, including empty content that
        /// LoadXml rejects, is logged and yields null instead of a list.
        /// </summary>
        public List<ServerAuth> LoadServers()
        {
            string sXml = ""; List<ServerAuth> servList = new List<ServerAuth>();
            try
            {
                Dalvonia.Settings.LoadSecureFile(Dalvonia.Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath, Dalvonia.Settings.GetInstance()._MK, ref sXml);
                XmlDocument xmldocument = new XmlDocument();
                xmldocument.LoadXml(sXml);
                foreach (XmlNode xmlnode in xmldocument.DocumentElement.ChildNodes)
                {
                    ServerAuth servObj = new ServerAuth();
                    if (xmlnode.Name =="Server")
                    {
                        servObj.ServerName = xmlnode.Attributes["Name"].Value;
                    foreach (XmlNode childNode in xmlnode)
                    {
                        switch (childNode.Name)
                        {
                            case ServerAuth.authTypeNode:
                                // Only the exact text SQLServerAuthentication maps to SQL Server
                                // authentication; any other text maps to Windows authentication,
                                // while a Server element with no AuthType child keeps the default.
                                if (childNode.InnerText.Equals("SQLServerAuthentication"))
                                {
                                    servObj.AuthType = SharedClass.AuthenticationType.SQLServerAuthentication;
                                    break;
                                }
                                servObj.AuthType = SharedClass.AuthenticationType.WindowsAuthentication;
                                break;
                            case "Username":
                                servObj.Username = childNode.InnerText;
                                break;
                            case "Password":
                                servObj.Password = childNode.InnerText;
                                break;
                        }
                    }
                }
                    servList.Add(servObj);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException(e.Message, e);
                return null;
            }
            return servList;
        }

        /// <summary>
        /// Counts the root's children whose Name attribute equals newNode's and returns true when
        /// there are fewer than two matches: one match gives true, two give false.
        /// </summary>
        private bool IsServerSavedAboveTwice(XmlNode newNode, XmlElement root)
        {
            int dublicatesNumber = 0;
            foreach (XmlNode item in root)
            {
                if (item.Attributes["Name"].Value.Equals(newNode.Attributes["Name"].Value))
                {
                    dublicatesNumber++;
                }
            }
            if (dublicatesNumber < 2)
            {
                return true;
            }
            return false;
        }
    }
}
