/*
 * A fixed top-most OK/Cancel prompt. The caller acts on the DialogResult.
 */
using System.Windows.Forms;

namespace NetID.operations
{
	/// <summary>
	/// Offers the downloaded new version of NetID.
	/// </summary>
	public class Update : Form
	{
		private Label label1;
		private Button button1;
		private Button button2;

		public Update()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "A new version of NetID is ready. Install it now? NetID will restart.";
			this.label1.SetBounds(10, 12, 260, 45);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 65, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 65, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 100);
			this.Controls.AddRange(new Control[] { this.label1, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - update";
		}
	}
}
