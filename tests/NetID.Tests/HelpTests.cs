/*
 * Round-trips a two-entry help table of contents through XmlSerializer and checks that each entry
 * comes back with all five of its fields, so every one of them must stay serializable.
 */
using System.IO;
using System.Xml.Serialization;
using Help;
using Xunit;

namespace NetID.Tests
{
	public class HelpTests
	{
		[Fact]
		public void TableOfContentsKeepsEveryFieldThroughXmlSerializer()
		{
			HelpStorage toc = new HelpStorage();
			toc.storage = new HelpEntry[2];
			for (int i = 0; i < 2; i++)
			{
				toc.storage[i] = new HelpEntry();
				toc.storage[i].id = "id" + i; toc.storage[i].parent = "p" + i; toc.storage[i].Text = "text" + i;
				toc.storage[i].Index = "index" + i; toc.storage[i].File = "file" + i + ".htm";
			}
			XmlSerializer ser = new XmlSerializer(typeof(HelpStorage));
			StringWriter w = new StringWriter();
			ser.Serialize(w, toc);
			HelpStorage back = (HelpStorage)ser.Deserialize(new StringReader(w.ToString()));
			Assert.Equal(2, back.storage.Length);
			for (int i = 0; i < 2; i++)
			{
				HelpEntry e = back.storage[i];
				// The five fields are compared as one ordered array per entry, so a lost or
				// swapped field fails for that entry's index.
				Assert.Equal(new[] { "id" + i, "p" + i, "text" + i, "index" + i, "file" + i + ".htm" }, new[] { e.id, e.parent, e.Text, e.Index, e.File });
			}
		}
	}
}
