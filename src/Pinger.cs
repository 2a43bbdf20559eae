using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;

namespace GamerRadar
{
	/// <summary>
	/// Pings hosts in parallel and reports the shortest of three simple echo requests each, in ms.
	/// </summary>
	static class Pinger
	{
		const int Tries = 3;
		const int Timeout = 1200;
		/// <summary>
		/// Hosts past the first 200 are not pinged and get no entry in the result.
		/// </summary>
		const int Max = 200;

		/// <summary>Returns the round trip time for each host, or -1 for a host that never answered.</summary>
		public static Dictionary<string, int> Measure (List<string> ips)
		{
			var result = new Dictionary<string, int> ();
			var threads = new List<Thread> ();
			foreach (var ip in ips.Count > Max ? ips.GetRange (0, Max) : ips) {
				// Runs one thread per host with a 128 KB stack. All hosts run at once, so at worst
				// a call takes three timeouts, about 3.6 s.
				var thread = new Thread (() => {
					int best = -1;
					using (var ping = new Ping ()) {
						for (int attempt = 0; attempt < Tries; attempt++) {
							try {
								PingReply reply = ping.Send (ip, Timeout);
								// Timeouts and other failed statuses leave best unchanged.
								if (reply.Status == IPStatus.Success && (best < 0 || reply.RoundtripTime < best))
									best = (int) reply.RoundtripTime;
							} catch (PingException) {
							}
						}
					}
					// The dictionary is shared by all threads. A host listed twice keeps whichever
					// result is written last.
					lock (result)
						result[ip] = best;
				}, 131072);
				thread.IsBackground = true;
				threads.Add (thread);
				thread.Start ();
			}
			foreach (var thread in threads)
				thread.Join ();
			return result;
		}
	}
}
