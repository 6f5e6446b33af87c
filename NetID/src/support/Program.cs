using System;
using System.Windows.Forms;

namespace NetID.support
{
	/// <summary>
	/// The start of NetID: runs the main window, which asks the master password.
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}
	}
}
