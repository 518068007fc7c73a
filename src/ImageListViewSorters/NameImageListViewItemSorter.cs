using System;
using System.Collections;
using System.Windows.Forms;

namespace QuickImage.ImageListViewSorters
{
    /// <summary>
    /// Orders items by their text (the file name), culture-aware and case-insensitive.
    /// </summary>
    public class NameImageListViewItemSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            return string.Compare((x as ListViewItem)?.Text, (y as ListViewItem)?.Text, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
