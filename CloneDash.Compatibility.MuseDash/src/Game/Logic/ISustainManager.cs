/*
 * Which lanes hold a sustain now.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Entities;

namespace CloneDash.Game.Logic;

public interface ISustainManager
{
	bool IsSustaining();
	bool IsSustaining(PathwayId pathway);
	bool IsSustaining(PathwaySet pathways);
	/// <summary>The lanes holding a sustain.</summary>
	PathwaySet GetSustainState();
	int ActiveSustains();
	SustainBeam? GetActiveSustain(PathwayId pathway);
	int GetSustainsActiveCount(PathwayId pathway);
}
