// What the user at the keyboard does when the PIN dialog (frmPIN) opens: types the PIN and presses
// OK. The tests and the example, which have no user, call it before a job that asks for the PIN.
using System.Linq;
using System.Windows.Forms;

namespace Millennium.Security
{
    public static class UserAtKeyboard
    {
        /// <summary>Answers the next PIN dialog that opens on this thread with the PIN given.</summary>
        public static void AnswerPin(string pin)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                frmPIN dialog = Application.OpenForms.OfType<frmPIN>().FirstOrDefault();
                if (dialog == null) return;
                timer.Dispose();
                dialog.Controls["txtPin"].Text = pin;
                ((Button)dialog.Controls["btnOk"]).PerformClick();
            };
            timer.Start();
        }
    }
}
