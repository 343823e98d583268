/*
 * Draws a top-down proximity radar around the player's car. Update turns each other in-world car's
 * lap-distance difference into signed metres and keeps cars within RangeM. It then gives the
 * CarLeftRight counts to the nearest cars within AlongsideM as left or right lanes. RadarCanvas
 * draws the result, with ahead shown upward and the player fixed in the centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

public sealed class RadarWidget : WidgetWindow
{
    /// <summary>
    /// W and H are both the widget's natural size and the canvas's fixed drawing size. RangeM
    /// metres span half the height less a 20 px margin.
    /// </summary>
    private const double W = 190, H = 230;
    private const double RangeM = 28;
    private const double AlongsideM = 6.5;

    protected override Size NaturalSizeHint => new(W, H);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    protected override Point DefaultPosition => new(40, 560);

    private readonly RadarCanvas _canvas = new();

    public RadarWidget()
    {
        WidgetId = "radar";
        DisplayName = "Радар (соседние машины)";
        Content = _canvas;
    }

    public void Update(GridSnapshot grid, float trackLenMeters)
    {
        // Track lengths under 100 m are replaced with 5000 m.
        if (trackLenMeters < 100f) trackLenMeters = 5000f;
        var self = grid.Self;
        if (self is null) { _canvas.SetCars(Array.Empty<RadarCanvas.Blip>()); return; }

        var cars = new List<RadarCanvas.Blip>();
        foreach (var c in grid.Relative)
        {
            if (c.IsSelf || !c.InWorld) continue;
            double d = c.LapDistPct - self.LapDistPct;
            // Wraps the difference into -0.5..0.5 laps. For example, self at 0.98 and a car at
            // 0.02 give -0.96, which becomes +0.04 laps. On 5000 m that is 200 m, beyond RangeM,
            // so the car is dropped.
            if (d > 0.5) d--; else if (d < -0.5) d++;
            double meters = d * trackLenMeters;
            if (Math.Abs(meters) > RangeM) continue;
            // Side 0 is the centre lane, meaning the car is not alongside.
            cars.Add(new RadarCanvas.Blip { Meters = meters, Side = 0, Number = c.Driver.CarNumber });
        }

        // CarLeftRight codes: 2 is a car on the left, 3 on the right, 4 one on each side, 5 two
        // cars on the left, 6 two on the right.
        int left = grid.CarLeftRight is 2 or 4 ? 1 : grid.CarLeftRight == 5 ? 2 : 0;
        // Any other code leaves both sides empty.
        int right = grid.CarLeftRight is 3 or 4 ? 1 : grid.CarLeftRight == 6 ? 2 : 0;

        // Only cars within AlongsideM can take a side, and the closest ones are assigned first,
        // left before right.
        var nearby = cars.Where(b => Math.Abs(b.Meters) <= AlongsideM).OrderBy(b => Math.Abs(b.Meters)).ToList();
        // Blip is a class, so setting Side here changes the same objects held in cars.
        foreach (var n in nearby)
        {
            if (left > 0)
            {
                n.Side = -1;
                left--;
            }
            else if (right > 0)
            {
                n.Side = 1;
                right--;
            }
        }

        _canvas.SetCars(cars);
    }

    private sealed class RadarCanvas : FrameworkElement
    {
        private static readonly Brush Bg = Frozen(Color.FromArgb(180, 11, 13, 16));
        private static readonly Brush Me = Frozen(Color.FromRgb(0xE6, 0xE9, 0xEE));
        private static readonly Brush Other = Frozen(Color.FromRgb(0xF2, 0xC5, 0x4E));
        private static readonly Brush Danger = Frozen(Color.FromRgb(0xE6, 0x46, 0x50));
        private static readonly Pen Grid = FrozenPen(Color.FromArgb(85, 57, 66, 78), 1);

        public sealed class Blip
        {
            public double Meters;
            public int Side;
            public string Number = "";
        }

        private IReadOnlyList<Blip> _cars = Array.Empty<Blip>();

        public RadarCanvas()
        {
            Width = W;
            Height = H;
        }

        public void SetCars(IReadOnlyList<Blip> cars)
        {
            _cars = cars;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double cx = W / 2, cy = H / 2;
            dc.DrawRoundedRectangle(Bg, null, new Rect(0, 0, W, H), 8, 8);

            dc.DrawLine(Grid, new Point(cx - 26, 10), new Point(cx - 26, H - 10));
            dc.DrawLine(Grid, new Point(cx + 26, 10), new Point(cx + 26, H - 10));

            // self car
            dc.DrawRoundedRectangle(Me, null, new Rect(cx - 9, cy - 17, 18, 34), 3, 3);

            foreach (var b in _cars)
            {
                // Positive metres (ahead) go above centre. At the full 28 m, y = 115 - 95 = 20.
                double y = cy - (b.Meters / RangeM) * (H / 2 - 20);
                // Side lanes sit 26 px left or right, on the two grid lines.
                double x = cx + b.Side * 26;
                // Only cars given a side are drawn red.
                bool danger = Math.Abs(b.Meters) <= AlongsideM && b.Side != 0;
                dc.DrawRoundedRectangle(danger ? Danger : Other, null, new Rect(x - 9, y - 17, 18, 34), 3, 3);
            }
        }

        /// <summary>
        /// Frozen brushes cannot be changed and can be shared across threads, which lets the static
        /// fields be reused by every render.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static Pen FrozenPen(Color c, double t)
        {
            var p = new Pen(Frozen(c), t);
            p.Freeze();
            return p;
        }
    }
}
