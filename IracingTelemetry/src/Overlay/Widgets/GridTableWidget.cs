/*
 * Lays out a fixed-size table of car rows inside a rounded dark panel, for subclasses that decide
 * which car goes in which slot. The constructor builds one reusable RowView per slot up front and
 * stacks them under a title and, when timing columns are on, a column header. Subclasses then
 * repaint rows in place with Fill, FillEllipsis and HideFrom instead of adding or removing
 * controls. A row that is not refilled keeps its previous content until a null car or HideFrom
 * collapses it. ShowTimingColumns picks a six- or ten-column grid, and header and rows share
 * column widths so labels sit over their data.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

public abstract class GridTableWidget : WidgetWindow
{
    /// <summary>
    /// Each row grid gets exactly this height, and NaturalSizeHint multiplies it by Slots, so the
    /// two stay in step.
    /// </summary>
    protected const double RowHeight = 20;
    protected const double TableWidth = 288;

    protected static readonly Brush PanelBg = Frozen(Color.FromArgb(216, 11, 13, 16));
    protected static readonly Brush RowBg = Frozen(Color.FromArgb(0, 0, 0, 0));
    protected static readonly Brush RowAltBg = Frozen(Color.FromArgb(34, 255, 255, 255));
    protected static readonly Brush SelfBg = Frozen(Color.FromArgb(51, 242, 197, 78));
    protected static readonly Brush SelfBar = Frozen(Color.FromRgb(242, 197, 78));
    protected static readonly Brush SelfText = Frozen(Color.FromRgb(242, 197, 78));
    protected static readonly Brush TextMain = Frozen(Color.FromRgb(230, 234, 240));
    protected static readonly Brush TextMuted = Frozen(Color.FromRgb(174, 182, 194));
    protected static readonly Brush AheadBrush = Frozen(Color.FromRgb(53, 209, 126));
    protected static readonly Brush BehindBrush = Frozen(Color.FromRgb(230, 70, 80));
    protected static readonly Brush PitTint = Frozen(Color.FromRgb(242, 197, 78));

    /// <summary>
    /// Read by the base constructor to size _rows, before any subclass constructor body runs, so it
    /// must not depend on state that body sets; the slot count is fixed from then on.
    /// </summary>
    protected abstract int Slots { get; }
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Fluid;
    protected virtual bool ShowTimingColumns => false;
    protected virtual double NaturalTableWidth => TableWidth;
    /// <summary>
    /// Example: Slots = 10 without timing gives 288 × (22 + 0 + 200) = 288 × 222; with timing the
    /// extra header adds 18 for a height of 240.
    /// </summary>
    protected override Size NaturalSizeHint =>
        new(NaturalTableWidth, HeaderHeight + (ShowTimingColumns ? 18 : 0) + Slots * RowHeight);
    /// <summary>
    /// Only forces the content visible on entering edit mode; on leaving it, visibility stays as it
    /// is until something else calls SetContentVisible.
    /// </summary>
    protected override void OnEditModeChanged(bool edit)
    {
        if (edit) SetContentVisible(true);
    }
    protected virtual double HeaderHeight => 22;

    private readonly RowView[] _rows;
    private readonly StackPanel _list = new();

    protected GridTableWidget(string title)
    {
        // Rows are created once here and reused for the widget's lifetime, so slot i is always the
        // i-th child of _list.
        _rows = new RowView[Slots];
        for (int i = 0; i < Slots; i++)
        {
            _rows[i] = new RowView(ShowTimingColumns);
            _list.Children.Add(_rows[i].Root);
        }

        var header = new TextBlock
        {
            Text = title,
            Foreground = TextMuted,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 3, 8, 3),
            Height = HeaderHeight,
        };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(header);
        // The timing header goes between the title and the rows, matching the extra 18 in
        // NaturalSizeHint.
        if (ShowTimingColumns)
            stack.Children.Add(BuildTimingHeader());
        stack.Children.Add(_list);
        var border = new Border
        {
            Background = PanelBg,
            CornerRadius = new CornerRadius(6),
            Child = stack,
        };
        Content = border;
    }

    protected void Fill(int slot, GridCar? car, bool alt, string leftText, string rightText,
        Brush? rightColor, string lapText = "", string lastLapText = "", string bestLapText = "",
        string optimalLapText = "")
    {
        // An out-of-range slot is ignored rather than thrown on.
        if (slot < 0 || slot >= _rows.Length)
            return;
        var row = _rows[slot];
        // A null car collapses the slot, which is how a subclass shows fewer cars than Slots.
        if (car is null)
        {
            row.Root.Visibility = Visibility.Collapsed;
            return;
        }

        row.Root.Visibility = Visibility.Visible;
        // The self highlight takes precedence over alternating row shading.
        row.Root.Background = car.IsSelf ? SelfBg : alt ? RowAltBg : RowBg;
        row.SelfBar.Background = car.IsSelf ? SelfBar : Brushes.Transparent;
        row.Pos.Text = leftText;
        row.Brand.Text = BrandAbbrev(car.Driver.CarName);
        row.BrandBox.Background = ColorFromHex(car.Driver.CarClassColorHex);
        row.Name.Text = ShortName(car.Driver.UserName);
        row.Name.Foreground = car.OnPitRoad ? PitTint : TextMain;
        row.Lic.Text = car.Driver.LicenseShort;
        var licColor = ColorFromHex(car.Driver.LicenseColorHex);
        // The licence badge uses the licence colour at alpha 34 for its fill and 102 for its
        // border, while the text keeps the full colour.
        row.LicBox.Background = Tint(licColor, 34);
        row.LicBox.BorderBrush = Tint(licColor, 102);
        row.Lic.Foreground = licColor;
        row.Right.Text = rightText;
        // The own car's right-hand text is always the self yellow; otherwise a null rightColor
        // falls back to the muted grey.
        row.Right.Foreground = car.IsSelf ? SelfText : rightColor ?? TextMuted;
        // Timing texts default to empty; without timing columns these cells are never placed in
        // the row grid, so whatever is set here stays invisible.
        row.Lap.Text = lapText;
        row.LastLap.Text = lastLapText;
        row.BestLap.Text = bestLapText;
        row.OptimalLap.Text = optimalLapText;
    }

    /// <summary>Shows a "· · ·" separator row in the given slot.</summary>
    protected void FillEllipsis(int slot)
    {
        // Every cell is cleared so nothing from the car previously shown in this reused row leaks
        // into the separator; only the name column carries the dots.
        if (slot < 0 || slot >= _rows.Length)
            return;
        var row = _rows[slot];
        row.Root.Visibility = Visibility.Visible;
        row.Root.Background = RowBg;
        row.SelfBar.Background = Brushes.Transparent;
        row.Pos.Text = "";
        row.Brand.Text = "";
        row.Lic.Text = "";
        row.Right.Text = "";
        row.Lap.Text = "";
        row.LastLap.Text = "";
        row.BestLap.Text = "";
        row.OptimalLap.Text = "";
        row.BrandBox.Background = Brushes.Transparent;
        row.LicBox.Background = Brushes.Transparent;
        row.LicBox.BorderBrush = Brushes.Transparent;
        row.Name.Text = "· · ·";
        row.Name.Foreground = TextMuted;
    }

    protected void HideFrom(int slot)
    {
        // Collapses the given slot and every slot after it; a slot at or beyond Slots leaves
        // everything as it is.
        for (int i = slot; i < _rows.Length; i++)
            _rows[i].Root.Visibility = Visibility.Collapsed;
    }


    /// <summary>
    /// Keeps the first word's initial and the last word, dropping middle words: "A B C" becomes "A.
    /// C", and a single word is returned unchanged.
    /// </summary>
    protected static string ShortName(string full)
    {
        if (string.IsNullOrWhiteSpace(full))
            return "";
        var parts = full.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            return parts[0];
        return $"{parts[0][0]}. {parts[^1]}";
    }

    /// <summary>
    /// Values within ±0.05 print as an unsigned "0.0", avoiding "+0.0" and "-0.0". Otherwise 1.26 →
    /// "+1.3" and -0.7 → "-0.7" (the minus comes from ToString). Invariant culture keeps a dot as
    /// the decimal separator on any locale.
    /// </summary>
    protected static string FormatGap(float sec)
    {
        if (Math.Abs(sec) < 0.05f)
            return "0.0";
        return (sec > 0 ? "+" : "") + sec.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static Brush Tint(Brush b, byte alpha)
    {
        // Only solid brushes can be re-tinted; any other brush is returned unchanged with its own
        // alpha.
        if (b is SolidColorBrush scb)
            return Frozen(Color.FromArgb(alpha, scb.Color.R, scb.Color.G, scb.Color.B));
        return b;
    }

    /// <summary>3-char brand abbreviation from the car model, iRacing-style ("Porsche 911 GT3 R" → "POR").</summary>
    protected static string BrandAbbrev(string carName)
    {
        if (string.IsNullOrWhiteSpace(carName))
            return "";
        // The whitespace check above guarantees Split yields at least one entry. Only letters and
        // digits of the first word count, so "Mercedes-AMG GT3" → "MER", and a short first word
        // such as "M4" stays "M4".
        var first = carName.TrimStart().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        string letters = new string(first.Where(char.IsLetterOrDigit).ToArray());
        return (letters.Length >= 3 ? letters[..3] : letters).ToUpperInvariant();
    }

    /// <summary>
    /// The hex string comes without '#'; anything ColorConverter rejects falls back to the muted
    /// text brush instead of throwing.
    /// </summary>
    private static Brush ColorFromHex(string hex)
    {
        try
        {
            return Frozen((Color)ColorConverter.ConvertFromString("#" + hex));
        }
        catch
        {
            return TextMuted;
        }
    }

    protected static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Grid BuildTimingHeader()
    {
        var grid = new Grid { Height = 18, Background = Frozen(Color.FromArgb(136, 8, 12, 18)) };
        // -1 marks the star-sized name column; these widths mirror the timing layout built in
        // RowView, so changing one means changing the other.
        double[] cols = [3, 24, 40, -1, 36, 68, 68, 68, 52, 52];
        foreach (var c in cols)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(c),
            });
        // Columns 0–2 (self bar, position, brand) are left unlabelled; DRIVER sits over the name
        // column.
        AddHeader("DRIVER", 3, TextAlignment.Left);
        AddHeader("LAP", 4, TextAlignment.Right);
        AddHeader("LAST", 5, TextAlignment.Right);
        AddHeader("BEST", 6, TextAlignment.Right);
        AddHeader("OPTIMAL", 7, TextAlignment.Right);
        AddHeader("LIC", 8, TextAlignment.Right);
        AddHeader("GAP", 9, TextAlignment.Right);
        return grid;

        void AddHeader(string text, int column, TextAlignment alignment = TextAlignment.Right)
        {
            var t = new TextBlock
            {
                Text = text,
                Foreground = Frozen(Color.FromRgb(104, 118, 137)),
                FontSize = 7.5,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = alignment,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0), // симметрично со столбцами строк
            };
            Grid.SetColumn(t, column);
            grid.Children.Add(t);
        }
    }

    private sealed class RowView
    {
        public readonly Border Root;
        public readonly Border SelfBar = new() { Width = 3 };
        public readonly TextBlock Pos = Cell(TextAlignment.Right, TextMuted);
        public readonly TextBlock Brand;
        public readonly Border BrandBox;
        public readonly TextBlock Name = Cell(TextAlignment.Left, TextMain);
        public readonly TextBlock Lic;
        public readonly Border LicBox;
        public readonly TextBlock Right = Cell(TextAlignment.Right, TextMuted);
        /// <summary>
        /// Timing cells are created for every row but only added to the grid when timing columns
        /// are shown.
        /// </summary>
        public readonly TextBlock Lap = TimingCell(TextMuted);
        public readonly TextBlock LastLap = TimingCell(TextMain);
        public readonly TextBlock BestLap = TimingCell(AheadBrush, bold: true);
        public readonly TextBlock OptimalLap = TimingCell(Frozen(Color.FromRgb(121, 191, 141)));

        /// <summary>
        /// Columns match the timing header:
        /// [self 3][pos 24][brand 40][name *][LAP 36][LAST 68][BEST 68][OPT 68][LIC 52][GAP 52].
        /// </summary>
        public RowView(bool showTiming)
        {
            Brand = new TextBlock
            {
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = Frozen(Color.FromRgb(11, 13, 16)), // reads on the coloured brand badge
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BrandBox = new Border { Width = 34, Height = 15, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center, Child = Brand };
            Lic = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            LicBox = new Border
            {
                Height = 16,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = Lic,
            };
            // Column indices here must line up with the Place calls below and with the header
            // columns.
            var g = new Grid { Height = RowHeight };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (showTiming)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
            }
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            // The gap column is 52 wide with timing columns and 48 in the compact layout.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(showTiming ? 52 : 48) });
            Place(g, SelfBar, 0);
            Place(g, Pos, 1);
            Place(g, BrandBox, 2);
            Place(g, Name, 3);
            if (showTiming)
            {
                Place(g, Lap, 4);
                Place(g, LastLap, 5);
                Place(g, BestLap, 6);
                Place(g, OptimalLap, 7);
                Place(g, LicBox, 8);
                Place(g, Right, 9);
            }
            else
            {
                // In the compact layout the licence and gap cells move up to columns 4 and 5,
                // since the four timing columns are absent.
                Place(g, LicBox, 4);
                Place(g, Right, 5);
            }

            // Right padding keeps the gap text off the panel's rounded edge.
            Root = new Border { Child = g, Padding = new Thickness(0, 0, 6, 0) };
        }

        private static void Place(Grid g, UIElement e, int col)
        {
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        /// <summary>
        /// Character-ellipsis trimming lets a long name shorten inside its star column instead of
        /// pushing the fixed columns aside.
        /// </summary>
        private static TextBlock Cell(TextAlignment align, Brush fg) => new()
        {
            Foreground = fg,
            FontSize = 11,
            TextAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 4, 0), // иначе текст впритык к границе колонки
        };

        /// <summary>Lap-timing cell: monospaced so the columns don't jitter.</summary>
        private static TextBlock TimingCell(Brush fg, bool bold = false) => new()
        {
            Foreground = fg,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 9.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 3, 0),
        };
    }
}
