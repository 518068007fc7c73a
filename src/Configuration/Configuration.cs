using System.ComponentModel;

namespace QuickImage.Configuration
{
    /// <summary>
    /// The user's settings, saved with XmlSerializer and edited in a PropertyGrid. A new instance
    /// holds the defaults; MIME lists are arrays, which XmlSerializer replaces whole on load
    /// instead of appending to the defaults.
    /// </summary>
    public class Configuration
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public InboundDragDrop InboundDragDrop { get; set; } = new InboundDragDrop();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public OutboundDragDrop OutboundDragDrop { get; set; } = new OutboundDragDrop();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public SupportedFormats SupportedFormats { get; set; } = new SupportedFormats();
    }
}
