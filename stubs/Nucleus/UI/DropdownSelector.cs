/*
 * Stand-in for the engine: a button showing one of a list of values; a click opens a menu of them.
 */
using Nucleus.Common.Input;
using Nucleus.Types;

namespace Nucleus.UI;

public class DropdownSelector<T> : Button
{
	private readonly List<T> options;
	private readonly Func<T, string> name;
	public T Selected { get; private set; }
	/// <summary>(selector, old value, new value)</summary>
	public event Action<DropdownSelector<T>, T, T>? OnSelectionChanged;

	public DropdownSelector(Element parent, IEnumerable<T> options, T selected, Func<T, string>? name = null) : base(parent)
	{
		this.options = [.. options];
		this.name = name ?? (x => x?.ToString() ?? "");
		Selected = selected;
		Text = this.name(selected);
	}

	public static DropdownSelector<TEnum> FromEnum<TEnum>(Element parent, TEnum value) where TEnum : Enum
		=> new(parent, Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Distinct(), value);

	public void Select(T value)
	{
		T old = Selected;
		Selected = value;
		Text = name(value);
		OnSelectionChanged?.Invoke(this, old, value);
	}

	protected override void Clicked(FrameState state, ButtonCode button)
	{
		var menu = new Menu(UI);
		foreach (T option in options)
		{
			T value = option;
			var row = new Button(menu, name(value)) { Dock = Dock.Top, Size = new(0, 26), PaintBorderEnabled = false };
			row.OnButtonClick += (_, _) => { menu.Close(); Select(value); };
		}
		menu.MinimumWidth = Math.Max(RenderBounds.W, 140);
		menu.Open(GetGlobalPosition() + new Vector2F(0, RenderBounds.H), true);
	}
}

public static class TabView
{
	public static Common.Types.Color SWITCHER_ACTIVE => new(38, 41, 48);
	public static Common.Types.Color SWITCHER_INACTIVE => new(26, 28, 33);
}
