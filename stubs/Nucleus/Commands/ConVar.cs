/*
 * Stand-in for the engine: a console variable. Typing its name prints the value; typing its name
 * and a value sets it. A numeric value is clamped to the optional range (where text that is no
 * number is refused), and every change runs the change callback and the OnChange event with the
 * old value.
 */
using System.Globalization;
using Nucleus.Common.Commands;

namespace Nucleus.Commands;

public delegate void ConVarChangedFn(ConVar self, scoped ReadOnlySpan<char> oldValue, double oldAsDouble);

public class ConVar : ConCommandBase
{
	private readonly double? min;
	private readonly double? max;
	private string value;
	private double number;

	public string DefaultValue { get; }
	public event ConVarChangedFn? OnChange;

	public ConVar(string name, string defaultValue, FCvar flags, string help, double? min = null, double? max = null, ConVarChangedFn? onChange = null, AutocompleteFn? autocomplete = null)
		: base(name, help, flags)
	{
		this.min = min;
		this.max = max;
		DefaultValue = defaultValue;
		OnChange += onChange;
		OnAutocomplete = autocomplete;
		value = defaultValue;
		number = Parse(defaultValue);
		string? saved = ConsoleSystem.TakeArchivedValue(this);
		if (saved != null)
			Store(saved);
	}

	public ConVar(string name, double defaultValue, FCvar flags, string help, double? min = null, double? max = null, ConVarChangedFn? onChange = null, AutocompleteFn? autocomplete = null)
		: this(name, defaultValue.ToString(CultureInfo.InvariantCulture), flags, help, min, max, onChange, autocomplete) { }

	private static double Parse(string text) =>
		double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
		: bool.TryParse(text, out bool b) ? (b ? 1 : 0) : 0;

	/// <summary>A ConVar with a range holds a number: text that isn't one is refused.</summary>
	private bool Store(string text)
	{
		if ((min.HasValue || max.HasValue) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && !bool.TryParse(text, out _))
			return false;
		double parsed = Parse(text);
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && (min.HasValue && parsed < min || max.HasValue && parsed > max))
		{
			parsed = Math.Clamp(parsed, min ?? double.MinValue, max ?? double.MaxValue);
			text = parsed.ToString(CultureInfo.InvariantCulture);
		}
		value = text;
		number = parsed;
		return true;
	}

	public ReadOnlySpan<char> GetString() => value;
	public double GetDouble() => number;
	public float GetFloat() => (float)number;
	public int GetInt() => (int)number;
	public bool GetBool() => number != 0;

	public void SetValue(string text)
	{
		string oldValue = value;
		double oldNumber = number;
		if (!Store(text))
		{
			Logs.Print($"{Name}: \"{text}\" is not a number");
			return;
		}
		if (oldValue == value)
			return;
		OnChange?.Invoke(this, oldValue, oldNumber);
		if ((Flags & FCvar.Archive) != 0)
			ConsoleSystem.SaveArchive();
	}

	public void SetValue(double number) => SetValue(number.ToString(CultureInfo.InvariantCulture));
	public void SetValue(int number) => SetValue(number.ToString(CultureInfo.InvariantCulture));

	public override void Execute(in TokenizedCommand args)
	{
		if (args.ArgC < 2)
		{
			Logs.Print($"{Name} = \"{value}\"" + (string.IsNullOrEmpty(HelpString) ? "" : $" - {HelpString}"));
			return;
		}
		SetValue(args.ArgsString);
	}
}
