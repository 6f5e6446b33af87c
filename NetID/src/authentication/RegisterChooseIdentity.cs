/*
 * A modal pick of an identity name, with servicename set by the caller. FillOutIdNames needs
 * idmanagement assigned first.
 */
using System.Windows.Forms;
using NetID.identity;

namespace NetID.authentication
{
	/// <summary>
	/// Lets the person pick the identity whose data register at a service.
	/// </summary>
	public class RegisterChooseIdentity : Form
	{
		public IdentityManagement idmanagement;
		public Label servicename;
		public ComboBox idnames;
		private Label label1;
		private Button button1;
		private Button button2;

		public RegisterChooseIdentity()
		{
			InitializeComponent();
		}

		public void FillOutIdNames()
		{
			idnames.Items.Clear();
			string[] names=idmanagement.GetIDNames();
			if(names!=null)
			{
				idnames.Items.AddRange(names);
				// With a name list present, the first name is preselected. A null list leaves the
				// box empty.
				idnames.SelectedIndex=0;
			}
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.servicename = new Label();
			this.idnames = new ComboBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1.Text = "Register at the service with the identity:";
			this.label1.SetBounds(10, 12, 260, 20);
			this.servicename.SetBounds(10, 35, 260, 20);
			this.idnames.DropDownStyle = ComboBoxStyle.DropDownList;
			this.idnames.SetBounds(10, 60, 260, 21);
			this.button1.Text = "OK";
			this.button1.DialogResult = DialogResult.OK;
			this.button1.SetBounds(110, 90, 75, 25);
			this.button2.Text = "Cancel";
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.SetBounds(195, 90, 75, 25);
			this.AcceptButton = this.button1;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(280, 125);
			this.Controls.AddRange(new Control[] { this.label1, this.servicename, this.idnames, this.button1, this.button2 });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "NetID - register";
		}
	}
}
