using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    /// <summary>The restore browser's list view: items with a check state, path and kind.</summary>
    public class MyListView : ListView
    {
        public MyListViewItem SelectedItem
        {
            get { return SelectedItems.Count > 0 ? SelectedItems[0] as MyListViewItem : null; }
            set
            {
                SelectedItems.Clear();
                if (value != null)
                    value.Selected = true;
            }
        }
    }

    public class MyListViewItem : ListViewItem
    {
        public string ItemPath = string.Empty;
        public bool IsFolder;
        public bool IsColdStorage;
        public bool IsColdStorageRoot;
        public bool IsSpecial;

        public CheckState CheckState
        {
            get { return StateImageIndex < 0 ? CheckState.Unchecked : (CheckState)StateImageIndex; }
            set { StateImageIndex = (int)value; }
        }
    }
}
