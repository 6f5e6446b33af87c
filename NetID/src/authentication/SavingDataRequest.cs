/*
 * A modal question about saving login data. The caller sets servicename and reads checkBox1
 * together with the dialog result.
 */
using System.Windows.Forms;

namespace NetID.authentication
{
	/// <summary>
	/// Asks whether the login data sent for a service are to be saved.
	/// </summary>
	public class SavingDataRequest : Form
	{
		public Label servicename;
		public CheckBox checkBox1;
		private Label label1;
		private Button button1;
		private Button button2;

		public SavingDataRequest()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.servicename = new Label();
			this.checkBox1 = new CheckBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "Save the login data of the service?";
			this.label1.SetBounds(10, 12, 260, 20);
			this.servicename.SetBounds(10, 35, 260, 20);
			this.checkBox1.Text = "Don't ask again";
			this.checkBox1.SetBounds(10, 60, 260, 20);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 90, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 90, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 125);
			this.Controls.AddRange(new Control[] { this.label1, this.servicename, this.checkBox1, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - save login data";
		}
	}
}
