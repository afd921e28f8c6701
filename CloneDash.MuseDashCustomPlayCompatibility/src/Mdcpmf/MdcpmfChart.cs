/*
 * Turns a chart file into an in-memory chart: the bytes are decoded to text, then Parse walks the
 * text line by line, skipping blank lines, block braces and comment lines, and splits each
 * remaining statement into a name and comma-separated arguments. A mapinfo statement fills the
 * scalar fields. The bpmbeatblock, timing and note statements append records to the three lists,
 * and timing and note records also carry the current layer index. After the pass, the layer count
 * is set and all three lists are sorted by time.
 */
using System.Runtime.CompilerServices;

namespace CloneDash.MuseDashCustomPlayCompatibility.Mdcpmf;

public class MdcpmfChart
{
	public string Header = "";
	public string ID = "";
	public string Title = "";
	public string Artist = "";
	public string Designer = "";
	public string Difficulty = "";
	public string Level = "";
	public double BPM;
	public double EndTime;
	public double DemoStart;
	public double DemoEnd;
	public string Scene = "";
	public int ObjectCount;
	public int LayerCount;

	public readonly List<MdcpmfBpmBlock> BpmBlocks = [];
	public readonly List<MdcpmfNote> Notes = [];
	public readonly List<MdcpmfTiming> Timings = [];

	public static MdcpmfChart FromFile(string filepath)
		=> FromBytes(File.ReadAllBytes(filepath));

	public static MdcpmfChart FromBytes(ReadOnlySpan<byte> file)
		=> Parse(MdcpmfCodec.DecodeToString(file));

	private static double ParseDouble(ReadOnlySpan<char> s, double fallback = 0d)
		=> double.TryParse(s, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;

	private static int ParseInt(ReadOnlySpan<char> s, int fallback = 0)
		=> int.TryParse(s, System.Globalization.NumberStyles.Integer,
			System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback;

	/// <summary>
	/// Splits only on commas outside parentheses, so "a,f(b,c),d" gives "a", "f(b,c)" and "d". A
	/// stray ')' at depth 0 does not push depth negative. Empty input yields one empty string, not
	/// an empty list.
	/// </summary>
	private static List<string> SplitArgs(ReadOnlySpan<char> args)
	{
		var list = new List<string>();
		int depth = 0, last = 0;
		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case '(': depth++; break;
				case ')': if (depth > 0) depth--; break;
				case ',':
					if (depth == 0)
					{
						list.Add(args[last..i].ToString());
						last = i + 1;
					}
					break;
			}
		}
		list.Add(args[last..].ToString());
		return list;
	}

	/// <summary>
	/// Splits one statement into name and arguments.
	/// </summary>
	private static bool TryParseStatement(
		ReadOnlySpan<char> line, out ReadOnlySpan<char> name, out ReadOnlySpan<char> args)
	{
		name = args = default;
		int open = line.IndexOf('(');
		int close = line.LastIndexOf(')');
		// Needs a non-empty name before the first '(' and a ')' after it. Using the last ')' keeps
		// nested parentheses inside args.
		if (open <= 0 || close < open) return false;
		name = line[..open].Trim();
		args = line[(open + 1)..close];
		return true;
	}

	/// <summary>
	/// Reads a chart from its decoded text form.
	/// </summary>
	public static MdcpmfChart Parse(string text)
	{
		var chart = new MdcpmfChart();
		// Starts at -1 so the first maplayer block becomes layer 0. Records read before any
		// maplayer are clamped to 0 with Math.Max.
		int layer = -1;
		foreach (string raw in text.Split('\n'))
		{
			ReadOnlySpan<char> line = raw.AsSpan().Trim();
			if (line.IsEmpty) continue;

			// The first // line is kept as the header.
			if (line.StartsWith("//"))
			{
				// A bare "//" line leaves Header empty, so a later comment line can still fill it.
				if (chart.Header.Length == 0) chart.Header = line[2..].Trim().ToString();
				continue;
			}

			// Blocks open with a name followed by {.
			if (line.EndsWith("{"))
			{
				// Blocks with other names are ignored, and their statements are read as if they
				// were at top level.
				if (line[..^1].Trim().ToString() == "maplayer") layer++;
				continue;
			}

			// Blocks close with a lone }.
			if (line.StartsWith("}")) continue;
			if (!TryParseStatement(line, out var name, out var args)) continue;
			var pieces = SplitArgs(args);

			switch (name)
			{
				case "mapinfo":
					chart.ReadMapInfo(pieces);
					break;
				case "bpmbeatblock":
					// Statements with fewer than two arguments are dropped. The time signature
					// falls back to 4/4 when it is missing or unparsable.
					if (pieces.Count < 2) break;
					chart.BpmBlocks.Add(new MdcpmfBpmBlock
					{
						Time = ParseDouble(pieces[0]),
						BPM = ParseDouble(pieces[1]),
						Numerator = pieces.Count > 2 ? ParseInt(pieces[2], 4) : 4,
						Denominator = pieces.Count > 3 ? ParseInt(pieces[3], 4) : 4,
					});
					break;
				case "timing":
					if (pieces.Count < 2) break;
					chart.Timings.Add(new MdcpmfTiming
					{
						Time = ParseDouble(pieces[0]),
						Value = ParseDouble(pieces[1], 1d),
						Layer = Math.Max(layer, 0),
					});
					break;
				case "note":
					if (pieces.Count < 2) break;
					chart.Notes.Add(ReadNote(pieces, Math.Max(layer, 0)));
					break;
			}
		}
		// With no maplayer block, notes and timings stored under layer 0 still count as one layer.
		chart.LayerCount = layer < 0 && (chart.Notes.Count > 0 || chart.Timings.Count > 0) ? 1 : layer + 1;
		// List.Sort is not stable, so records with equal times may swap order.
		chart.Notes.Sort((a, b) => a.Time.CompareTo(b.Time));
		chart.Timings.Sort((a, b) => a.Time.CompareTo(b.Time));
		chart.BpmBlocks.Sort((a, b) => a.Time.CompareTo(b.Time));
		return chart;
	}

