using System;
using System.Collections;
using System.Windows.Forms;
using NetID.identity;

namespace NetID.listener
{
	/// <summary>
	/// Lists the services waiting for a login; the person picks requests and sends them.
	/// Shows ad 1 in its browser area.
	/// </summary>
	public class NotifyWindow : Form
	{
		public IdentityManagement host;
		public ListView listView1;
		public PictureBox pictureBox1;
		public AxSHDocVw.AxWebBrowser axWebBrowser1;
		private Panel panel1;
		private Button button1;

		public NotifyWindow()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.listView1 = new ListView();
			this.panel1 = new Panel();
			this.pictureBox1 = new PictureBox();
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			this.button1 = new Button();
			this.listView1.View = View.List;
			this.listView1.SetBounds(5, 5, 200, 120);
			this.panel1.SetBounds(5, 130, 200, 40);
			this.panel1.Controls.AddRange(new Control[] { this.pictureBox1, this.axWebBrowser1 });
			this.pictureBox1.Dock = DockStyle.Fill;
			this.axWebBrowser1.Visible = false;
			this.button1.Text = "Send login";
			this.button1.SetBounds(5, 175, 200, 25);
			this.button1.Click += new EventHandler(this.button1_Click);
			this.ClientSize = new System.Drawing.Size(210, 205);
			this.Controls.AddRange(new Control[] { this.listView1, this.panel1, this.button1 });
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.Opacity = 0;
			this.StartPosition = FormStartPosition.Manual;
			this.Location = new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Right - 220, Screen.PrimaryScreen.WorkingArea.Bottom - 240);
			this.Text = "NetID";
			this.Shown += new EventHandler(this.NotifyWindow_Shown);
		}

		/// <summary>
		/// Under Mono ShowDialog disables every other window of the program; the notify window runs
		/// its own loop on its own thread and leaves them usable, as where modality is per thread.
		/// </summary>
		private void NotifyWindow_Shown(object sender, EventArgs e)
		{
			lock(Application.OpenForms) // the lock under which Mono adds and removes the forms of every thread
			foreach(Form form in Application.OpenForms)
			{
				if(form!=this && form.IsHandleCreated) form.BeginInvoke(new MethodInvoker(delegate { form.Enabled=true; }));
			}
		}

		private void button1_Click(object sender, EventArgs e)
		{
			ArrayList list=new ArrayList();
			foreach(ListViewItem item in listView1.SelectedItems)
			{
				list.Add(item.Tag);
			}
			if(list.Count>0)
			{
				host.SendLoginData((ListenerThread[])list.ToArray(typeof(ListenerThread)),"login");
			}
		}
	}
}
