/*
 * The two ways outbound drag and drop can rename a file.
 */
namespace QuickImage.Configuration
{
    public enum DragDropRenameMethod
    {
        Random,
        Timestamp
    }
}
