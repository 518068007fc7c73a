/*
 * Sorts list items by the byte length of the file whose path is the item's Name, asking the file
 * system again on every comparison; for a descending order the result is negated.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace QuickImage.ImageListViewSorters
{
    /// <summary>
    /// Orders items by the length of their file; a missing file counts as 0 bytes.
    /// </summary>
    public class SizeImageListViewItemSorter : IComparer
    {
        private readonly SortOrder _sortOrder;

        public SizeImageListViewItemSorter(SortOrder sortOrder)
        {
            _sortOrder = sortOrder;
        }

        public int Compare(object x, object y)
        {
            var comparison = GetLength(x as ListViewItem).CompareTo(GetLength(y as ListViewItem));
            // Negating flips the order: lengths 10 and 20 compare as -1, so Descending returns 1
            // and the 20-byte file comes first.
            return _sortOrder == SortOrder.Descending ? -comparison : comparison;
        }

        private static long GetLength(ListViewItem item)
        {
            if (item == null)
            {
                return 0;
            }

            // A path that is malformed, unsupported or unreadable counts as 0 bytes, the same as a
            // missing file.
            try
            {
                var fileInfo = new FileInfo(item.Name);
                return fileInfo.Exists ? fileInfo.Length : 0;
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is NotSupportedException || exception is UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }
}
