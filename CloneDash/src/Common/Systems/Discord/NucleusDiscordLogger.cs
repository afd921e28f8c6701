/*
 * Adapts DiscordRPC logging to the game's Logs, passing on errors, info and warnings only when
 * Level is at or below that message's level by enum value. Trace messages are always dropped.
 */
namespace CloneDash.Common.Systems.Discord;

using DiscordRPC.Logging;

using Nucleus;

internal class NucleusDiscordLogger : ILogger
{
	public LogLevel Level { get; set; } = LogLevel.Warning;

	public void Error(string message, params object[] args)
	{
		// The casts compare raw enum values, so with the default Warning level, info calls are
		// dropped.
		if ((int)Level <= (int)LogLevel.Error)
			Logs.Error(string.Format(message, args));
	}

	public void Info(string message, params object[] args)
	{
		if ((int)Level <= (int)LogLevel.Info)
			Logs.Info(string.Format(message, args));
	}

	public void Trace(string message, params object[] args)
	{
	}

	public void Warning(string message, params object[] args)
	{
		if ((int)Level <= (int)LogLevel.Warning)
			Logs.Warn(string.Format(message, args));
	}
}
