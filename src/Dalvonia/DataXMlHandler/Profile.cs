/*
 * Holds one profile's identifying fields, its file masks and its locations. It can turn the masks
 * into a single comma-separated string. Masks are added one at a time or parsed from a delimited
 * string. New profiles come from a shared static data source.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Dalvonia.DataXMlHandler
{
	#region The Profile class

    /// <summary>
	/// This is the Profile class
	/// </summary>
    internal class Profile
	{
		#region Member Attributes
		public int m_id;
		public string m_name;
		public string m_vpath;
        public string m_GUIName;
        public string m_rootpath;
        public string m_PluginName;

        private List<string> m_masks; 
        private List<string> m_profileLocations;
        /// <summary>
        /// Shared by every Profile. Create calls through it, so it must be assigned before the
        /// first Create or a NullReferenceException follows.
        /// </summary>
        public static ProfileDataSource s_DataSource = null;
		#endregion
	
		#region Constructor
	
		public Profile(int id, string name, string vpath, string sGUIName, string rootpath, string sPluginName)
		{
			m_id = id;
			m_name = name;
			m_vpath = vpath;
            m_GUIName = sGUIName;
            m_rootpath = rootpath;
            m_PluginName = sPluginName;
            m_masks = new List<string>(10);
            m_profileLocations = new List<string>(5);
		}

        public void AddMask(string mask)
        {
            m_masks.Add(mask);
        }

        public void AddLocation(string location)
        {
            m_profileLocations.Add(location);
        }

        public void SetMasksString(String sMasks)
        {
            // Splits on spaces, commas and semicolons, drops empty pieces and adds to the masks
            // already held: "*.doc, *.txt;*.pdf" adds three masks.
            string[] splittedMask = sMasks.Split(new[]{' ',',',';'},StringSplitOptions.RemoveEmptyEntries);
            foreach (string m in splittedMask)
            {
                m_masks.Add(m);
            }
        }

        public string GetMasksString()
        {
            StringBuilder masks = new StringBuilder();

            m_masks.ForEach(mask => { masks.Append(mask).Append(",");});

            // Removes the comma left after the last mask. With no masks the result is an empty
            // string.
            if (masks.Length > 0)
                masks.Remove(masks.Length-1,1); 
            
            return masks.ToString();
        }

        public void QueryLocations(ref List<string> locations)
        {
            // Hands back the profile's own list rather than a new one, so later edits by the
            // caller change this profile's locations.
            locations = m_profileLocations;
        }
        #endregion

        public static Profile Create(string name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
	}
	#endregion
}
