/*
 * A modal prompt for the master password. Form1_Load reads password.Text after OK. Unlike the
 * other dialogs, it is not top-most.
 */
using System.Windows.Forms;

namespace NetID.security
{
	/// <summary>
	/// Asks the master password that opens the identities.
	/// </summary>
	public class PasswordDialog : Form
	{
		public TextBox password;
		private Label label1;
		private Button button1;
		private Button button2;

		public PasswordDialog()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.password = new TextBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "Master password:";
			this.label1.SetBounds(10, 12, 260, 20);
			this.password.PasswordChar = '*';
			this.password.SetBounds(10, 35, 260, 20);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 65, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 65, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 100);
			this.Controls.AddRange(new Control[] { this.label1, this.password, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "NetID";
		}
	}
}
