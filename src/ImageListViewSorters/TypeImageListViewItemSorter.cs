/*
 * Groups items by the text after the last dot in their Text, compared ordinally without case, then
 * falls back to a culture-aware, case-insensitive comparison of the whole Text.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace QuickImage.ImageListViewSorters
{
    /// <summary>
    /// Orders items by file extension, then by name, both case-insensitive.
    /// </summary>
    public class TypeImageListViewItemSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            var itemX = x as ListViewItem;
            var itemY = y as ListViewItem;
            var comparison = string.Compare(GetExtension(itemX), GetExtension(itemY), StringComparison.OrdinalIgnoreCase);
            return comparison != 0
                ? comparison
                : string.Compare(itemX?.Text, itemY?.Text, StringComparison.CurrentCultureIgnoreCase);
        }

        private static string GetExtension(ListViewItem item)
        {
            var name = item?.Text;
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var dot = name.LastIndexOf('.');
            // No dot, a null item or empty text all give an empty extension, which sorts before
            // any real one; "photo.tar.gz" yields "gz" and "name." yields an empty string.
            return dot < 0 ? string.Empty : name.Substring(dot + 1);
        }
    }
}
