/*
 * Decides when a song run ends. On each input-phase tick it first tries to mark the song cleared,
 * then tries to mark it failed. Either outcome fires its event only once and cuts the level's
 * frame short. A death event records when the player died, and failure counts only once the
 * IsFailed callback reports death and more than five time units have passed since that record.
 */
using Nucleus.Types;

namespace CloneDash.Common.Game;

public class ResultComponent : IRhythmGameComponent, IRhythmGameThinker {
	public Func<bool> CanClear = () => true;
	public Func<bool> IsFailed = () => false;

	public ResultComponent(RhythmGameLevel level, MusicComponent music, GameEventManager events) {
		this.level = level;
		this.music = music;
		this.events = events;

		events.Listen<PlayerDeathGameEvent>(MarkDeath);
	}

	public bool Cleared { get; private set; }

	public bool Failed { get; private set; }

	public bool LastNoteHit { get; private set; }

	public RhythmGameThinkPhase Phase {
		get => RhythmGameThinkPhase.Input;
	}

	public void MarkLastNoteHit() {
		LastNoteHit = true;
	}

	public void Reset() {
		Cleared     = false;
		Failed      = false;
		LastNoteHit = false;

		DeathTime = -2000000.0d;
	}

	public void Think(FrameState frameState) {
		// CanClear and IsFailed are swappable callbacks, so a gamemode can veto clearing or decide
		// what counts as death without subclassing.
		if (CanClear() && TryClear()) {
			level.EndFrame();
			return;
		}

		if (TryFail(IsFailed())) {
			level.EndFrame();
			return;
		}
	}

	public bool TryClear() {
		if (Cleared || !LastNoteHit || !music.IsValid() || !music.IsComplete)
			return false;

		Cleared = true;
		events.Fire(new SongClearedGameEvent());

		return true;
	}

	public bool TryFail(bool dead) {
		if (!dead)
			return false;

		// Until a death is recorded, DeathTime sits far in the past, so this gap is already large.
		if (level.Curtime - DeathTime > 5.0d) {
			if (!Failed) {
				Failed = true;
				events.Fire(new SongFailedGameEvent());
			}

			return true;
		}

		return false;
	}
	
	private void MarkDeath(ref PlayerDeathGameEvent ev) {
		DeathTime = level.Curtime;
	}

	private double DeathTime = -2000000.0d;

	private readonly GameEventManager events;
	private readonly RhythmGameLevel  level;
	private readonly MusicComponent   music;
}
