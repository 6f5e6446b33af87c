// Stand-in for the ad web service (adservice: CheckError, CheckAdv) and the update web service
// (NetIDUpdater: CheckUpdateAvailable, GetUpdate): plain SOAP 1.1 over HttpListener on 127.0.0.1,
// answering from a folder: <fieldid>.zip is an ad, newver.zip is the new version of NetID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace NetID.Stubs
{
	public static class WebServices
	{
		const string AdNs = "http://adservice.example/clip/adservice";
		const string UpdateNs = "http://netidupdater.example/update";
		const int PeriodDays = 30;
		static HttpListener listener;
		static string folder;
		// per card id: the newest ad zip time it was last sent, so CheckError can tell it to refresh
		static readonly Dictionary<string, DateTime> served = new Dictionary<string, DateTime>();

		static void Main(string[] args)
		{
			Start(args.Length > 0 ? args[0] : ".");
			Console.WriteLine("Ad and update web services on http://127.0.0.1:8090/ from " + folder);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(string adFolder)
		{
			folder = Path.GetFullPath(adFolder);
			lock (served) served.Clear();
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:8090/");
			listener.Start();
			HttpListener l = listener;
			Thread t = new Thread(delegate () { Serve(l); });
			t.IsBackground = true;
			t.Start();
		}

		public static void Stop()
		{
			if (listener != null) listener.Close();
			listener = null;
		}

		static void Serve(HttpListener l)
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = l.GetContext(); }
				catch { return; }
				try { Answer(ctx); }
				catch (Exception e) { Console.Error.WriteLine(e); try { ctx.Response.StatusCode = 500; } catch { } }
				ctx.Response.Close();
			}
		}

		static void Answer(HttpListenerContext ctx)
		{
			XmlDocument req = new XmlDocument();
			req.Load(ctx.Request.InputStream);
			XmlNode call = req.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
			while (call.NodeType != XmlNodeType.Element) call = call.NextSibling;
			string method = call.LocalName, action = call.NamespaceURI + "/" + method;
			string update = Path.Combine(folder, "newver.zip");

			StringBuilder sb = new StringBuilder();
			XmlWriterSettings ws = new XmlWriterSettings();
			ws.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(sb, ws))
			{
				w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
				w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
				w.WriteStartElement(method + "Response", call.NamespaceURI);
				if (action != UpdateNs + "/GetUpdate" || File.Exists(update)) // no GetUpdateResult: null
					w.WriteStartElement(method + "Result", call.NamespaceURI);
				if (action == AdNs + "/CheckError")
					w.WriteString(XmlConvert.ToString(CheckError(Arg(call, "id"))));
				else if (action == AdNs + "/CheckAdv")
					CheckAdv(w, Arg(call, "cardid"));
				else if (action == UpdateNs + "/CheckUpdateAvailable")
					w.WriteString(XmlConvert.ToString(File.Exists(update)));
				else if (action == UpdateNs + "/GetUpdate" && File.Exists(update))
				{
					byte[] data = File.ReadAllBytes(update);
					w.WriteBase64(data, 0, data.Length);
				}
				else if (action != UpdateNs + "/GetUpdate")
					throw new InvalidOperationException("unknown call " + action);
				w.WriteEndDocument();
			}
			byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
		}

		static string Arg(XmlNode call, string name)
		{
			foreach (XmlNode n in call.ChildNodes)
				if (n.LocalName == name) return n.InnerText;
			return "";
		}

		static List<FileInfo> Ads()
		{
			List<FileInfo> ads = new List<FileInfo>();
			int id;
			foreach (FileInfo f in new DirectoryInfo(folder).GetFiles("*.zip"))
				if (int.TryParse(Path.GetFileNameWithoutExtension(f.Name), out id)) ads.Add(f);
			return ads;
		}

		// true (refresh the ads now) when this card has not yet been sent the newest ad zip
		static bool CheckError(string id)
		{
			DateTime last;
			lock (served)
				if (!served.TryGetValue(id, out last)) return true;
			foreach (FileInfo f in Ads())
				if (f.LastWriteTimeUtc > last) return true;
			return false;
		}

		// every ad zip: starts when the zip was written, runs for PeriodDays
		static void CheckAdv(XmlWriter w, string cardid)
		{
			DateTime newest = DateTime.MinValue;
			foreach (FileInfo f in Ads())
			{
				byte[] data = File.ReadAllBytes(f.FullName);
				w.WriteStartElement("AdvStorage", AdNs);
				w.WriteElementString("fieldid", AdNs, Path.GetFileNameWithoutExtension(f.Name));
				w.WriteElementString("filesize", AdNs, data.Length.ToString());
				w.WriteStartElement("data", AdNs);
				w.WriteBase64(data, 0, data.Length);
				w.WriteEndElement();
				w.WriteElementString("startingtime", AdNs, XmlConvert.ToString(f.LastWriteTime, XmlDateTimeSerializationMode.Local));
				w.WriteElementString("period", AdNs, PeriodDays.ToString());
				w.WriteEndElement();
				if (f.LastWriteTimeUtc > newest) newest = f.LastWriteTimeUtc;
			}
			lock (served) served[cardid] = newest;
		}
	}
}
