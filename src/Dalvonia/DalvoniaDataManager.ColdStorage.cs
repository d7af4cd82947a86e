namespace Dalvonia
{
    public partial class DalvoniaDataManager
    {
        public partial class ColdStorageDataObject
        {
            /// <summary>
            /// The tags written after a cold-storage item's path in the policy (itemCS). The readers of itemCS
            /// (DataXMLGenerator, DataQueueHandler) take the whole text as the item's path, so an item carries none.
            /// </summary>
            public string GetTags()
            {
                return string.Empty;
            }
        }
    }
}
