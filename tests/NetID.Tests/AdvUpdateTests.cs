/*
 * Runs NetID's ad and update handling end to end against the WebServices listener, which serves a
 * temporary folder of zipped ads or an update zip. Form1 is started on its own STA thread, and the
 * tests wait until its browser controls and saved ad list show the expected files. State is shared
 * through the test build folder (Bin): adv/, adv/settings.dsc and newver.zip are written and
 * cleared by the tests themselves. One test copies the build to a temporary folder, runs NetID.exe
 * under mono and drives its windows through X11 calls. Another checks that zip entries whose paths
 * climb out of the target folder are not written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using NetID.operations;
using NetID.Stubs;
using Xunit;

namespace NetID.Tests
{
	public class AdvUpdateTests
	{
		static readonly string Bin = BaseDirectory();

		// vstest under Mono gives the test domain a base directory without the trailing slash NetID's paths expect
		static string BaseDirectory()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// BaseDirectory is read again on return instead of returning dir, so Bin is whatever
			// the domain reports after the change; every path below is built by appending to it.
			if (!dir.EndsWith("/"))
				((AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
					.GetValue(AppDomain.CurrentDomain)).ApplicationBase = dir + "/";
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		static string TempDir()
		{
			// The GUID makes each folder unique, and the trailing "/" lets callers append names
			// directly, as in ads + "1.zip".
			string dir = Path.Combine(Path.GetTempPath(), "netid-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Arguments come in pairs, an entry name and then its UTF-8 text, so the array needs an
		/// even count; Zip(p, "start.htm", "&lt;html&gt;ad one&lt;/html&gt;") writes one entry.
		/// </summary>
		static void Zip(string path, params string[] nameThenText)
		{
			using (ZipOutputStream z = new ZipOutputStream(File.Create(path)))
				for (int i = 0; i < nameThenText.Length; i += 2)
				{
					z.PutNextEntry(new ZipEntry(nameThenText[i]));
					byte[] b = Encoding.UTF8.GetBytes(nameThenText[i + 1]);
					z.Write(b, 0, b.Length);
				}
		}

		// starts NetID as the program does (Form1.StartNetID on its own UI thread) and waits for its window
		static Form1 Start(out Thread ui)
		{
			Form1 form = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			ui = new Thread(delegate ()
			{
				form = new Form1();
				form.StartNetID("advupdate-pass");
				// Shown is hooked after StartNetID and before Application.Run, so the event fires
				// once Run first shows the window. The caller gets form only after that, or the
				// assertion fails after 20 s.
				form.Shown += delegate { shown.Set(); };
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.True(shown.WaitOne(20000));
			return form;
		}

		[Fact]
		public void AdsAreFetchedUnpackedAndShown()
		{
			File.Delete(Bin + "newver.zip");
			new AdvOperation().SaveAdvList(); // no stored ads
			foreach (string id in new[] { "1", "2" })
				if (Directory.Exists(Bin + "adv/" + id)) Directory.Delete(Bin + "adv/" + id, true);
			string ads = TempDir();
			Zip(ads + "1.zip", "start.htm", "<html>ad one</html>");
			Zip(ads + "2.zip", "start.htm", "<html>ad two</html>");
			WebServices.Start(ads);
			Form1 form = null;
			Thread ui = null;
			try
			{
				form = Start(out ui);
				// The expected addresses keep the backslashes NetID puts after Bin, while the file
				// checks below use "/".
				string url1 = Bin + "adv\\1\\start.htm", url2 = Bin + "adv\\2\\start.htm";
				// the ads are shown first, then their list is saved
				AdvOperation saved = new AdvOperation();
				// The loop polls for up to 100 passes of 200 ms (20 s) and reloads the saved list
				// on each pass. It stops once both browsers and both saved URLs match, and the
				// assertions after it then report which one did not.
				for (int i = 0; i < 100 && (form.axWebBrowser1.LocationURL != url2 || form.idmanagement._NotifyWindow.axWebBrowser1.LocationURL != url1
					|| saved.GetAdvUrl(1) != url1 || saved.GetAdvUrl(2) != url2); i++, saved.LoadAdvList()) Thread.Sleep(200);
				Assert.Equal(url1, form.idmanagement._NotifyWindow.axWebBrowser1.LocationURL);
				Assert.Equal(url2, form.axWebBrowser1.LocationURL);
				Assert.Equal("<html>ad two</html>", File.ReadAllText(Bin + "adv/2/start.htm"));
				Assert.Equal(url1, saved.GetAdvUrl(1));
				Assert.Equal(url2, saved.GetAdvUrl(2));
			}
			finally
			{
				// The window is closed first so that Application.Run returns and the UI thread can
				// be joined within 10 s. Stopping the listener frees port 8090 for the next Start.
				if (form != null) IdentityTests.Run(form, form.MyClose);
				if (ui != null) ui.Join(10000);
				WebServices.Stop();
				Directory.Delete(ads, true);
			}
		}

		[Fact]
		public void StoredAdsInTheirPeriodAreShownOnTheNextStart()
		{
			foreach (string id in new[] { "1", "2" })
			{
				Directory.CreateDirectory(Bin + "adv/" + id);
				File.WriteAllText(Bin + "adv/" + id + "/start.htm", "<html>ad " + id + "</html>");
			}
			// no web service answers: only the stored ads; ad 2 then began 60 days ago, past its 30 days
			try
			{
				// Ad 1 always began 1 day ago. On the pass where ad 2 began 1 day ago it is inside
				// its 30 days and must be shown. At 60 days it is expired, so the main browser is
				// never navigated and its LocationURL stays null.
				foreach (int ad2DaysAgo in new[] { 1, 60 })
				{
					AdvNum list = new AdvNum { num = 2, events = new[] {
						new Advertise { FieldId = 1, StartingTime = DateTime.Now.AddDays(-1), period = 30 },
						new Advertise { FieldId = 2, StartingTime = DateTime.Now.AddDays(-ad2DaysAgo), period = 30 } } };
					using (StreamWriter w = new StreamWriter(Bin + "adv/settings.dsc"))
						new XmlSerializer(typeof(AdvNum)).Serialize(w, list);
					Thread ui;
					Form1 form = Start(out ui);
					try
					{
						// These checks are made straight after Shown without polling, so stored
						// ads must already be shown when the window appears.
						Assert.Equal(Bin + "adv\\1\\start.htm", form.idmanagement._NotifyWindow.axWebBrowser1.LocationURL);
						Assert.Equal(ad2DaysAgo == 1 ? Bin + "adv\\2\\start.htm" : null, form.axWebBrowser1.LocationURL);
					}
					finally
					{
						IdentityTests.Run(form, form.MyClose);
						ui.Join(10000);
					}
				}
			}
			finally
			{
				new AdvOperation().SaveAdvList();
			}
		}

		[Fact]
		public void ZipEntryLeadingOutsideIsSkipped()
		{
			string dir = TempDir();
			// The target a/b/out is two levels deep, so "../evil.txt" would land in a/b and
			// "sub/../../evil2.txt" in a/b as well. Both escapes therefore stay inside dir, where
			// the recursive search would find them.
			Zip(dir + "evil.zip", "../evil.txt", "evil", "sub/../../evil2.txt", "evil", "ok/good.txt", "good");
			new ModulesOperation().extractAllFromZipFile(dir + "evil.zip", dir + "a/b/out", true, true);
			Assert.Equal("good", File.ReadAllText(dir + "a/b/out/ok/good.txt"));
			Assert.Empty(Directory.GetFiles(dir, "*evil*.txt", SearchOption.AllDirectories));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void UpdateIsDownloadedOnlyWhenOffered()
		{
			File.Delete(Bin + "newver.zip");
			string folder = TempDir();
			WebServices.Start(folder);
			try
			{
				// No newver.zip is in the served folder for the first call, so none may appear in
				// Bin. The second call must copy the zip byte for byte.
				new netidupdate().GetUpdate();
				Assert.False(File.Exists(Bin + "newver.zip"));
				Zip(folder + "newver.zip", "update.txt", "new");
				new netidupdate().GetUpdate();
				Assert.Equal(File.ReadAllBytes(folder + "newver.zip"), File.ReadAllBytes(Bin + "newver.zip"));
			}
			finally
			{
				WebServices.Stop();
				File.Delete(Bin + "newver.zip");
				Directory.Delete(folder, true);
			}
		}

		static int[] NetIDsIn(string dir)
		{
			// A process matches when its /proc command line contains dir + "NetID.exe". Processes
			// that end or cannot be read during the scan fall into the catch and count as no
			// match.
			return Process.GetProcesses().Select(p => p.Id).Where(id =>
			{
				try { return File.ReadAllText("/proc/" + id + "/cmdline").Contains(dir + "NetID.exe"); }
				catch { return false; }
			}).ToArray();
		}

		[Fact]
		public void UpdateIsAppliedOnNextStartAndNetIDStartsAgain()
		{
			string dir = TempDir();
			Directory.CreateDirectory(dir + "adv");
			// Working on a copy lets the update overwrite files without touching the test build.
			foreach (string f in Directory.GetFiles(Bin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
				File.Copy(f, dir + Path.GetFileName(f));
			File.Copy(Bin + "adv/settings.dsc", dir + "adv/settings.dsc");
			File.WriteAllText(dir + "update.txt", "old");
			// docs/notes.txt checks that entries in subfolders are unpacked, and update.txt checks
			// that "old" is replaced by "new".
			Zip(dir + "newver.zip", "update.txt", "new", "docs/notes.txt", "notes");
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + dir + "NetID.exe\"");
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			// The display is opened before NetID starts, so the test fails early when no X server
			// is reachable; Xlib returns a null pointer in that case.
			IntPtr x = X11.XOpenDisplay(IntPtr.Zero);
			Assert.NotEqual(IntPtr.Zero, x);
			Process netid = Process.Start(psi);
			try
			{
				// the master password, then a click on OK in the Update dialog, until the update is unpacked
				for (int i = 0; i < 30 && File.Exists(dir + "newver.zip"); i++)
				{
					Thread.Sleep(1500);
					IntPtr update = X11.Find(x, X11.XDefaultRootWindow(x), "NetID - update");
					if (update == IntPtr.Zero) X11.Type(x, "pw\n");
					else X11.Click(x, X11.Find(x, update, "OK"));
				}
				Assert.True(netid.WaitForExit(15000));
				Assert.False(File.Exists(dir + "newver.zip"));
				Assert.Equal("new", File.ReadAllText(dir + "update.txt"));
				Assert.Equal("notes", File.ReadAllText(dir + "docs/notes.txt"));
				// After the old process exits, waits up to 50 × 200 ms (10 s) for a new NetID.exe
				// from dir, which shows that it restarted.
				for (int i = 0; i < 50 && NetIDsIn(dir).Length == 0; i++) Thread.Sleep(200);
				Assert.NotEmpty(NetIDsIn(dir));
			}
			finally
			{
				X11.XCloseDisplay(x);
				if (!netid.HasExited) netid.Kill();
				// A restarted copy is a separate process, so it is found and killed by its command
				// line.
				foreach (int id in NetIDsIn(dir)) Process.GetProcessById(id).Kill();
				Thread.Sleep(500);
				Directory.Delete(dir, true);
			}
		}
	}
}
