/*
 * Checks GetInfo's hardware identifiers against this machine: the MAC address is worked out
 * independently here, while the CPU id and the serial of volume C need only the right hex shape.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetID.operations;
using Xunit;

namespace NetID.Tests
{
	public class GetInfoTests
	{
		[Fact]
		public void HardwareIdsComeFromThisMachine()
		{
			GetInfo gi = new GetInfo();
			NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
				n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0)
				&& n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().UnicastAddresses.Any(u =>
					u.Address.AddressFamily == AddressFamily.InterNetwork || u.Address.AddressFamily == AddressFamily.InterNetworkV6));
			// Example: address bytes 00 1A 2B give "00:1A:2B"; with no running, non-loopback
			// interface that has an IP address, the expected MAC is empty.
			string mac = nic == null ? "" : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
			Assert.Equal(mac, gi.GetMACAddress());
			Assert.Matches("^[0-9A-F]{16}$", gi.GetCPUId());
			Assert.Matches("^[0-9A-F]{8}$", gi.GetVolumeSerial("C"));
		}
	}
}
