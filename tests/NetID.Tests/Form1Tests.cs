/*
 * Checks Form1's start: an identity saved under a master password must show in the tree view, with
 * its service type beneath it and the service and login beneath that, once the form's password
 * dialog gets that password.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NetID.identity;
using NetID.security;
using Xunit;

namespace NetID.Tests
{
	public class Form1Tests
	{
		[Fact]
		public void StartAsksThePasswordAndListsTheIdentitiesItOpens()
		{
			IdentityManagement idm = IdentityTests.NewManagement();
			idm.EnterPassword(Encoding.UTF8.GetBytes("formpw"));
			IdentityTests.NewIdentity(idm, "formtest");
			// Stopping the first management ends its notify window's thread before Form1 starts
			// making windows of its own.
			IdentityTests.Stop(idm);

			Form1 form = new Form1();
			ManualResetEvent shown = new ManualResetEvent(false);
			form.Shown += delegate { shown.Set(); };
			Thread ui = new Thread(delegate () { Application.Run(form); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			// Answer polls the open forms until a visible password dialog appears, so it can run
			// as soon as the UI thread has started.
			ListenerTests.Answer<PasswordDialog>(dlg => dlg.password.Text = "formpw");
			try
			{
				Assert.True(shown.WaitOne(30000));
				TreeNode id = null;
				IdentityTests.Run(form, delegate { id = form.treeView1.Nodes.Cast<TreeNode>().Single(n => n.Text == "formtest"); });
				Assert.Equal("WWW", id.Nodes[0].Text);
				Assert.Equal("mail.example - anna", id.Nodes[0].Nodes[0].Text);
			}
			finally
			{
				IdentityTests.Run(form, form.MyClose);
				Assert.True(ui.Join(10000));
			}
		}
	}
}
