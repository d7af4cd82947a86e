/*
 * Keeps a process-wide singleton CredentialCache of Basic credentials for UNC paths. It can be
 * filled from a secured XML file, or that file can be rewritten from a list. The constructor only
 * creates an empty cache, so LoadCredentials or ReloadCredentials must run before stored
 * credentials are available. SaveCredentials writes the file but leaves the in-memory cache
 * untouched, so a ReloadCredentials call is needed to see saved changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using LanreNor;

namespace Dalvonia
{
    public class NetworkCredentialsManager
    {
        #region Internal Class

        public class NetCreds
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string Domain { get; set; }
            public string URI { get; set; }
        }

        #endregion



        #region Private Members
        /// <summary>
        /// Replaced wholesale by ClearCredentials rather than emptied; the constructor sets it, so
        /// it is never null.
        /// </summary>
        private CredentialCache _credCache;
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns false, adding nothing, when SharedWin32.PathIsUNC rejects the URI. Otherwise it
        /// replaces any Basic credential already stored for that exact URI.
        /// </summary>
        public bool AddCredentials(string URI, string username, string domain, string password)
        {
            if (!SharedWin32.PathIsUNC(URI))
                return false;

            Uri uri = new Uri(URI);
            NetworkCredential creds = _credCache.GetCredential(uri, "Basic");
            
            // CredentialCache.Add throws on a duplicate URI and scheme, so an existing entry is
            // removed first.
            if (creds != null)
                _credCache.Remove(uri, "Basic");
               
            NetworkCredential newCreds = new NetworkCredential(username, password, domain);
            _credCache.Add(uri, "Basic", newCreds);

            return true;
        }

        public void ReloadCredentials()
        {
            // Clearing first ensures that entries deleted from the file do not linger in the
            // cache.
            ClearCredentials();
            LoadCredentials();
        }

        public void ClearCredentials()
        {
            _credCache = new CredentialCache();
        }
        #endregion

        #region Singletone
        private static readonly object _syncLock = new object();
        private static NetworkCredentialsManager _credInstance = null;

        private NetworkCredentialsManager() { ClearCredentials(); }

        public static NetworkCredentialsManager Instance
        {
            get
            {
                lock (_syncLock)
                {
                    // Created lazily under the lock, so concurrent first calls share one instance.
                    return _credInstance ?? (_credInstance = new NetworkCredentialsManager());
                }
            }
        }
        #endregion

        #region Load Save

        /// <summary>
        /// Adds the file's credentials on top of the current cache without clearing it. A missing
        /// file or a failed secure load leaves the cache unchanged.
        /// </summary>
        public void LoadCredentials()
        {
            if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile))
                return;

            string sData = "";

            if (!Settings.LoadSecureFile(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile,
                                   Settings.GetInstance()._MK, ref sData))
                return;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sData);
            XmlNodeList list = doc.SelectNodes("/root/drive");

            foreach (XmlNode node in list)
            {
                // Every drive element needs all four attributes; a missing one is null here and
                // reading Value throws.
                string sUsername = node.Attributes["username"].Value;
                string sPassword = node.Attributes["password"].Value;
                string sDomain = node.Attributes["domain"].Value;
                string sURI = node.Attributes["uri"].Value;

                // Entries whose URI is not a UNC path are silently skipped by AddCredentials.
                AddCredentials(sURI, sUsername, sDomain, sPassword);
            }
        }

        /// <summary>
        /// The XML text is handed to Settings.SaveSecureFile with the same key LoadCredentials
        /// uses, and its result is returned.
        /// </summary>
        public bool SaveCredentials(List<NetCreds> creds)  // encrypt
        {
            XmlDocument doc = new XmlDocument();

            XmlNode main = doc.CreateElement("root");

            foreach (NetCreds cred in creds)
            {
                // Entries lacking a username, password or URI are left out of the file; Domain may
                // be empty.
                if ((string.IsNullOrEmpty(cred.Username)) ||
                    (string.IsNullOrEmpty(cred.Password)) ||
                    (string.IsNullOrEmpty(cred.URI)))
                    continue;

                XmlElement drive = doc.CreateElement("drive");
                XmlAttribute uri = doc.CreateAttribute("uri");
                uri.InnerText = cred.URI;
                XmlAttribute username = doc.CreateAttribute("username");
                username.InnerText = cred.Username;
                XmlAttribute password = doc.CreateAttribute("password");
                password.InnerText = cred.Password;
                XmlAttribute domain = doc.CreateAttribute("domain");
                domain.InnerText = cred.Domain;

                drive.Attributes.Append(uri);
                drive.Attributes.Append(username);
                drive.Attributes.Append(password);
                drive.Attributes.Append(domain);
                main.AppendChild(drive);
            }

            doc.AppendChild(main);

            return Settings.SaveSecureFile(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile,
                                    Settings.GetInstance()._MK, doc.InnerXml.ToString());
        }

        #endregion
    }
}
