using System.ComponentModel;

namespace QuickImage.Configuration
{
    /// <summary>
    /// What happens to files dragged out of the program.
    /// </summary>
    public class OutboundDragDrop
    {
        public bool RenameOnDragDrop { get; set; }

        public DragDropRenameMethod DragDropRenameMethod { get; set; } = DragDropRenameMethod.Random;

        public bool ConvertOnDragDrop { get; set; }

        /// <summary>
        /// The MIME type dragged images are converted to.
        /// </summary>
        public string DragDropConvertType { get; set; } = "image/jpeg";

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DragDropConvertExclude DragDropConvertExclude { get; set; } = new DragDropConvertExclude();

        public bool StripTagsOnDragDrop { get; set; }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
