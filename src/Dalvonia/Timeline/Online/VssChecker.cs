using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using Dalvonia;

namespace Timeline.Online
{
	// The class is a singleton.
	// In order to get an instance of this class always use the static method GetInstance()
	internal class VssChecker
	{
		private static VssChecker _VssChecker;

		public static VssChecker GetInstance()
		{
			if (_VssChecker == null)
			{
				_VssChecker = new VssChecker();
			}
			return _VssChecker;
		}

		public static void Destroy()
		{
			_VssChecker = null;
		}

		private VssChecker()
		{
			aForcedVSSExtensions = Settings.GetInstance().GetForcedVSSExts();

			//load the locked by other application rules
			LoadSharingViolationRules();
		}

		public void ReloadRules()
		{// Reload the forced VSS extensions and the sharing violation rules
			aForcedVSSExtensions = Settings.GetInstance().GetForcedVSSExts();

			SharingViolationPaths.Clear();
			DicSharingViolationExtensions.Clear();
			LoadSharingViolationRules();
		}

		private void LoadSharingViolationRules()
		{
			var xmlLanguages = new XmlDocument();
			xmlLanguages.XmlResolver = null;
			xmlLanguages.Load(Settings.GetInstance()._DalvoniaPaths.RulesXMLPath);
			XmlNode sharingXMLNode = xmlLanguages.SelectSingleNode("Rulesxml/Root/SharingViolation");
			if (sharingXMLNode == null)
			{ return; }

			string sExtList = "";
			List<string> aPathList = new List<string>();

			foreach (XmlNode sharingListNode in sharingXMLNode.ChildNodes)
			{
				if (string.IsNullOrEmpty(sharingListNode.InnerText))
				{
					continue;
				}
				if (sharingListNode.Name.CompareTo("Path") == 0)
				{//this is a path
					aPathList.Add(sharingListNode.InnerText);
				}
				else if (sharingListNode.Name.CompareTo("Ext") == 0)
				{//this is a list of extensions
					sExtList = sharingListNode.InnerText; //this element must be unique
				}
			}

			//take all the paths and convert the current environment variables so EnvPaths files will be excluded 
			foreach (string sEnvPath in aPathList)
			{
				List<string> aPathArray = DataXMLGenerator.GetFilteredPath(sEnvPath);

				foreach (string sPath in aPathArray)
				{
					string completeFilteredPath = sPath.Replace("//", @"/");
					completeFilteredPath = completeFilteredPath.Replace("/", @"\");
					completeFilteredPath = completeFilteredPath.Replace(@"\\", @"\");
					if (!string.IsNullOrEmpty(completeFilteredPath))
						SharingViolationPaths.Add(completeFilteredPath);
				}
			}
			if (!string.IsNullOrEmpty(sExtList))
			{
				sExtList = sExtList.Replace("*", ""); //remove the "*" from the pattern
				sExtList = sExtList.Replace(" ", ""); //remove the " " (space) from the pattern
                sExtList = sExtList.ToLower();

				string[] aExt = sExtList.Split(new char[] { ';' });
				DicSharingViolationExtensions.AddRange(aExt);
			}
		}

		public VSSError EnableVSSForFile( string path )
		{
			FileInfo f = new FileInfo(path);
            string currentExtension=f.Extension.ToLower();//extension with dot
			if (!string.IsNullOrEmpty(currentExtension))
			{
				//Always take a snapshot (force VSS) for files in this list
                if (aForcedVSSExtensions.Contains(currentExtension))
                {
                    return VSSError.ForceVSS;
                }
			}
			
			//The file can be opened for read and write -> no VSS needed
			if (IsFileAccessible(path, AccessMode.ReadWrite) == true)
			{
				return VSSError.DoNotUseVSS;
			}

			//Skip files that are not read-only, locked for write, subject to a sharing violation and modified recently
			if ((f.Attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly && //the file is not read-only
				IsFileAccessible(path, AccessMode.Write) == false && //the file cannot be opened for write
				IsFileSharingViolation(path) == true && //the file is subjected to a sharing violation
				IsFileModifiedWithin(path, max_modified_1_hour) == true) //the file was modified actively recently
			{
				return VSSError.SkipFile;
			}

			//The file can be opened for read -> no VSS needed
			if (IsFileAccessible(path, AccessMode.Read) == true)
			{
				return VSSError.DoNotUseVSS;
			}

			//The file cannot be read directly, VSS must be used
			return VSSError.ForceVSS;
		}

        private const uint max_modified_1_hour = 3600; // one hour (60m*60sec = 3600)

        /// <summary>
        /// returns true if the file was modified within the specified seconds
        /// </summary>
        /// <param name="path">full path to a file</param>
        /// <param name="seconds">number of seconds</param>
        /// <returns>true if the file was modified within the specified seconds</returns>
        public bool IsFileModifiedWithin(string path, uint seconds)
        {
            FileInfo fileInfo = new FileInfo(path);
            
            TimeSpan diff = DateTime.Now - fileInfo.LastWriteTime;
            return diff.TotalSeconds <= seconds;
        }

		// returns true if a file match a sharing violation rule. Otherwise returns false
		public bool IsFileSharingViolation( string path )
		{
			FileInfo fileInfo = new FileInfo(path);
            var ext = fileInfo.Extension.ToLower();

			//if the file extension is in the list of SharingViolation extensions return true
            if (DicSharingViolationExtensions.Contains(ext))
				{ return true; }

			foreach (string sharingViolationPath in SharingViolationPaths)
			{
				if (string.Compare(sharingViolationPath, 0, path, 0, sharingViolationPath.Length, true) == 0) //case-insensitive
				{
					return true;
				}
			}

			return false;
		}

        public bool IsFileAccessible(string path, AccessMode mode)
        {
            try
            {
                FileAccess access = System.IO.FileAccess.Read;
                switch (mode)
                {
                    case AccessMode.Read:
                        access = FileAccess.Read;
                        break;
                    case AccessMode.Write:
                        access = FileAccess.Write;
                        break;
                    case AccessMode.ReadWrite:
                        access = FileAccess.ReadWrite;
                        break;
                    default:
                        break;
                }

                try
                {
                    using ( File.Open(path, FileMode.Open, access) ) { }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public enum VSSError
        {
            DoNotUseVSS = 0x00,
            ForceVSS = 0x01,
            SkipFile = 0x02,
            NoVSS = DoNotUseVSS
        }

        public enum AccessMode
        {
            Read = 0x00, Write = 0x01, ReadWrite = 0x02
        }

        List<string> aForcedVSSExtensions = new List<string>();
        public List<string> DicSharingViolationExtensions = new List<string>();
        public List<string> SharingViolationPaths = new List<string>();
	}
}
