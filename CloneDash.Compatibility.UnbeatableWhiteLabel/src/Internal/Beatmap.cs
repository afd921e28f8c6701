/*
 * The other game's chart model as the mode reads it: notes (times in milliseconds, side, height,
 * kind, end time for the long kinds) and side flips, each flip knowing the note that follows it
 * and that note's twin on the other lane.
 */
namespace CloneDash.Unbeatable.Internal;

public enum Side { Left, Right }

public enum Height { Top, Mid, Low }

public enum NoteType { @default, Double, Hold, Dodge, Spam, Freestyle }

public static class SideExtensions
{
	/// <summary>Left gives the first value, Right the second.</summary>
	public static T Pick<T>(this Side side, T left, T right) => side == Side.Left ? left : right;

	public static Side GetOpposite(this Side side) => side == Side.Left ? Side.Right : Side.Left;
}

public class NoteInfo
{
	public float time;
	public Side side = Side.Right;
	public Height height = Height.Low;
	public NoteType type;
	public bool hiding;
	public bool spawnMid;
	/// <summary>How long a hold, spam or double lasts, in milliseconds.</summary>
	public float length;

	public float GetEndTime() => time + length;
}

public class FlipInfo
{
	public float time;
	public bool toggleCenter;
	/// <summary>The first note at or after the flip, and a note on another lane at the same time.</summary>
	public NoteInfo? nextNote;
	public NoteInfo? twinNote;
}

public class Beatmap
{
	public List<NoteInfo> notes = [];
	public List<FlipInfo> flips = [];

	/// <summary>Notes that score once: a freestyle note that follows one on the same side scores with it.</summary>
	public int GetSignificantNoteCount()
	{
		int count = 0;
		NoteInfo? last = null;
		foreach (NoteInfo note in notes)
		{
			if (!(note.type == NoteType.Freestyle && last?.type == NoteType.Freestyle && last.side == note.side))
				count++;
			last = note;
		}
		return count;
	}

	/// <summary>Sorts notes and flips by time and links each flip to the notes that follow it.</summary>
	public void Link()
	{
		notes.Sort((a, b) => a.time.CompareTo(b.time));
		flips.Sort((a, b) => a.time.CompareTo(b.time));
		foreach (FlipInfo flip in flips)
		{
			flip.nextNote = notes.FirstOrDefault(n => n.time >= flip.time);
			flip.twinNote = flip.nextNote == null ? null : notes.FirstOrDefault(n => n != flip.nextNote && n.time == flip.nextNote.time && n.height != flip.nextNote.height);
		}
	}
}
