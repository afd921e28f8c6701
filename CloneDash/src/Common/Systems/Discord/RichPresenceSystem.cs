/*
 * Shows what the player is doing as Discord rich presence. The client connects in the background;
 * with no Discord running it says so once, stops, and the game goes on.
 */
namespace CloneDash.Common.Systems.Discord;

using DiscordRPC;

public struct RichPresenceState
{
	public string Details;
	public string State;
}

public static class RichPresenceSystem
{
	/// <summary>The game's Discord application ID.</summary>
	private const string ApplicationID = "0";

	private static DiscordRpcClient? client;
	/// <summary>Set once the client found no Discord to talk to; it isn't tried again.</summary>
	private static bool unavailable;

	public static void SetPresence(in RichPresenceState state)
	{
		if (unavailable)
			return;
		try
		{
			if (client == null)
			{
				// The client's own connection attempts are many; one line tells of their failure.
				client = new DiscordRpcClient(ApplicationID) { Logger = new NucleusDiscordLogger { Level = DiscordRPC.Logging.LogLevel.None } };
				client.OnConnectionFailed += (_, _) => {
					unavailable = true;
					Nucleus.Logs.Warn("No Discord to show rich presence in.");
					client.Dispose();
				};
				client.Initialize();
			}
			client.SetPresence(new RichPresence { Details = state.Details, State = state.State });
		}
		catch (Exception ex)
		{
			Nucleus.Logs.Warn($"Rich presence is unavailable: {ex.Message}");
		}
	}
}
