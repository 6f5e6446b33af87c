/*
 * A top-most modal grid showing proptable. The caller adds rows to proptable and sets it as
 * propertyGrid1.SelectedObject before ShowDialog.
 */
using System.Windows.Forms;
using Flobbster.Windows.Forms;

namespace NetID.authentication
{
	/// <summary>
	/// Shows the fields of a registration (or of a new identity) in a grid the person edits
	/// and accepts.
	/// </summary>
	public class RegisterAcceptFields : Form
	{
		public PropertyTable proptable;
		public PropertyGrid propertyGrid1;
		private Button button1;
		private Button button2;

		public RegisterAcceptFields()
		{
			// proptable exists from construction on, so callers can add rows right away.
			proptable=new PropertyTable();
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.propertyGrid1 = new PropertyGrid();
			this.button1 = new Button();
			this.button2 = new Button();
			this.propertyGrid1.SetBounds(10, 10, 360, 300);
			this.propertyGrid1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.propertyGrid1.ToolbarVisible = false;
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(210, 320, 75, 25);
			this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(295, 320, 75, 25);
			this.button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(380, 355);
			this.Controls.AddRange(new Control[] { this.propertyGrid1, this.button1, this.button2 });
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - accept the fields";
		}
	}
}
