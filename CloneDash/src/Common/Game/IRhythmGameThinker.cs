/*
 * Per-frame callback contract; implementers run in the Update phase unless they override Phase.
 */
using Nucleus;
using Nucleus.Engine;
using Nucleus.Types;

namespace CloneDash.Common.Game;

public interface IRhythmGameThinker {
	void Think (FrameState frameState);

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Update;
}
