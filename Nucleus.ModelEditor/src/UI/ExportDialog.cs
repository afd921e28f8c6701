/*
 * Builds a single modal export window and runs the export it configures. Control callbacks in Show
 * write straight into the file's ExportSettings, so every toggle, folder edit and skin checkbox
 * changes the shared settings at once. Run then converts each exported model with its excluded
 * skins, writes one file per model in the chosen format, and collects atlas packing warnings. Only
 * one dialog exists at a time, tracked by Open.
 */
using Nucleus.Common.Input;
using Nucleus.Extensions;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nucleus.ModelEditor.UI;

public static class ExportDialog
{
    /// <summary>
    /// The window height computed in Show depends on these row and gap sizes.
    /// </summary>
    private const float ROW_HEIGHT = 32;
    private const float GAP = 4;
    public const float BAR_HEIGHT = 48;

    /// <summary>
    /// Holds the shown dialog or null; Show returns early while it is set, and the Removed handler
    /// clears it.
    /// </summary>
    public static Window Open { get; private set; }

    /// <summary>
    /// Docks a transparent, borderless bar to the window's bottom and returns a flex row inside it;
    /// callers space its cells after adding buttons.
    /// </summary>
    public static FlexPanel ButtonBar(Window win)
    {
        Panel bar = new Panel(win) { Dock = Dock.Bottom, Size = new(0, BAR_HEIGHT), DockPadding = RectangleF.TLRB(8) };
        bar.SetPaintBackgroundEnabled(false);
        bar.SetPaintBorderEnabled(false);
        return ToolRows.NewFlex(bar);
    }

