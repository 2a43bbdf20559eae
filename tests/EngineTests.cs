/*
 * Checks the engine through its one-line answers, and checks packet reading, address classing and
 * net parsing directly. The packet tests build a small IPv4 and UDP header by hand and pass it to
 * Sniffer with the local address 192.168.1.10. Each expected answer follows from which end of the
 * packet is local, a forwarded client or public. The ping, sizes and block tests run through
 * Pinger and Wfp, not stubs.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace GamerRadar
{
	public class EngineTests
	{
		/// <summary>
		/// Each call makes a fresh engine and disposes it, so no capture or block outlives one
		/// command.
		/// </summary>
		static string Run (string line)
		{
			using (var engine = new Engine ())
				return engine.Run (line);
		}

		[Fact]
		public void PingAnswersATimeForLoopback ()
		{
			Assert.Matches (new Regex ("^OK 127\\.0\\.0\\.1:[0-9]+$"), Run ("ping 127.0.0.1"));
		}

		[Fact]
		public void BadCommandsAnswerErr ()
		{
			Assert.StartsWith ("ERR unknown command", Run ("frobnicate"));
			Assert.Equal ("ERR missing host list", Run ("ping"));
			Assert.Equal ("ERR missing device", Run ("start 127.0.0.1"));
		}

		[Fact]
		public void SizesAnswersTheFourLayouts ()
		{
			Assert.Matches (new Regex ("^OK session=[0-9]+ sublayer=[0-9]+ condition=[0-9]+ filter=[0-9]+$"), Run ("sizes"));
		}

		[Fact]
		public void BlockAndUnblockRunThroughTheFilteringEngine ()
		{
			using (var engine = new Engine ()) {
				// Two nets: a /24 limited to port 3074, and a single host on every port.
				Assert.Equal ("OK", engine.Run ("block pc 203.0.113.0/24:3074,198.51.100.7"));
				Assert.Equal ("OK", engine.Run ("unblock"));
				// "x" fails the prefix's integer parse, so Block throws before the earlier filters
				// are replaced, and Run turns the exception into ERR.
				Assert.StartsWith ("ERR", engine.Run ("block pc 203.0.113.0/x"));
			}
		}

		/// <summary>A UDP packet from port 3000 to port 3074, or another protocol, at the given fragment offset.</summary>
		static byte[] Packet (string source, string destination, int protocol = 17, int fragment = 0)
		{
			// 28 bytes is a 20-byte IPv4 header (0x45: version 4, five 32-bit words) then an
			// 8-byte UDP header; bytes 6 and 7 hold flags and fragment offset, 9 the protocol, 12
			// and 16 the addresses, 20 and 22 the big-endian ports.
			var b = new byte[28];
			b[0] = 0x45;
			b[6] = (byte) (fragment >> 8);
			b[7] = (byte) fragment;
			b[9] = (byte) protocol;
			IPAddress.Parse (source).GetAddressBytes ().CopyTo (b, 12);
			IPAddress.Parse (destination).GetAddressBytes ().CopyTo (b, 16);
			b[20] = 3000 >> 8;
			b[21] = 3000 & 255;
			b[22] = 3074 >> 8;
			b[23] = 3074 & 255;
			return b;
		}

		static string Parse (byte[] packet, string device)
		{
			return Sniffer.Parse (packet, packet.Length, new byte[] { 192, 168, 1, 10 }, device);
		}

		[Fact]
		public void SnifferFindsTheServerOfEachDevice ()
		{
			// For "pc", an incoming packet yields the sender with its source port 3000, and an
			// outgoing one null; for "*" or one client address, packets from other 192.168.1.x
			// hosts yield the destination with port 3074.
			Assert.Equal ("203.0.113.5:3000", Parse (Packet ("203.0.113.5", "192.168.1.10"), "pc"));
			Assert.Null (Parse (Packet ("192.168.1.10", "203.0.113.5"), "pc"));
			Assert.Equal ("203.0.113.5:3074", Parse (Packet ("192.168.1.20", "203.0.113.5"), "*"));
			Assert.Null (Parse (Packet ("192.168.1.10", "203.0.113.5"), "*"));
			Assert.Null (Parse (Packet ("192.168.2.20", "203.0.113.5"), "*"));
			Assert.Equal ("203.0.113.5:3074", Parse (Packet ("192.168.1.20", "203.0.113.5"), "192.168.1.20"));
			Assert.Null (Parse (Packet ("192.168.1.21", "203.0.113.5"), "192.168.1.20"));
		}

		[Fact]
		public void SnifferSkipsFragmentsOtherProtocolsAndPrivateServers ()
		{
			Assert.Null (Parse (Packet ("192.168.1.20", "203.0.113.5", 17, 185), "*"));
			Assert.Null (Parse (Packet ("192.168.1.20", "203.0.113.5", 6), "*"));
			Assert.Null (Parse (Packet ("192.168.1.20", "10.0.0.1"), "*"));
		}

		[Fact]
		public void IsPublicExcludesTheReservedRanges ()
		{
			foreach (var ip in new[] { "0.1.2.3", "10.9.9.9", "100.64.0.1", "100.127.255.255", "127.0.0.1", "169.254.1.1",
				"172.16.0.1", "172.31.255.255", "192.168.0.1", "224.0.0.1", "255.255.255.255" })
				Assert.False (Engine.IsPublic (IPAddress.Parse (ip)), ip);
			foreach (var ip in new[] { "1.1.1.1", "100.63.255.255", "100.128.0.0", "169.253.1.1", "172.15.255.255",
				"172.32.0.0", "192.167.1.1", "203.0.113.5", "223.255.255.255" })
				Assert.True (Engine.IsPublic (IPAddress.Parse (ip)), ip);
		}

		[Fact]
		public void NetParsesAddressPrefixAndPort ()
		{
			var net = Net.Parse ("198.51.100.7");
			// With no prefix or port given, they read as 32 and 0.
			Assert.Equal ("198.51.100.7/32:0", net.Ip + "/" + net.Prefix + ":" + net.Port);
			net = Net.Parse ("203.0.113.0/24");
			Assert.Equal ("203.0.113.0/24:0", net.Ip + "/" + net.Prefix + ":" + net.Port);
			net = Net.Parse ("203.0.113.0/24:3074");
			Assert.Equal ("203.0.113.0/24:3074", net.Ip + "/" + net.Prefix + ":" + net.Port);
		}
	}
}
