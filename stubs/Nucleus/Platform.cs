/*
 * Stand-in for the engine's platform dialogs: a folder picker, shown by the desktop's zenity where
 * it is installed; without it the pick is cancelled.
 */
using System.Diagnostics;

namespace Nucleus;

public static class Platform
{
	public readonly record struct DialogResult(bool Cancelled, string Result);

	public static DialogResult SelectFolderDialog(string title, string start)
	{
		try
		{
			ProcessStartInfo info = new("zenity") { RedirectStandardOutput = true };
			foreach (string arg in new[] { "--file-selection", "--directory", "--title", title, "--filename", start + "/" })
				info.ArgumentList.Add(arg);
			using Process process = Process.Start(info)!;
			string result = process.StandardOutput.ReadToEnd().Trim();
			process.WaitForExit();
			return new(process.ExitCode != 0 || result.Length == 0, result);
		}
		catch (System.ComponentModel.Win32Exception)
		{
			return new(true, "");
		}
	}
}
