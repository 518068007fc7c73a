using System.Windows.Forms;

namespace QuickImage
{
    /// <summary>
    /// Main window.
    /// </summary>
    public partial class Form1 : Form
    {
    }
}
