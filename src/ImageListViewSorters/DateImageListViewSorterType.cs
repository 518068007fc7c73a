/*
 * Enumerates the date kinds a date sorter can select; None is the zero default.
 */
namespace QuickImage.ImageListViewSorters
{
    public enum DateImageListViewSorterType
    {
        None,
        Creation,
        Access,
        Modification
    }
}
