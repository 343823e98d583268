using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>
/// Flag light: a housing with a 5×5 grid of round LEDs lit with the current flag's
/// colour (a checkerboard for the chequered flag); each lit LED has a coloured glow.
/// </summary>
public sealed class FlagLightWidget : WidgetWindow
{
    /// <summary>
    /// The widget's natural size is the canvas's fixed 72×72 square, and uniform resizing keeps it
    /// square.
    /// </summary>
    protected override Size NaturalSizeHint => new(LedCanvas.Side, LedCanvas.Side);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    protected override Point DefaultPosition => new(40, 300);

    private readonly LedCanvas _canvas = new();

    public FlagLightWidget()
    {
        WidgetId = "flag-light";
        DisplayName = "Флаги (LED-индикатор)";
        Content = _canvas;
    }

    /// <summary>Applies all flags currently shown by iRacing.</summary>
    public void Update(RaceFlags flags)
    {
        // Outside edit mode the content is hidden whenever no flag is shown, so an idle lamp takes
        // no space on screen; in edit mode the placeholder keeps it shown.
        bool on = _canvas.SetFlags(flags);
        SetContentVisible(on);
    }

    protected override void OnEditModeChanged(bool edit)
    {
        // In edit mode a placeholder flag is drawn so the widget can be placed even with no live
        // flag.
        _canvas.ShowPlaceholder(edit);
        SetContentVisible(edit);
    }

    /// <summary>Housing of 5×5 round LEDs with a coloured inner glow.</summary>
    private sealed class LedCanvas : FrameworkElement
    {
        public const double Side = 72;
        private const int N = 5;
        private const double Pad = 10;

        private static readonly Brush Housing = Frozen(Color.FromArgb(230, 14, 17, 22));
        private static readonly Brush HousingEdge = Frozen(Color.FromRgb(42, 48, 58));

        private static readonly FlagInfo Placeholder = new(RaceFlags.Yellow, "ЖЁЛТЫЙ ФЛАГ", "F2C54E", true);

        private FlagInfo? _info;
        private bool _placeholder;
        private double _phase;
        private readonly DispatcherTimer _pulse;

        public LedCanvas()
        {
            Width = Side;
            Height = Side;
            // Render-priority ticks every 50 ms step the phase by 0.05, so one full sine cycle of
            // 2π takes about 126 ticks, roughly 6.3 s.
            _pulse = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
            _pulse.Tick += (_, _) => { _phase += 0.05; InvalidateVisual(); };
        }

        /// <summary>Returns true while a flag is shown.</summary>
        public bool SetFlags(RaceFlags flags)
        {
            // In edit mode the placeholder stands in while no real flag is shown.
            var info = RaceFlagInfo.Top(flags) ?? (_placeholder ? Placeholder : null);
            // A redraw happens only when Top returns a different FlagInfo instance; an equal value
            // in a new instance still redraws.
            if (!ReferenceEquals(info, _info))
            {
                _info = info;
                InvalidateVisual();
            }

            bool on = _info is not null;
            // The pulse timer runs only while a flag is shown, so an idle lamp causes no periodic
            // redraws.
            if (on && !_pulse.IsEnabled)
                _pulse.Start();
            else if (!on && _pulse.IsEnabled)
                _pulse.Stop();
            return on;
        }

        public void ShowPlaceholder(bool on)
        {
            _placeholder = on;
            // The placeholder fills _info only when no real flag is set, and a later SetFlags call
            // replaces it with a real flag.
            if (on && _info is null)
            {
                _info = Placeholder;
                _pulse.Start();
            }
            else if (!on && NoFlag())
                _pulse.Stop();
            InvalidateVisual();
        }

        private bool NoFlag() => _info is null;

        protected override void OnRender(DrawingContext dc)
        {
            // With no flag and no placeholder nothing is drawn at all, not even the housing.
            if (_info is null && !_placeholder)
                return;

            dc.DrawRoundedRectangle(Housing, new Pen(HousingEdge, 1), new Rect(0.5, 0.5, Side - 1, Side - 1), 12, 12);
            // In placeholder mode with no flag the empty housing is drawn without LEDs.
            if (_info is null)
                return;

            bool checkered = RaceFlagInfo.IsCheckered(_info);
            var lit = ColorOf(_info.ColorHex);
            // Brightness pulses between 0.70 and 1.00 of the flag colour.
            double pulse = 0.85 + 0.15 * Math.Sin(_phase);
            // Pitch is (72 − 20) / 5 = 10.4 px per LED, so each LED radius is about 3.74 px.
            double pitch = (Side - 2 * Pad) / N;
            double r = pitch * 0.36;

            for (int row = 0; row < N; row++)
            {
                for (int col = 0; col < N; col++)
                {
                    var c = new Point(Pad + pitch * (col + 0.5), Pad + pitch * (row + 0.5));
                    Color colour;
                    bool ledLit;
                    if (checkered)
                    {
                        // For the chequered flag the squares where row + col is even are lit white
                        // and the others dark, 13 lit and 12 dark on the 5×5 grid.
                        ledLit = (row + col) % 2 == 0;
                        colour = ledLit ? Color.FromRgb(238, 238, 238) : Color.FromRgb(20, 20, 20);
                    }
                    else
                    {
                        ledLit = true; // every LED of the housing lights up
                        colour = lit;
                    }
                    DrawLed(dc, c, r, colour, ledLit ? pulse : 0);
                }
            }
        }

        private static void DrawLed(DrawingContext dc, Point c, double r, Color col, double intensity)
        {
            // Intensity 0 draws a flat disc in the given colour with no glow or highlight.
            if (intensity > 0)
            {
                // Coloured glow around the LED.
                var glow = new RadialGradientBrush(Color.FromArgb((byte)(153 * intensity), col.R, col.G, col.B),
                    Color.FromArgb(0, col.R, col.G, col.B));
                dc.DrawEllipse(glow, null, c, r + 4, r + 4);

                // With pulse between 0.70 and 1.00, k stays between 0.88 and 1.00, so the byte
                // casts cannot overflow.
                double k = 0.6 + 0.4 * intensity; // breathing brightness
                var body = Color.FromRgb((byte)(col.R * k), (byte)(col.G * k), (byte)(col.B * k));
                dc.DrawEllipse(new SolidColorBrush(body), null, c, r, r); // filled disc = the LED itself
                // Small specular dot.
                dc.DrawEllipse(Frozen(Color.FromArgb(102, 255, 255, 255)), null,
                    new Point(c.X - r * 0.3, c.Y - r * 0.3), r * 0.28, r * 0.22);
            }
            else
            {
                dc.DrawEllipse(new SolidColorBrush(col), null, c, r, r);
            }
        }

        private static Color ColorOf(string hex)
        {
            // An unparsable hex colour falls back to grey instead of throwing during rendering.
            try { return (Color)ColorConverter.ConvertFromString("#" + hex); }
            catch { return Colors.Gray; }
        }

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
