/*
 * A modal pick from idlist, which the caller fills and reads after OK. It stays on top and is
 * centred on the screen.
 */
using System.Windows.Forms;

namespace NetID.authentication
{
	/// <summary>
	/// Lets the person pick the identity that keeps new login data.
	/// </summary>
	public class ChooseIdentity : Form
	{
		public ComboBox idlist;
		private Label label1;
		private Button button1;
		private Button button2;

		public ChooseIdentity()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.idlist = new ComboBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "Save the login data in the identity:";
			this.label1.SetBounds(10, 12, 260, 20);
			this.idlist.DropDownStyle = ComboBoxStyle.DropDownList;
			this.idlist.SetBounds(10, 35, 260, 21);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 65, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 65, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 100);
			this.Controls.AddRange(new Control[] { this.label1, this.idlist, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - identity";
		}
	}
}
