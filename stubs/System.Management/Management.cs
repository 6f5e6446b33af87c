// Stand-in for the WMI classes of System.Management (Mono's assembly throws NotImplementedException):
// answers the three queries NetID makes from this machine (network interfaces, /proc/cpuinfo, machine id).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace System.Management
{
	public class PropertyData
	{
		public object Value { get; set; }
	}

	public class ManagementObject : IDisposable
	{
		readonly string path;
		public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

		public ManagementObject(string path) { this.path = path; }

		internal ManagementObject(params object[] nameValues)
		{
			for (int i = 0; i < nameValues.Length; i += 2) Properties[(string)nameValues[i]] = new PropertyData { Value = nameValues[i + 1] };
		}

		/// <summary>
		/// An unknown name throws KeyNotFoundException here; System.Management throws
		/// ManagementException.
		/// </summary>
		public object this[string name] { get { return Properties[name].Value; } }

		/// <summary>
		/// Only Win32_LogicalDisk paths work and only VolumeSerialNumber is set, taken from the
		/// machine id rather than the disk as WMI does; other paths throw NotSupportedException.
		/// </summary>
		public void Get()
		{
			// Every drive letter maps to the root file system here; its serial comes from the machine id.
			if (!path.StartsWith("win32_logicaldisk.", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException(path);
			string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : File.ReadAllText("/var/lib/dbus/machine-id");
			Properties["VolumeSerialNumber"] = new PropertyData { Value = id.Trim().Substring(0, 8).ToUpperInvariant() };
		}

		public void Dispose() { Properties.Clear(); }
	}

	public class ManagementObjectCollection : IEnumerable
	{
		internal readonly List<ManagementObject> items = new List<ManagementObject>();
		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}

	public class ManagementClass
	{
		readonly string path;
		public ManagementClass(string path) { this.path = path; }

		/// <summary>
		/// Any class but these two throws NotSupportedException instead of being queried.
		/// </summary>
		public ManagementObjectCollection GetInstances()
		{
			var result = new ManagementObjectCollection();
			if (path.Equals("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
			{
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
				{
					byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
					if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || mac.Length == 0 || mac.All(b => b == 0)) continue;
					bool ipEnabled = ni.OperationalStatus == OperationalStatus.Up && ni.GetIPProperties().UnicastAddresses.Any(
						u => u.Address.AddressFamily == AddressFamily.InterNetwork || u.Address.AddressFamily == AddressFamily.InterNetworkV6);
					result.items.Add(new ManagementObject("IPEnabled", ipEnabled, "MacAddress", string.Join(":", mac.Select(b => b.ToString("X2")))));
				}
			}
			else if (path.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
			{
				// One object per processor block of /proc/cpuinfo; the id is a hash of its cpuid-based fields.
				foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
				{
					string key = string.Join("\n", block.Split('\n').Where(l => new[] { "vendor_id", "cpu family", "model", "stepping", "flags" }.Contains(l.Split(':')[0].Trim())));
					if (key.Length == 0) continue;
					byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
					result.items.Add(new ManagementObject("ProcessorId", BitConverter.ToString(hash, 0, 8).Replace("-", "")));
				}
			}
			else throw new NotSupportedException(path);
			return result;
		}
	}
}
