/*
 * A modal pick of one stored login. The caller fills comboBox1 and reads the selection after OK.
 */
using System.Windows.Forms;

namespace NetID.listener
{
	/// <summary>
	/// Lets the person pick one of several logins stored for a service.
	/// </summary>
	public class ChooseLoginType : Form
	{
		public ComboBox comboBox1;
		private Label label1;
		private Button button1;
		private Button button2;

		public ChooseLoginType()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.comboBox1 = new ComboBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "Choose the login:";
			this.label1.SetBounds(10, 12, 260, 20);
			this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBox1.SetBounds(10, 35, 260, 21);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 65, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 65, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 100);
			this.Controls.AddRange(new Control[] { this.label1, this.comboBox1, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - login";
		}
	}
}
