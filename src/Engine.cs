using System;
using System.Collections.Generic;
using System.Net;

namespace GamerRadar
{
	/// <summary>
	/// Runs the controlling program's commands on one Sniffer and one Wfp, answering "OK …" or
	/// "ERR …" on one line.
	/// </summary>
	class Engine : IDisposable
	{
		readonly Sniffer sniffer = new Sniffer ();
		readonly Wfp wfp = new Wfp ();

		public string Run (string line)
		{
			try {
				string[] words = line.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				switch (words.Length == 0 ? "" : words[0]) {
				case "start":
					sniffer.Start (IPAddress.Parse (Word (words, 1, "address")), Word (words, 2, "device"));
					return "OK";
				case "flows":
					return sniffer.Flows ();
				case "stop":
					sniffer.Stop ();
					return "OK";
				case "ping":
					return Ping (List (Word (words, 1, "host list")));
				case "block":
					Block (Word (words, 1, "device"), List (words.Length > 2 ? words[2] : ""));
					return "OK";
				case "unblock":
					wfp.Clear ();
					return "OK";
				case "sizes":
					return "OK " + Wfp.Sizes ();
				default:
					throw new Exception ("unknown command '" + line.Trim () + "'");
				}
			} catch (Exception ex) {
				return "ERR " + ex.Message.Replace ('\r', ' ').Replace ('\n', ' ');
			}
		}

		static string Word (string[] words, int index, string name)
		{
			if (index >= words.Length)
				throw new ArgumentException ("missing " + name);
			return words[index];
		}

		static List<string> List (string text)
		{
			return new List<string> (text.Split (new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		}

		static string Ping (List<string> hosts)
		{
			Dictionary<string, int> times = Pinger.Measure (hosts);
			var answer = new List<string> ();
			// Hosts that Pinger left out get no entry.
			foreach (var host in hosts) {
				int ms;
				if (times.TryGetValue (host, out ms))
					answer.Add (host + ":" + ms);
			}
			return "OK " + string.Join (",", answer);
		}

		/// <summary>Blocks for "pc" this machine's own traffic, for "*" every forwarded client, or else the one client at that address.</summary>
		void Block (string device, List<string> items)
		{
			// Every net is read before the earlier block is replaced, so a bad one changes nothing.
			var nets = new List<Net> ();
			foreach (var item in items)
				nets.Add (Net.Parse (item));
			if (device == "pc")
				wfp.Block (nets);
			else
				wfp.BlockForward (device == "*" ? null : IPAddress.Parse (device), nets);
		}

		/// <summary>False for this-network, private, shared, loopback, link-local, multicast and reserved IPv4 addresses.</summary>
		public static bool IsPublic (IPAddress ip)
		{
			byte[] b = ip.GetAddressBytes ();
			return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
				|| b[0] == 100 && (b[1] & 0xC0) == 64
				|| b[0] == 169 && b[1] == 254
				|| b[0] == 172 && (b[1] & 0xF0) == 16
				|| b[0] == 192 && b[1] == 168);
		}

		public void Dispose ()
		{
			sniffer.Dispose ();
			wfp.Dispose ();
		}
	}
}
