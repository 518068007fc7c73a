/*
 * Orders list view items with checked items first and unchecked items after, sorting by text
 * within each group. Nulls and objects that are not ListViewItem go last.
 */
using System;
using System.Windows.Forms;

namespace QuickImage
{
    public class TagListViewSorter : System.Collections.IComparer
    {
        public TagListViewSorter()
        {
        }

        public int Compare(object obj1, object obj2)
        {
            var item1 = obj1 as ListViewItem;
            var item2 = obj2 as ListViewItem;

            if (item1 == null && item2 == null)
            {
                return 0;
            }

            // Only item1 is missing here, so it sorts after item2.
            if (item1 == null)
            {
                return 1;
            }

            if (item2 == null)
            {
                return -1;
            }

            if (item1.Checked && !item2.Checked)
            {
                return -1;
            }

            if (!item1.Checked && item2.Checked)
            {
                return 1;
            }

            if (!item1.Checked && !item2.Checked || item1.Checked && item2.Checked)
            {
                // The comparison is ordinal, so case counts: "Zoo" comes before "apple" because
                // uppercase letters have lower code values.
                return String.Compare(item1.Text, item2.Text, StringComparison.Ordinal);
            }

            return 0;
        }
    }
}