    public static void Show(ModelEditor editor)
    {
        if (Open != null) return;
        var file = editor.File;
        var settings = file.Export;
        // The folder is only defaulted while unset: the file's own directory, or the app base
        // directory for an unsaved file.
        settings.OutputFolder ??= file.DiskPath != null ? Path.GetDirectoryName(file.DiskPath) : System.AppContext.BaseDirectory;

        Window win = Open = new Window(EngineCore.Level.RootPanel) { Title = "Export".AsSpan() };
        Open.HideNonCloseButtons();
        Open.Resizable = false;

        // One entry per skin of each model marked for export, used both to size the window and to
        // list skin checkboxes.
        var rows = new List<(EditorModel model, EditorSkin skin)>();
        foreach (var m in file.Models)
            if (m.Export)
                foreach (var s in m.Skins) rows.Add((m, s));
        // Four fixed rows plus one per skin, each with its gap, plus a heading row when skins
        // exist; e.g. 3 skins give 36*7+32 = 284.
        float tableHeight = (ROW_HEIGHT + GAP) * (4 + rows.Count) + (rows.Count > 0 ? ROW_HEIGHT : 0);
        Open.Size = new(720, Open.Titlebar.Size.H + tableHeight + BAR_HEIGHT + GAP * 3);
        Open.Center();
        Open.MakePopup();
        // Clearing Open lets Show open a new dialog after Export, Cancel or the close button
        // removes this one.
        Open.Removed += _ => Open = null;

        FlexPanel bar = ButtonBar(Open);
        Panel typePanel = new Panel(Open) { Dock = Dock.Left, Size = new(150, 0), DockMargin = RectangleF.TLRB(8, 8, 0, GAP) };
        typePanel.SetPaintBorderEnabled(false);
        Form form = new Form(Open) { Dock = Dock.Fill, DockMargin = RectangleF.TLRB(8, 8, 8, GAP) };
        form.RowGap = GAP;

        // Type toggle buttons stacked vertically in the left panel
        foreach (ExportType type in System.Enum.GetValues<ExportType>())
        {
            Button btn = new Button(typePanel)
            {
                Dock = Dock.Top,
                Size = new(0, ROW_HEIGHT),
                DockMargin = RectangleF.TLRB(0, 0, 0, GAP),
                Text = (type == ExportType.Binary ? "Binary" : "JSON").AsSpan(),
                BorderSize = 0,
            };
            // Captured before any highlight so the button can return to its normal colour.
            var baseBg = btn.GetBgColor();
            // Re-evaluated on every think, so the highlight follows the selected type however it
            // changed.
            btn.Thinking += _ => btn.SetBgColor(settings.Type == type ? baseBg.Adjust(0, 0.5f, 2.4f, true) : baseBg);
            btn.OnButtonClick += (_, code) => settings.Type = type;
        }

        // Output folder
        var folderRow = form.AddRow("Output folder", 0);
        Button folderBrowse = new Button(folderRow.Content) { Dock = Dock.Right, Size = new(ROW_HEIGHT, 0), DockMargin = RectangleF.TLRB(0, GAP, 0, 0), Text = "...".AsSpan() };
        Textbox folder = new Textbox(folderRow.Content) { Dock = Dock.Fill, Text = settings.OutputFolder ?? "" };
        folder.SetTextAlignment(Anchor.Left);
        // Typed paths go straight into the settings and are not checked until Run.
        folder.OnTextChanged += (_, _, text) => settings.OutputFolder = text;
        folderBrowse.OnButtonClick += (_, code) =>
        {
            var res = Platform.SelectFolderDialog("Output folder", settings.OutputFolder ?? System.AppContext.BaseDirectory);
            if (!res.Cancelled) folder.Text = settings.OutputFolder = res.Result;
        };

        // Extension label, updates with the type toggle
        Label extension = form.Add<Label>("Extension", row => new Label(row), 0);
        extension.SetTextAlignment(Anchor.Left);
        // Recomputed on each think so the shown extension follows the type buttons; it matches the
        // extension Run appends.
        extension.Thinking += _ => extension.Text = (settings.Type == ExportType.Binary ? ".nm4b" : ".nm4rj").AsSpan();

        Check(form, "Warnings", () => settings.Warnings, v => settings.Warnings = v);
        FlexPanel atlas = ToolRows.NewFlex(form.AddRow("Texture atlas").Content);
        CheckCell(atlas, "Pack", () => settings.Pack, v => settings.Pack = v);
        Button packSettings = ToolRows.AddButton(atlas, "Pack settings...", () =>
        {
            // Hide the export dialog while the pack settings pop up, then bring it back
            Open.SetVisible(false);
            PackSettingsDialog.Show(settings.PackSettings, () =>
            {
                // The window may have been removed while the pack dialog was up, so the captured
                // win is only shown again if still valid.
                if (IValidatable.IsValid(ref win)) win.SetVisible(true);
            });
        });
        // The pack settings button only takes clicks while packing is enabled.
        packSettings.Thinking += _ => packSettings.SetMouseInputEnabled(settings.Pack);
        ToolRows.SpaceCells(atlas);

        if (rows.Count > 0)
        {
            form.AddSection("Skins");
            // Model names prefix skin captions only when the file has more than one model.
            bool showModel = file.Models.Count > 1;
            foreach (var (model, skin) in rows)
            {
                string key = ExportSettings.SkinKey(model, skin);
                string text = showModel ? model.Name + ": " + skin.Name : skin.Name;
                // Checked means included, so the box shows the inverse of the exclusion set and
                // toggling adds or removes the key.
                Check(form, text, () => !settings.ExcludedSkins.Contains(key), included =>
                {
                    if (included) settings.ExcludedSkins.Remove(key);
                    else settings.ExcludedSkins.Add(key);
                });
            }
        }

        // Button bar
        ToolRows.AddButton(bar, "Export", () =>
        {
            // The window is removed after Run even when Run returns only the missing-folder
            // warning.
            var warnings = Run(file, settings);
            Open.Remove();
            // Only the first 12 warnings are listed: 15 warnings show 12 lines plus "...and 3
            // more". With warnings off, nothing is shown, not even the missing-folder message.
            if (settings.Warnings && warnings.Count > 0)
            {
                string more = warnings.Count > 12 ? $"\n...and {warnings.Count - 12} more" : "";
                EditorDialogs.ConfirmAction("Export warnings", string.Join("\n", warnings.Take(12)) + more, true);
            }
        });
        ToolRows.AddButton(bar, "Cancel", Open.Remove);
        ToolRows.SpaceCells(bar);
    }

