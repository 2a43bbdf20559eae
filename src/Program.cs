using System;

namespace GamerRadar
{
	/// <summary>
	/// Answers the controlling program one line per command read from standard input.
	/// </summary>
	static class Program
	{
		static void Main ()
		{
			// Disposing the engine at the end of input closes the capture and removes any block.
			using (var engine = new Engine ()) {
				string line;
				while ((line = Console.ReadLine ()) != null)
					Console.WriteLine (engine.Run (line));
			}
		}
	}
}
