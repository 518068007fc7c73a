using System.ComponentModel;

namespace QuickImage.Configuration
{
    /// <summary>
    /// What happens to files dropped onto the program.
    /// </summary>
    public class InboundDragDrop
    {
        public bool ConvertOnDragDrop { get; set; }

        public bool CopyOnDragDrop { get; set; }

        /// <summary>
        /// The MIME type dropped images are converted to.
        /// </summary>
        public string DragDropConvertType { get; set; } = "image/jpeg";

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DragDropConvertExclude DragDropConvertExclude { get; set; } = new DragDropConvertExclude();

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