	/// <summary>
	/// Reads the map info block.
	/// </summary>
	private void ReadMapInfo(List<string> args)
	{
		// Mutates the caller's list. Padding with empty strings makes missing numeric fields parse
		// as 0.
		if (args.Count < 12)
		{
			while (args.Count < 12) args.Add("");
		}
		else if (args.Count > 12)
		{
			// Stray commas in the beatmap title land here.
			int extra = args.Count - 12;
			// With 14 pieces, extra is 2: pieces 1 to 3 are rejoined into the title and pieces 2
			// and 3 are removed, leaving 12 fields. Any surplus is assumed to belong to the title.
			args[1] = string.Join(",", args.GetRange(1, extra + 1));
			args.RemoveRange(2, extra);
		}

		ID = args[0];
		Title = args[1];
		Artist = args[2];
		Designer = args[3];
		Difficulty = args[4].Trim().ToLowerInvariant();
		Level = args[5].Trim();
		BPM = ParseDouble(args[6]);
		EndTime = ParseDouble(args[7]);
		DemoStart = ParseDouble(args[8]);
		DemoEnd = ParseDouble(args[9]);
		Scene = args[10].Trim();
		ObjectCount = ParseInt(args[11]);
	}

	/// <summary>
	/// Reads one note record, including any junction curve data.
	/// </summary>
	private static MdcpmfNote ReadNote(List<string> args, int layer)
	{
		// The defaults are InType "normal", OutTime -1 and Speed 2. A literal "NULL" in the fifth
		// field becomes null. Every argument from the seventh onward is rejoined into Modifiers.
		var note = new MdcpmfNote
		{
			Kind = args[0].Trim(),
			Time = ParseDouble(args[1]),
			InType = args.Count > 2 ? args[2].Trim() : "normal",
			OutTime = args.Count > 3 ? ParseDouble(args[3], -1d) : -1d,
			Extra = args.Count > 4 && args[4] is var extra && extra != "NULL" ? extra : null,
			Speed = args.Count > 5 ? ParseInt(args[5], 2) : 2,
			Modifiers = args.Count > 6 ? string.Join(",", args.Skip(6)) : null,
			Layer = layer,
		};

		note.BaseKind = note.Kind;
		note.Lane = MdcpmfLane.None;
		// A lane suffix is stripped off, so "x_air" gives Lane Air and BaseKind "x". Kinds without
		// a suffix keep Lane None.
		if (note.Kind.EndsWith("_road"))
		{
			note.Lane = MdcpmfLane.Road;
			note.BaseKind = note.Kind[..^5];
		}
		else if (note.Kind.EndsWith("_air"))
		{
			note.Lane = MdcpmfLane.Air;
			note.BaseKind = note.Kind[..^4];
		}
		else if (note.Kind.EndsWith("_middle"))
		{
			note.Lane = MdcpmfLane.Middle;
			note.BaseKind = note.Kind[..^7];
		}

		// Curve data is read only when the note is a curve and has Extra text.
		if (note.IsCurve && note.Extra is not null)
			note.Curve = ReadCurve(note.Extra);
		return note;
	}

	/// <summary>
	/// Reads a junction curve from its compact text form.
	/// </summary>
	private static List<MdcpmfCurveNode> ReadCurve(string spec)
	{
		var list = new List<MdcpmfCurveNode>();
		// Nodes are separated by '/', and each has the form "op:time:value". For example,
		// "s:0:1/b:0.5:2" gives Straight at time 0 with value 1, then Bezier at time 0.5 with
		// value 2. Parts with fewer than three fields or an unknown op are skipped, and any fields
		// beyond the third are ignored.
		foreach (string part in spec.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			string[] f = part.Split(':');
			if (f.Length < 3) continue;
			var op = f[0] switch
			{
				"s" => MdcpmfCurveOp.Straight,
				"b" => MdcpmfCurveOp.Bezier,
				"ei" => MdcpmfCurveOp.EaseIn,
				"eo" => MdcpmfCurveOp.EaseOut,
				_ => (MdcpmfCurveOp?)null,
			};
			if (op is null) continue;
			list.Add(new MdcpmfCurveNode
			{
				Op = op.Value,
				Time = ParseDouble(f[1]),
				Value = ParseDouble(f[2]),
			});
		}
		return list;
	}
}
