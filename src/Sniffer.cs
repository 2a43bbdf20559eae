/*
 * Captures IPv4 packets reaching one local interface through a raw socket and counts UDP packets
 * per public ip:port for the chosen device. Start opens the socket and runs a background reader
 * that passes each packet to Parse and updates the shared counts under sync. Flows snapshots and
 * formats the busiest entries. Stop closes the socket, which ends the reader, and empties the
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GamerRadar
{
	/// <summary>
	/// Watches IPv4 UDP packets with a raw socket, read-only, and counts the public endpoints seen.
	/// Needs administrator rights.
	/// </summary>
	class Sniffer : IDisposable
	{
		/// <summary>
		/// Once this many distinct endpoints are stored, new ones are dropped while known ones keep
		/// counting.
		/// </summary>
		const int Limit = 4000;
		/// <summary>
		/// A Flows reply holds at most this many endpoints.
		/// </summary>
		const int Reply = 300;

		readonly object sync = new object ();
		readonly Dictionary<string, long> counts = new Dictionary<string, long> ();
		Socket socket;

		/// <summary>Starts capturing on the interface that holds the given address; the device is "pc" for inbound traffic, "*" for any other host on the subnet, or one host's address.</summary>
		public void Start (IPAddress local, string device)
		{
			Stop ();
			var s = new Socket (AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
			try {
				s.Bind (new IPEndPoint (local, 0));
				s.SetSocketOption (SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
				// Turns on receive-all, so packets for other hosts and ports also reach this
				// socket.
				s.IOControl (IOControlCode.ReceiveAll, BitConverter.GetBytes (1), new byte[4]);
				s.ReceiveBufferSize = 4 * 1024 * 1024;
			} catch {
				// A failed setup step closes the half-configured socket, and the field stays null
				// from the Stop call.
				s.Close ();
				throw;
			}
			socket = s;
			byte[] address = local.GetAddressBytes ();
			// The thread uses s rather than the field, so closing it in Stop makes Receive throw
			// and the loop return.
			new Thread (() => {
				byte[] buffer = new byte[65536];
				for (;;) {
					int length;
					try {
						length = s.Receive (buffer);
					} catch (SocketException ex) {
						// A packet larger than the buffer is skipped; any other socket error ends
						// the capture silently.
						if (ex.SocketErrorCode == SocketError.MessageSize)
							continue;
						return;
					} catch (ObjectDisposedException) {
						return;
					}
					string peer = Parse (buffer, length, address, device);
					if (peer == null)
						continue;
					lock (sync) {
						long count;
						if (!counts.TryGetValue (peer, out count) && counts.Count >= Limit)
							continue;
						counts[peer] = count + 1;
					}
				}
			}) { IsBackground = true }.Start ();
		}

		/// <summary>Returns ip:port of a game server from a raw IPv4 packet, or null.</summary>
		public static string Parse (byte[] b, int length, byte[] local, string device)
		{
			// 28 bytes is a 20-byte IP header plus the 8-byte UDP header, and protocol byte 9 must
			// be 17 (UDP).
			if (length < 28 || b[0] >> 4 != 4 || b[9] != 17)
				return null;
			// The header length is counted in 32-bit words, so a first byte of 0x45 gives 5 * 4 =
			// 20 bytes.
			int header = (b[0] & 15) * 4;
			if (header < 20 || length < header + 8)
				return null;
			// Fragments with a non-zero offset carry no UDP header, so their port bytes would be
			// payload.
			if (((b[6] & 31) << 8 | b[7]) != 0)
				return null;
			IPAddress source = Address (b, 12);
			IPAddress destination = Address (b, 16);
			int sourcePort = b[header] << 8 | b[header + 1];
			int destinationPort = b[header + 2] << 8 | b[header + 3];
			if (device == "pc") {
				if (!Same (b, 16, local, 4) || !Engine.IsPublic (source))
					return null;
				return source + ":" + sourcePort;
			}
			if (Same (b, 12, local, 4))
				return null;
			if (device == "*") {
				// Matching the first three bytes treats the local /24 as the subnet.
				if (!Same (b, 12, local, 3))
					return null;
			} else if (source.ToString () != device) {
				return null;
			}
			if (!Engine.IsPublic (destination))
				return null;
			return destination + ":" + destinationPort;
		}

		static IPAddress Address (byte[] b, int at)
		{
			return new IPAddress (new[] { b[at], b[at + 1], b[at + 2], b[at + 3] });
		}

		static bool Same (byte[] b, int at, byte[] other, int n)
		{
			for (int i = 0; i < n; i++)
				if (b[at + i] != other[i])
					return false;
			return true;
		}

		public string Flows ()
		{
			List<KeyValuePair<string, long>> list;
			lock (sync)
				list = new List<KeyValuePair<string, long>> (counts);
			// Sorting runs on the copy outside the lock, busiest endpoint first.
			list.Sort ((a, b) => b.Value.CompareTo (a.Value));
			var answer = new StringBuilder ("OK ");
			for (int i = 0; i < list.Count && i < Reply; i++)
				answer.Append (i == 0 ? "" : ",").Append (list[i].Key).Append (':').Append (list[i].Value);
			return answer.ToString ();
		}

		public void Stop ()
		{
			if (socket != null) {
				socket.Close ();
				socket = null;
			}
			lock (sync)
				counts.Clear ();
		}

		public void Dispose ()
		{
			Stop ();
		}
	}
}
