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

        // the state image is the tri-state box; Checked is the box a click toggles (Mono keeps it apart from the state image)
        public CheckState CheckState
        {
            get { return StateImageIndex == (int)CheckState.Indeterminate ? CheckState.Indeterminate : Checked ? CheckState.Checked : CheckState.Unchecked; }
            set { Checked = value == CheckState.Checked; StateImageIndex = (int)value; }
        }
    }
}
