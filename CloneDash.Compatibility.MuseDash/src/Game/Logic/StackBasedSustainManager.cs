/*
 * Keeps a stack of held sustains per lane; the newest is the lane's active one. Each frame the
 * sustains hit since (by the judge or a seek) are pushed on their lanes, then a sustain whose end
 * has come is released completed; one whose lane is let go of early (when the
 * rules need sustains held) is released uncompleted. Every start and release fires
 * SustainStateChangedGameEvent.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Entities;
using Nucleus.Types;

namespace CloneDash.Game.Logic;

public class StackBasedSustainManager(MuseDash1ChartComponent chart, Conductor conductor, GameEventManager events, InputComponent input,
	PathwaysComponent pathways, MuseDash1RulesComponent rules) : ISustainManager, IRhythmGameComponent, IRhythmGameThinker
{
	private readonly Stack<SustainBeam>[] stacks = [.. Enumerable.Range(0, PathwayLayout.MAX_PATHWAYS).Select(_ => new Stack<SustainBeam>())];

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Middle;

	private void StartSustain(PathwayId pathway, SustainBeam sustain) {
		bool before = IsSustaining(pathway);
		stacks[pathway.Index].Push(sustain);
		events.Fire(new SustainStateChangedGameEvent(sustain, pathway, before, true, ActiveSustains(), false));
	}

	public bool IsSustaining() => ActiveSustains() > 0;
	public bool IsSustaining(PathwayId pathway) => stacks[pathway.Index].Count > 0;
	public bool IsSustaining(PathwaySet pathways) => GetSustainState().Overlaps(pathways);

	public PathwaySet GetSustainState() {
		PathwaySet set = PathwaySet.None;
		for (int i = 0; i < stacks.Length; i++)
			if (stacks[i].Count > 0)
				set = set.With(new PathwayId((byte)i));
		return set;
	}

	public int ActiveSustains() => stacks.Sum(stack => stack.Count);
	public SustainBeam? GetActiveSustain(PathwayId pathway) => stacks[pathway.Index].TryPeek(out var sustain) ? sustain : null;
	public int GetSustainsActiveCount(PathwayId pathway) => stacks[pathway.Index].Count;

	public void Reset() {
		foreach (var stack in stacks)
			stack.Clear();
	}

	public void Think(FrameState frameState) {
		foreach (var enemy in chart.EnemyManager.GetLastVisible())
			if (enemy is SustainBeam { HeldState: true } sustain && !stacks.Any(stack => stack.Contains(sustain)))
				StartSustain(pathways.PrimaryPathway(sustain.Pathway), sustain);

		double time = conductor.Time;
		for (int i = 0; i < pathways.Layout.Count; i++) {
			var pathway = pathways.Layout.PathwayAt(i);
			var stack = stacks[i];
			if (stack.Count == 0)
				continue;
			bool held = !rules.NeedsToHoldSustains() || input.State.IsHeld(pathways.Layout[pathway].Action);
			// Ended sustains are done whether or not the lane is held; a let-go lane drops the rest.
			foreach (var sustain in stack.ToArray())
				if (time >= sustain.GetJudgementHitTime() + sustain.Length || !held)
					Release(pathway, sustain, time >= sustain.GetJudgementHitTime() + sustain.Length - sustain.PreGreatRange);
		}
	}

	private void Release(PathwayId pathway, SustainBeam sustain, bool completed) {
		var stack = stacks[pathway.Index];
		var kept = stack.Where(s => s != sustain).Reverse().ToArray();
		stack.Clear();
		foreach (var s in kept)
			stack.Push(s);
		sustain.Release(completed);
		events.Fire(new SustainStateChangedGameEvent(sustain, pathway, true, stack.Count > 0, ActiveSustains(), completed));
	}
}
