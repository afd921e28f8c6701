/*
 * Stand-in for the engine: input actions and key bindings. An action has a slot number; a key
 * set binds buttons to "+action" commands.
 */
using Nucleus.Common.Input;

namespace Nucleus.Engine
{
	public struct ActionBinding
	{
		public int Action;
		public ButtonCode Button;
	}

	public class KeyBindSet
	{
		private readonly List<ActionBinding> actions = [];

		public IReadOnlyList<ActionBinding> Actions => actions;

		internal void Bind(int action, ButtonCode button)
		{
			if (!actions.Any(a => a.Action == action && a.Button == button))
				actions.Add(new ActionBinding { Action = action, Button = button });
		}
	}

	public static class Key
	{
		private static readonly List<string> actionNames = [];
		private static readonly Dictionary<string, KeyBindSet> sets = [];

		/// <summary>The action's slot; registering a name again gives the same slot.</summary>
		public static int RegisterAction(string name)
		{
			lock (actionNames)
			{
				int slot = actionNames.IndexOf(name);
				if (slot >= 0)
					return slot;
				actionNames.Add(name);
				return actionNames.Count - 1;
			}
		}

		public static string GetActionName(int slot)
		{
			lock (actionNames)
				return slot >= 0 && slot < actionNames.Count ? actionNames[slot] : "";
		}

		public static KeyBindSet GetSet(string name)
		{
			lock (sets)
			{
				if (!sets.TryGetValue(name, out KeyBindSet? set))
					sets[name] = set = new KeyBindSet();
				return set;
			}
		}

		/// <summary>Binds a button to a "+action" command in a set.</summary>
		public static void RegisterDefault(string set, ButtonCode button, string command) =>
			GetSet(set).Bind(RegisterAction(command.TrimStart('+')), button);
	}
}
