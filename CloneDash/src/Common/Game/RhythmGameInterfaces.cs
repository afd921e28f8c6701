/*
 * The small contracts of a rhythm level: the clock, the think phases, the render hooks the level
 * calls in order, the camera, scrollable notes, hitsound backends and content sources.
 */
using CloneDash.Common.Gamemodes;

using Nucleus.Types;

using Raylib_cs;

namespace CloneDash.Common.Game;

public interface IConductor
{
	double GetTime();
}

/// <summary>
/// Thinkers run sorted by phase, in this order.
/// </summary>
public enum RhythmGameThinkPhase
{
	Input,
	Judge,
	Middle,
	Update,
	AfterEvents,
	Late,
	PRE_RENDER,
	Rendering,
	PostComposite,
}

public interface IRhythmGameBackgroundPreRenderer
{
	void PreRenderBackground(FrameState frameState);
}

public interface IRhythmGamePreRenderer
{
	void PreRender(FrameState frameState);
}

public interface IRhythmGameRenderer
{
	void Render(FrameState frameState);
}

public interface IRhythmGameEntityPostRenderer
{
	void PostRenderEntities(FrameState frameState);
}

public interface IRhythmGamePostRenderer
{
	void PostRender(FrameState frameState);
}

public interface ICameraRig
{
	void CalcView2D(FrameState frameState, ref Camera2D camera);
}

public interface IScrollable
{
	int Layer { get; }
	double ScrollSpeed { get; }
}

public interface IHitsoundOutput
{
	void Play(HitsoundCue cue, int hits);
}

[Flags]
public enum HitsoundOptions
{
	None = 0,
	AllowRepeat = 1 << 0,
	PlayWhileSeeking = 1 << 1,
}

/// <summary>
/// Hands out the IDs of <see cref="HitsoundEnumType{TEnum}"/>.
/// </summary>
internal static class HitsoundEnumType
{
	public static int Next = -1;
}

/// <summary>
/// Where a piece of content (a character, elfin, scene or fever) comes from: the type built for it
/// in a level, and the gamemode it belongs to.
/// </summary>
public interface IContentSource
{
	Type GetRuntimeType();
	string GetName();
	IGamemodeDescriptor GetGamemode();
}
