// Replacement for the Steamworks client library (namespace Steamworks): own minimal code written from the game's calls.
// A stand-in for the Steam client that talks to no service: it only writes what the game asks of it to the console.
using System;

namespace Steamworks
{
	public static class Steam
	{
		public static readonly SteamLeaderboards Leaderboards = new SteamLeaderboards();

		/// <summary>Called every frame by the game to pump client callbacks; there are none here.</summary>
		public static void Update()
		{
		}
	}

	public class SteamLeaderboards
	{
		public void UpdateScore(string leaderboard, double score, bool forceUpdate)
		{
			Console.WriteLine("Steam stand-in: leaderboard " + leaderboard + " score " + score + (forceUpdate ? " (forced)" : ""));
		}
	}
}
