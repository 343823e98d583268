/*
 * Fills a seven-row table from the Relative list: the three entries before the player's car, the
 * player's car, and the three after it. Each row shows position and signed gap.
 */
using System.Windows;
using System.Windows.Media;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

public sealed class RelativeWidget : GridTableWidget
{
    private const int Ahead = 3, Behind = 3;
    protected override int Slots => Ahead + 1 + Behind;
    protected override Point DefaultPosition => new(40, 300);

    public RelativeWidget() : base("RELATIVE")
    {
        WidgetId = "relative";
        DisplayName = "Relative (соседи на треке)";
    }

    public void Update(GridSnapshot grid)
    {
        var list = grid.Relative;
        int selfIdx = -1;
        for (int i = 0; i < list.Count; i++) { if (list[i].IsSelf) { selfIdx = i; break; } }

        // Without the player's car in the list, every row and the content are hidden.
        if (selfIdx < 0) { HideFrom(0); SetContentVisible(false); return; }
        SetContentVisible(true);

        int slot = 0;
        for (int i = selfIdx - Ahead; i <= selfIdx + Behind; i++)
        {
            // Indices past either end of the list fill blank rows, so the player's car always
            // stays in slot 3.
            if (i < 0 || i >= list.Count) { Fill(slot, null, false, "", "", null, "", "", "", ""); }
            else
            {
                var c = list[i];
                // Class position is preferred, then overall position, else blank.
                string pos = c.ClassPosition > 0 ? c.ClassPosition.ToString() : (c.Position > 0 ? c.Position.ToString() : "");
                // Positive gaps get AheadBrush, zero or negative gaps BehindBrush.
                Brush gapBrush = c.IsSelf ? TextMuted : (c.GapSeconds > 0 ? AheadBrush : BehindBrush);
                Fill(slot, c, (slot & 1) == 1, pos,
                    c.IsSelf ? "0.0" : FormatGap(c.GapSeconds), gapBrush,
                    "", "", "", "");
            }
            slot++;
        }

        // The loop always fills seven slots, so this hides any rows past slot 6.
        HideFrom(slot);
    }
}
