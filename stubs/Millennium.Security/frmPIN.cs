// Stand-in for the maker's PIN dialog (Millennium.Security.frmPIN): a small Windows Forms dialog with
// a masked text box, OK and Cancel; PIN is what was typed.
using System.Windows.Forms;

namespace Millennium.Security
{
    public class frmPIN : Form
    {
        private readonly TextBox txtPin = new TextBox { Name = "txtPin", UseSystemPasswordChar = true, Left = 12, Top = 30, Width = 200 };

        public frmPIN()
        {
            Text = "PIN";
            Width = 240;
            Height = 140;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Button ok = new Button { Name = "btnOk", Text = "OK", DialogResult = DialogResult.OK, Left = 12, Top = 60 };
            Button cancel = new Button { Name = "btnCancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 110, Top = 60 };
            Controls.Add(new Label { Text = "Inserire il PIN della carta", Left = 12, Top = 8, Width = 200 });
            Controls.Add(txtPin);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string PIN
        {
            get { return txtPin.Text; }
        }
    }
}
