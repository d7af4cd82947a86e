using System.Text;
using ColdStorageDataObject = Dalvonia.DalvoniaDataManager.ColdStorageDataObject;

namespace Dalvonia
{
    public static class ColdStorageTags
    {
        /// <summary>
        /// The masks of a cold storage selection, written after its path in the policy's itemCS (none: the plain path).
        /// </summary>
        public static string GetTags(this ColdStorageDataObject csdata)
        {
            StringBuilder tags = new StringBuilder();
            foreach (DalvoniaDataManager.ZDataObj obj in csdata.dataObj)
                tags.Append(obj.Mask.stMask);
            return tags.ToString();
        }
    }
}
