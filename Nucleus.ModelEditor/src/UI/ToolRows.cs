using System.Runtime.CompilerServices;
using Nucleus.Commands;
using Nucleus.Common.Commands;
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI;

/// <summary>
/// Helpers for building rows of controls in tool views.
/// </summary>
public static class ToolRows
{
    public const float ROW_HEIGHT = 32f;
    public const float GAP = 4f;

    /// <summary>
    /// Cells share the row width equally along X; background and border are off so only the
    /// controls draw.
    /// </summary>
    public static FlexPanel NewFlex(Element parent)
    {
        FlexPanel flex = new(parent)
        {
            Dock = Dock.Fill,
            Direction = Nucleus.Types.Axis.X,
            ChildrenResizingMode = FlexChildrenResizingMode.ShareEqual
        };
        flex.SetPaintBackgroundEnabled(false);
        flex.SetPaintBorderEnabled(false);
        return flex;
    }

    /// <summary>A row slot in the stack. Fixed height, full width.</summary>
    public static FlexPanel AddRow(Element parent)
    {
        FlexPanel row = NewFlex(parent);
        row.Dock = Dock.Top;
        // Width 0 is filled by the top dock; ROW_HEIGHT is the row height including nothing of the
        // GAP, which is added as bottom margin.
        row.Size = new Vector2F(0, ROW_HEIGHT);
        row.DockMargin = RectangleF.TLRB(0, 0, 0, GAP);
        return row;
    }

    /// <summary>
    /// Puts a uniform small gap between a row's cells so separate controls
    /// don't read as one merged box.
    /// </summary>
    public static void SpaceCells(FlexPanel row)
    {
        using Element.ChildSnapshot cells = row.GetChildren();
        for (int i = 0, n = cells.Length; i < n; i++)
        {
            // First cell gets no left margin and last no right, so the outer edges line up with
            // the row while inner cells sit 4 apart.
            cells[i].DockMargin = RectangleF.TLRB(0, i == 0 ? 0 : 2, i == n - 1 ? 0 : 2, 0);
        }
    }

    public static Button AddButton(FlexPanel row, string text, Action? click)
    {
        Button button = new(row);
        button.Text = text;

        // A button without a handler ignores mouse input, so it reads as a label-like, inert cell.
        if (click is not null)
            button.OnButtonClick += (_, _) => click();
        else
            button.SetMouseInputEnabled(false);

        return button;
    }

    /// <summary>
    /// A checkbox with its label: a bare panel holding the control docked
    /// left and the label taking the rest.
    /// </summary>
    public static Checkbox AddCheckbox(FlexPanel row, string text, ConVar convar)
    {
        Panel holder = new(row);
        holder.SetPaintBackgroundEnabled(false);
        holder.SetPaintBorderEnabled(false);
        Checkbox checkbox = new(holder)
        {
            Dock = Dock.Left,
            Size = new Vector2F(24),
            DockMargin = RectangleF.TLRB(4, 0, 6, 4)
        };
        checkbox.BindToConVar(convar);

        new Label(holder)
        {
            Dock = Dock.Fill,
            Text = text
        }.SetTextAlignment(Anchor.CenterLeft);

        return checkbox;
    }
}
