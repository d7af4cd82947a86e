/*
 * Builds EmailPathInfo rules for Outlook Express and Windows Address Book locations by reading the
 * current user's registry. GetOutlookExpressRules first runs ReadIdentities, which walks every
 * subkey of HKCU\Identities and calls ReadIdentityData for each one. That call leaves the chosen
 * version, registry path, store root and Folders.dbx path in the instance fields, and the rules
 * are then built from those fields. GetWabLocation is read separately and adds a file rule when it
 * yields a path. The fields are overwritten for each identity, so the store root used in the rules
 * comes from the last identity, in enumeration order, that had a valid one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalvonia
{
    class OEHandler
    {
        /// <summary>
        /// Pairs an identity subkey name with its Username value; only identities for which
        /// ReadIdentityData succeeds are kept in IdentitiesList.
        /// </summary>
        private class IdentityObj
        {
            public string Name;
            public string GUID;
        }

        private string defaultGUID = string.Empty;
        private List<IdentityObj> IdentitiesList = new List<IdentityObj>();
        /// <summary>
        /// Highest numeric Outlook Express version found for the identity most recently checked by
        /// ReadIdentityData; reset to 0 whenever that call finds the identity's Outlook Express
        /// key.
        /// </summary>
        private int _nOutlookVersion = 0;
        private string _sOutlookRegPath = "";
        /// <summary>
        /// Environment-expanded store root from the last identity that had a non-empty Store Root;
        /// it stays empty if none did, and then GetOutlookExpressRules skips both store rules.
        /// </summary>
        private string _sOutlookStoreRoot = "";
        /// <summary>
        /// Store root plus Folders.dbx, set only at the same moment as a valid store root.
        /// </summary>
        private string _sOEDbxFolders = "";

        public OEHandler() { }

        public List<EmailPathInfo> GetOutlookExpressRules()
        {
            List<EmailPathInfo> aRules = new List<EmailPathInfo>();

            //// first, let's fetch the identities, we will use the guid
            ReadIdentities();

            // An empty store root means no identity passed ReadIdentityData, so neither the store
            // folder nor Folders.dbx is added; the WAB rule below is still checked.
            if (!String.IsNullOrEmpty(_sOutlookStoreRoot))
            {
                EmailPathInfo pathInfo = new EmailPathInfo();
                pathInfo.FullPath = EmailPathInfo.AddBS(_sOutlookStoreRoot);
                pathInfo.Mask = "";
                pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                aRules.Add(pathInfo);

                //// 3rd, let's add the folders.dbx file to the list
                EmailPathInfo dbxPathInfo = new EmailPathInfo();
                // Derived in ReadIdentityData from the same store root, so it is non-empty
                // whenever this branch runs.
                dbxPathInfo.FullPath = _sOEDbxFolders;
                dbxPathInfo.Mask = "";
                dbxPathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                dbxPathInfo.pathType = EmailPathInfo.PathType.TypeFile;

                aRules.Add(dbxPathInfo);
            }

            // Independent of identities: a WAB path can produce a rule even when no Outlook
            // Express store was found.
            string wabLocation = this.GetWabLocation();
            if (!String.IsNullOrEmpty(wabLocation))
            {
                EmailPathInfo pathInfo = new EmailPathInfo();
                pathInfo.FullPath = wabLocation;
                pathInfo.Mask = "";
                pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                pathInfo.pathType = EmailPathInfo.PathType.TypeFile;

                aRules.Add(pathInfo);
            }

            return aRules;
        }

        private void ReadIdentities()
        {
            string sIdentitiesKeyPath = "Identities";
            RegistryKey hkcu = Registry.CurrentUser;
            // Opened read-only; if the key is missing there are no identities, and every path
            // field stays empty.
            RegistryKey identitiesRegKey = hkcu.OpenSubKey(sIdentitiesKeyPath, false);

            if (identitiesRegKey == null) // Registry not present
                return;

            //// assign values to class variables
            // this is the ID of the default identity that will be handled when
            // user uses the single identity mode
            defaultGUID = (string)identitiesRegKey.GetValue("Default User ID", null, RegistryValueOptions.None);

            string[] subkeys = null;
            subkeys = identitiesRegKey.GetSubKeyNames();
            if (subkeys == null || subkeys.Length == 0)
            { // NO identities
                identitiesRegKey.Close();
                return;
            }

            // Each subkey name is treated as an identity GUID, and its data is looked up under
            // Identities\<name>\Software\Microsoft\Outlook Express.
            foreach (string subkey in subkeys)
            {
                string sGUIDPath = sIdentitiesKeyPath;
                sGUIDPath += "\\";
                sGUIDPath += subkey;
                RegistryKey GUIDRegKey = hkcu.OpenSubKey(sGUIDPath);
                if (GUIDRegKey != null)
                {
                    string sUserName = (string)GUIDRegKey.GetValue("Username", "");

                    IdentityObj identityObj = new IdentityObj();
                    identityObj.GUID = subkey;
                    identityObj.Name = sUserName;

                    //// here we will dig deeper to find the outlook express registry path
                    // and root mail store
                    if (ReadIdentityData(subkey) == true)
                    { // we shall add identities that have valid data (paths)
                        IdentitiesList.Add(identityObj);
                    }

                    GUIDRegKey.Close();
                }
            }
        } // ReadIdentities

        private Boolean ReadIdentityData(string GUID)
        {
            if (String.IsNullOrEmpty(GUID))
                return false;

            string sIdentitiesKeyPath = "Identities";
            string sIDPath = sIdentitiesKeyPath + "\\" + GUID + "\\Software\\Microsoft\\Outlook Express";
            RegistryKey hkcu = Registry.CurrentUser;
            RegistryKey IDRegKey = hkcu.OpenSubKey(sIDPath);
            bool bValidGUID = false;

            if (IDRegKey != null)
            {
                // this is required in case we end up with multiple Outlook versions after the loop, becaues of a failure,
                // we will reset it to completely new installation
                _nOutlookVersion = 0;
                string sOutlookVersion = string.Empty;

                // Each subkey is expected to be a version name, and only the part before the first
                // dot is parsed, so 5.0 gives 5; a name that does not parse leaves nVersion at 0
                // and is never picked.
                string[] subkeys = IDRegKey.GetSubKeyNames();
                if (subkeys != null && subkeys.Length != 0)
                {
                    foreach (string subkey in subkeys){
                        string strVersion = subkey;
                        int nIndexOf = strVersion.IndexOf('.');
                        if (nIndexOf != -1)
                        {
                            // Remove drops everything from the dot onward: for "6.0" the index is
                            // 1, so 2 characters are removed, leaving "6".
                            strVersion = strVersion.Remove(nIndexOf, strVersion.Length - nIndexOf);
                        }
                        int nVersion = 0;
                        try
                        {
                            nVersion = Convert.ToInt32(strVersion);
                        }
                        catch
                        {
                            
                        }

                        // The comparison is strictly greater, so the first of two equal versions
                        // is kept, and the 0 of an unparsable name never replaces anything.
                        if (nVersion > _nOutlookVersion)
                        { // holding the greatest version installed
                            sOutlookVersion = subkey;
                            _nOutlookVersion = nVersion;
                        }
                    } // foreach subkey

                    // we will consider that Outlook Express 5 and above is valid to start with
                    if (_nOutlookVersion < 5)
                    {
                        bValidGUID = false;
                    }
                    else
                    {
                        // The chosen subkey name is appended, not the parsed number, so the full
                        // key (for example ...\Outlook Express\5.0) is reopened to read Store
                        // Root.
                        sIDPath += "\\";
                        sIDPath += sOutlookVersion;
                        _sOutlookRegPath = sIDPath;

                        //// the latest outlook version fouund, let's read the Store Root
                        // and set it as variable
                        RegistryKey LastVersionKey = hkcu.OpenSubKey(_sOutlookRegPath);
                        if (LastVersionKey != null)
                        {
                            string sStoreRoot = (string)LastVersionKey.GetValue("Store Root");
                            // An empty or missing Store Root leaves bValidGUID false and keeps any
                            // store root set by an earlier identity.
                            if (!string.IsNullOrEmpty(sStoreRoot))
                            {
                                _sOutlookStoreRoot = sStoreRoot;
                                bValidGUID = true;
                            }

                            LastVersionKey.Close();
                        }
                    }
                } // any subkeys(Outlook versions)

                IDRegKey.Close();
            } // IDRegKey

            if (bValidGUID == true)
            {
                // Expands variables such as %UserProfile% in the stored value before the
                // Folders.dbx path is derived from it.
                _sOutlookStoreRoot = Environment.ExpandEnvironmentVariables(_sOutlookStoreRoot);
                _sOEDbxFolders = _sOutlookStoreRoot;
                _sOEDbxFolders = EmailPathInfo.AddBS(_sOEDbxFolders);
                _sOEDbxFolders += "Folders.dbx";
            }
            return bValidGUID;
        }

        private string GetWabLocation()
        {
            RegistryKey hkcu = Registry.CurrentUser;
            string wabLocation = string.Empty;

            // The WAB5 key is tried first; WAB4 is read only when the WAB5 key is absent, not when
            // its value is empty.
            RegistryKey wabKey = hkcu.OpenSubKey("Software\\Microsoft\\WAB\\WAB5\\Wab File Name");
            if (wabKey != null){
                // GetValue("") reads the key's default value.
                wabLocation = (string)wabKey.GetValue("");
                wabKey.Close();
            }
            else {
                RegistryKey wabKey5 = hkcu.OpenSubKey("Software\\Microsoft\\WAB\\WAB4\\Wab File Name");
                if (wabKey5 != null){
                    wabLocation = (string)wabKey5.GetValue("");
                    wabKey5.Close();
                }
            }
            // A missing key or value becomes an empty string, which stays empty after expansion
            // and makes the caller skip the WAB rule.
            wabLocation = Environment.ExpandEnvironmentVariables(wabLocation ?? string.Empty);
            return wabLocation;
        }
    }
}
