using System;

namespace Fenrovex
{
	/// <summary>
	/// The library's log: each call writes one line to the console with its level.
	/// </summary>
	public static class FenrovexLibLogger
	{
		public static void Debug(string message)
		{
			Console.WriteLine($"[Debug] {message}");
		}

		public static void Critical(Exception e)
		{
			Console.WriteLine($"[Critical] {e}");
		}
	}
}