    /// <summary>
    /// Exports every non-excluded skin of each model that has the Export
    /// setting enabled, using the given output and packing settings.
    /// Returns the combined warnings, or a single warning if no output folder is set.
    /// </summary>
    public static List<string> Run(EditorFile file, ExportSettings settings)
    {
        var warnings = new List<string>();
        string outputFolder = settings.OutputFolder;
        // A blank folder stops the run before any directory or file is created.
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            warnings.Add("No output folder.");
            return warnings;
        }
        // Creates the folder and any missing parents; an existing folder is left as is.
        Directory.CreateDirectory(outputFolder);

        foreach (var model in file.Models)
        {
            if (!model.Export) continue;

            // A fresh converter per model keeps one model's skin exclusions from reaching the
            // next.
            RuntimeConverter conv = new RuntimeConverter();
            foreach (var skin in model.Skins)
                if (settings.ExcludedSkins.Contains(ExportSettings.SkinKey(model, skin)))
                    conv.ExcludedSkins.Add(skin);
            Nucleus.Models.Runtime.ModelData data = conv.LoadModelFromEditor(model);
            // Unnamed models are written as "model", and characters invalid in file names become
            // underscores.
            string safeName = string.IsNullOrWhiteSpace(model.Name) ? "model" : model.Name;
            var invalid = Path.GetInvalidFileNameChars();
            safeName = new string(safeName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());

            PackedAtlas atlas;
            // Both serializers take the same pack settings and expose their packed atlas through
            // LastAtlas; only format and extension differ.
            if (settings.Type == ExportType.Binary)
            {
                ModelBinary ser = new ModelBinary()
                {
                    PackAtlas = settings.Pack,
                    PackSettings = settings.PackSettings
                };
                ser.SaveModelToFile(Path.Combine(outputFolder, safeName + ".nm4b"), data);
                atlas = ser.LastAtlas;
            }
            else
            {
                ModelRefJSON ser = new ModelRefJSON()
                {
                    PackAtlas = settings.Pack,
                    PackSettings = settings.PackSettings
                };
                ser.SaveModelToFile(Path.Combine(outputFolder, safeName + ".nm4rj"), data);
                atlas = ser.LastAtlas;
            }
            // With no atlas there are no warnings to add; warnings get a model-name prefix when
            // the file has several models.
            if (atlas != null)
                warnings.AddRange(atlas.Warnings.Select(w => file.Models.Count > 1 ? model.Name + ": " + w : w));
            Logs.Info($"Exported '{model.Name}' to {outputFolder}".AsSpan());
        }
        return warnings;
    }

    /// <summary>
    /// Adds a labelled form row with a 24-pixel checkbox initialised from get; later toggles are
    /// pushed to set, and get is not read again.
    /// </summary>
    public static Checkbox Check(Form form, string label, System.Func<bool> get, System.Action<bool> set)
    {
        Checkbox box = new Checkbox(form.AddRow(label).Content)
        {
            Dock = Dock.Left,
            Size = new(24),
            DockMargin = RectangleF.TLRB(GAP, 0, 0, GAP),
            Checked = get(),
        };
        box.OnCheckedChanged += c => set(c.Checked);
        return box;
    }

    /// <summary>
    /// A checkbox followed by its caption, sized into the next track cell of a
    /// packed row rather than spanning the full width.
    /// </summary>
    public static Checkbox CheckCell(FlexPanel row, string text, System.Func<bool> get, System.Action<bool> set)
    {
        Panel cell = new Panel(row);
        cell.SetPaintBackgroundEnabled(false);
        cell.SetPaintBorderEnabled(false);
        Checkbox box = new Checkbox(cell)
        {
            Dock = Dock.Left,
            Size = new(24),
            DockMargin = RectangleF.TLRB(GAP, 0, 6, GAP),
            Checked = get(),
        };
        box.OnCheckedChanged += c => set(c.Checked);
        Label caption = new Label(cell) { Dock = Dock.Fill, Text = text.AsSpan() };
        caption.SetTextAlignment(Anchor.Left);
        // Clicks on the caption go to the checkbox, so the whole cell toggles it.
        caption.PassMouseTo(box);
        return box;
    }
}
