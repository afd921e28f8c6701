/*
 * Shows what the player is doing as Discord rich presence. The client connects in the background;
 * with no Discord running it logs through NucleusDiscordLogger and the game goes on.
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

	public static void SetPresence(in RichPresenceState state)
	{
		try
		{
			if (client == null)
			{
				client = new DiscordRpcClient(ApplicationID) { Logger = new NucleusDiscordLogger() };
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
