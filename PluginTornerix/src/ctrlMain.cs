using System.Drawing;
using System.Windows.Forms;

namespace Plugin_Tornerix
{
    /// <summary>
    /// The plug-in's main interface in the host: its colour shows the plug-in's status.
    /// </summary>
    public class ctrlMain : UserControl
    {
        public void SetStatus(Color color)
        {
            BackColor = color;
        }
    }
}
