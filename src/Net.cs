using System;
using System.Net;

namespace GamerRadar
{
	/// <summary>
	/// An IPv4 network, optionally limited to one UDP port, as Wfp blocks it.
	/// </summary>
	class Net
	{
		public IPAddress Ip;
		public int Prefix = 32;
		/// <summary>Port 0 means every port and protocol.</summary>
		public int Port;

		/// <summary>Reads ADDRESS[/PREFIX][:PORT]; the prefix is 32 and the port 0 where they are left out.</summary>
		public static Net Parse (string text)
		{
			var net = new Net ();
			int colon = text.IndexOf (':');
			if (colon >= 0) {
				net.Port = ushort.Parse (text.Substring (colon + 1));
				text = text.Substring (0, colon);
			}
			int slash = text.IndexOf ('/');
			if (slash >= 0) {
				net.Prefix = int.Parse (text.Substring (slash + 1));
				if (net.Prefix < 0 || net.Prefix > 32)
					throw new FormatException ("prefix " + net.Prefix + " is not 0 to 32");
				text = text.Substring (0, slash);
			}
			net.Ip = IPAddress.Parse (text);
			return net;
		}
	}
}
