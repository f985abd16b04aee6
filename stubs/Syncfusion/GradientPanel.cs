// Stand-in for Syncfusion's GradientPanel (paid-licence library, not served here): a plain WinForms
// panel that keeps the border style the splash form sets; it paints no gradient.
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
    public class GradientPanel : Panel
    {
        public ButtonBorderStyle BorderSingle { get; set; }
    }
}
