/*
 * Rule items describe backup locations and write themselves as "Item" elements appended under an
 * element the caller supplies. SignleDirRuleItem wraps one path, which it classifies with a
 * file-system check when it is built, and carries an exclude flag and extension lists.
 * ProfileRuleItem expands a Profile into one element per profile location, each carrying the
 * profile's masks. The query methods return data through ref parameters, either by swapping in an
 * internal list or by filling the caller's list. Write failures are logged rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using JalteTra;
namespace Dalvonia.DataXMlHandler
{
    #region   The RuleItem abstract class
    internal abstract class RuleItem
    {
        /// <summary>
        /// Only SignleDirRuleItem reads this, writing exclude="1" and returning it from
        /// IsLocationExcluded.
        /// </summary>
        protected bool m_bExclude;
        protected ushort m_flags;
        protected List< string > m_excludedExtensions;
        //field to contain included extensions
        protected List<string> m_IncludedExtensions;
        protected ushort m_type;

        public abstract void WriteToXML(ref XmlElement items);

        public abstract void QueryLocations(ref List<string> locations);

        public abstract void QueryExcludedExtensions(ref List<string> extensions);

        public abstract void QueryIncludedExtensions(ref List<String> extensions);

        public bool bIncludeAllExtensions = false;
        public bool bIsBackupAndOCR = false;

        /// <summary>
        /// Default no-ops, so extensions added to a ProfileRuleItem are ignored. Only
        /// SignleDirRuleItem stores them.
        /// </summary>
        public virtual void AddExcludedExtension(string ext) { }
        public virtual void AddIncludeExtension(string ext){}

        public virtual bool IsLocationExcluded()
        {
            return false;
        }
    }
    #endregion

    #region SignleDirRuleItem
    internal class SignleDirRuleItem : RuleItem
    {
        string m_sDir;
        
        public SignleDirRuleItem(string directory, bool excluded)
        {
            m_sDir = directory;
            m_bExclude = excluded;
            m_excludedExtensions = new List<string>(20);
            m_IncludedExtensions = new List<string>(20); 
            FileAttributes attributes;
            // A path counts as a directory only if it ends with a backslash and exists. Otherwise
            // an existing file is accepted. Anything else becomes Vitrual, including an existing
            // directory named without the trailing backslash, since File.Exists is false for
            // directories.
            if (m_sDir.EndsWith("\\") && Directory.Exists(m_sDir))
                attributes = new DirectoryInfo(m_sDir).Attributes;
            else if (File.Exists(m_sDir))
                attributes = new FileInfo(m_sDir).Attributes;
            else
            {
                m_type = (ushort)ItemType.Vitrual;
                return;
            }

            if ((attributes & FileAttributes.Directory) != 0)
                m_type = (ushort)ItemType.Directory;
            else
                m_type = (ushort)ItemType.File;
        }

        public override void AddExcludedExtension(string ext)
        {
            m_excludedExtensions.Add(ext);
        }

        public override void AddIncludeExtension(string ext)
        {
            m_IncludedExtensions.Add(ext);
        }
        
        public override void WriteToXML(ref XmlElement items)
        {
            try
            {
                XmlElement xe = items.OwnerDocument.CreateElement("Item");
                xe.SetAttribute("type", m_type.ToString());
                xe.SetAttribute("path", m_sDir);
                // Only directory items get includeSub. File and Vitrual items leave it off.
                if (m_type == (ushort)ItemType.Directory)
                    xe.SetAttribute("includeSub", "1");
                if (m_bExclude)
                    xe.SetAttribute("exclude", "1");

                // Excluded extensions become masktype 2 with a comma-joined mask, so [".tmp",
                // ".bak"] gives mask=".tmp,.bak". With no excluded extensions, both attributes are
                // left off.
                if (m_excludedExtensions.Count > 0)
                {
                    xe.SetAttribute("masktype", "2");
                    xe.SetAttribute("mask", string.Join(",", m_excludedExtensions.ToArray()));
                }

                items.AppendChild(xe);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and the element is not appended, so the
                // caller's XML lacks this item.
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.BackupManager);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // Empties the caller's list in place, so it ends with exactly this one path.
            locations.Clear();
            locations.Add(m_sDir);
            return;
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }
        
        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Replaces the caller's reference with this item's own list, so later edits by the
            // caller reach this item.
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            extensions = m_IncludedExtensions;
        }
    }
    #endregion
    

    #region ProfileRuleItem

    internal class ProfileRuleItem : RuleItem
    {
        Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        public override void WriteToXML(ref XmlElement items)
        {
            try
            {
                List<string> locations = new List<string>();

                // This swaps in the profile's own location list, so the loop walks the profile's
                // locations directly.
                m_profile.QueryLocations(ref locations);

                // Writes one element per location, all with type 1 and the same mask string. A
                // profile with no locations writes nothing.
                foreach (string loc in locations)
                {
                    XmlElement xe = items.OwnerDocument.CreateElement("Item");
                    xe.SetAttribute("type", "1");
                    xe.SetAttribute("path", loc);
                    xe.SetAttribute("pluginName", m_profile.m_PluginName);
                    xe.SetAttribute("pluginId", m_profile.m_id.ToString());
                    xe.SetAttribute("additionalInfo", "");
                    xe.SetAttribute("includeSub", "1");
                    xe.SetAttribute("masktype", "0");
                    xe.SetAttribute("mask", m_profile.GetMasksString());
                    xe.SetAttribute("flags", m_flags.ToString());
                    items.AppendChild(xe);
                }
                return;
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.BackupManager);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // Clear empties the list the caller passed before the reference is replaced, so the
            // caller ends up holding the profile's list.
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            extensions.Clear();
            return;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            // Reverses GetMasksString by splitting the comma-joined masks back apart. Semicolons
            // also count as separators and empty pieces are dropped. The pieces are added to
            // whatever the caller's list already holds.
            string[] sSplittedMask = m_profile.GetMasksString().Split(new Char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries); 
            
            foreach (string s in sSplittedMask)
            {
              try
              {
                  extensions.Add(s);  
              }
              catch (Exception ex)
              {
                  CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- QueryIncludedExtensions Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.BackupManager);
              }
            }
        }
    }
    #endregion
}
