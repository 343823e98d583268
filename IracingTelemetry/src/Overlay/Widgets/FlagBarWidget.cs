using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using IracingTelemetry.Models;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>Полоса флагов — внизу слева. Название флага бежит по полосе справа налево;
/// несколько флагов сменяются по кругу каждые 3.5 с. Финиш — шахматка. Без флагов полоса скрыта.</summary>
public sealed class FlagBarWidget : WidgetWindow
{
    protected override Size NaturalSizeHint => new(FlagCanvas.W, FlagCanvas.H);
    protected override WidgetResizeMode ResizeBehavior => WidgetResizeMode.Fluid;
    protected override Point DefaultPosition => new(40, 470);

    private readonly FlagCanvas _canvas = new();

    public FlagBarWidget()
    {
        WidgetId = "flag-bar";
        DisplayName = "Флаги (полоса)";
        Content = _canvas;
    }

    public void Update(RaceFlags flags)
    {
        bool any = _canvas.SetFlags(flags);
        SetContentVisible(any);
    }

    /// <summary>В режиме правки показывает демо-флаг, если реальных флагов нет.</summary>
    protected override void OnEditModeChanged(bool edit)
    {
        _canvas.ShowPlaceholder(edit);
        SetContentVisible(edit);
    }

    /// <summary>Отрисовка полосы: бегущий текст, волна блика и счётчик флагов.
    /// Анимация — таймер 33 мс.</summary>
    private sealed class FlagCanvas : FrameworkElement
    {
        public const double W = 460, H = 40;
        private const double TextSpeed = 60, WaveSpeed = 90;
        private const double CycleSec = 3.5; // период смены флагов, с

        private RaceFlags _flags;
        private List<FlagInfo> _active = new();
        private int _index;
        private double _textOff, _waveOff;
        private double _cycleAcc;
        private bool _placeholder;

        private readonly Typeface _face = new(new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal);
        private static readonly Brush Ink = Frozen(Color.FromRgb(11, 13, 16));
        private static readonly Brush Paper = Frozen(Color.FromRgb(244, 246, 248));

        private readonly DispatcherTimer _anim;

        public FlagCanvas()
        {
            Width = W;
            Height = H;
            _anim = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            _anim.Tick += (_, _) =>
            {
                // Per-tick steps for the 33 ms interval: 60 px/s × 0.033 = 1.98 and 90 px/s ×
                // 0.033 = 2.97, matching TextSpeed and WaveSpeed.
                _textOff += 1.98;
                _waveOff += 2.97;
                // Cycling runs only with two or more flags; each switch restarts the text from the
                // left edge.
                if (_active.Count > 1)
                {
                    _cycleAcc += 0.033;
                    if (_cycleAcc >= CycleSec)
                    {
                        _cycleAcc = 0;
                        _index = (_index + 1) % _active.Count;
                        _textOff = 0;
                    }
                }
                InvalidateVisual();
            };
        }

        /// <summary>Устанавливает флаги и (при переходе на новый набор) сбрасывает проигрыватель.
        /// Проигрыватель крутится, только если есть что показывать.</summary>
        public bool SetFlags(RaceFlags flags)
        {
            // The player resets only when the flag set changes; repeated identical samples keep
            // the scroll position.
            if (flags != _flags)
            {
                _flags = flags;
                _active = RaceFlagInfo.Active(flags);
                _index = 0;
                _textOff = _cycleAcc = 0;
                InvalidateVisual();
                // In edit mode an emptied flag set brings the demo flag back.
                if (flags == 0 && _placeholder) ShowPlaceholder(true);
            }
            bool any = _active.Count > 0;
            // The timer runs only while something is shown, so an empty bar costs no redraws.
            if (any && !_anim.IsEnabled) _anim.Start();
            else if (!any && _anim.IsEnabled) _anim.Stop();
            return any;
        }

        /// <summary>Демо-жёлтый флаг для режима правки, если реальных флагов нет; при выходе
        /// из правки без флагов демо убирается и таймер останавливается.</summary>
        public void ShowPlaceholder(bool on)
        {
            _placeholder = on;
            // The demo flag replaces only an empty set; real flags stay on screen during editing.
            if (on && _flags == 0)
            {
                _active = new List<FlagInfo>
                {
                    new(RaceFlags.Yellow, "ЖЁЛТЫЙ ФЛАГ", "F2C54E", true),
                };
                if (!_anim.IsEnabled) _anim.Start();
            }
            else if (!on && _flags == 0)
            {
                // Leaving edit mode with no real flags clears the demo and stops the timer; with
                // flags present both are kept.
                _active = new List<FlagInfo>();
                _anim.Stop();
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var bounds = new Rect { Width = W, Height = H };
            // Everything is clipped to the rounded 8 px corners; each return path must pop the
            // clip.
            dc.PushClip(new RectangleGeometry(bounds, 8, 8));

            if (_active.Count == 0) { dc.Pop(); return; }

            // The index is clamped in case the list shrank after ShowPlaceholder replaced it.
            var cur = _active[Math.Min(_index, _active.Count - 1)];
            var baseColor = ColorOf(cur.ColorHex);
            bool checkered = RaceFlagInfo.IsCheckered(cur);

            if (checkered) DrawCheckerboard(dc, bounds);
            else DrawFlagFill(dc, bounds, baseColor);

            // Контраст текста: на светлом флаге — тёмный, иначе светлый.
            var ink = checkered ? Paper
                : Luminance(baseColor) > 0.6 ? Ink : Paper;

            var ft = new FormattedText(
                RaceFlagInfo.ShortName(cur) + "      ·      ",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, _face, 16,
                ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Width is at least 1 so the modulo and the tiling loop below never divide by zero or
            // loop forever.
            double tw = Math.Max(ft.WidthIncludingTrailingWhitespace, 1);

            // С точками-счётчиком (много флагов) строка чуть поднимается.
            double cy = (H - ft.Height) / 2 - (_active.Count > 1 ? 2 : 0);

            // На шахматке под текстом — тёмная полупрозрачная плашка.
            if (checkered)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x66, 0x0B, 0x0D, 0x10)),
                    null, new Rect(0, cy, W, ft.Height));
            }

            // Бесконечная лента: текст повторяется по всей ширине полосы.
            // The start offset lies in (-tw, 0], so copies placed every tw cover the whole width
            // with no gap while scrolling.
            double x = -(_textOff % tw);
            while (x < W) { dc.DrawText(ft, new Point(x, cy)); x += tw; }

            // Тонкая тёмная рамка по контуру.
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)), 1),
                new Rect(0.5, 0.5, W - 1, H - 1), 8, 8);

            // Точки-счётчик: активный флаг — цветом текста, остальные с α 0.4.
            if (_active.Count > 1)
            {
                const double dot = 5, gap = 4;
                double n = _active.Count;
                // Centres the dot row; e.g. 3 dots give 3×5 + 2×4 = 23 px, so the row starts at
                // (460 - 23) / 2 = 218.5.
                double sx = (W - (n * dot + (n - 1) * gap)) / 2;
                double dy = 34;
                // The cast holds because ink is always Ink or Paper, both SolidColorBrush.
                var sc = ((SolidColorBrush)ink).Color;
                for (int i = 0; i < _active.Count; i++)
                {
                    var c = i == _index ? ink
                        : Frozen(Color.FromArgb(0x66, sc.R, sc.G, sc.B)); // α 0.4
                    dc.DrawEllipse(c, null, new Point(sx + i * (dot + gap) + dot / 2, dy), dot / 2, dot / 2);
                }
            }
            dc.Pop();
        }

        /// <summary>Заливка флага: сплошной цвет, блик сверху, тень снизу и бегущая волна света.</summary>
        private void DrawFlagFill(DrawingContext dc, Rect rect, Color c)
        {
            dc.DrawRectangle(new SolidColorBrush(c), null, rect);

            // Вертикальный градиент: блик сверху, затемнение снизу.
            var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF), 0.0));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.45));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x22, 0x00, 0x00, 0x00), 1.0));
            dc.DrawRectangle(grad, null, rect);

            // Волна света шириной 90 px, бегущая по полосе.
            const double ws = 90;
            // The wave moves across 550 px, the 460 px bar plus margin, and starts 90 px to the
            // left so it enters and leaves off-screen.
            double wx0 = (_waveOff % 550) - ws;
            var wave = new LinearGradientBrush
            {
                StartPoint = new Point(wx0, 0),
                EndPoint = new Point(wx0 + ws, 0),
                MappingMode = BrushMappingMode.Absolute,
            };
            wave.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.0));
            wave.GradientStops.Add(new GradientStop(Color.FromArgb(0x2A, 0xFF, 0xFF, 0xFF), 0.5));
            wave.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.0));
            dc.DrawRectangle(wave, null, rect);
        }

        /// <summary>Шахматка финиша: клетки 10 px, сдвигающиеся вместе с волной.</summary>
        private void DrawCheckerboard(DrawingContext dc, Rect r)
        {
            var dark = Frozen(Color.FromRgb(18, 18, 18));
            var light = Frozen(Color.FromRgb(238, 238, 238));
            const double cell = 10;
            dc.DrawRectangle(light, null, r);
            // The shift repeats every 20 px, two cells, so the pattern slides seamlessly; the two
            // extra columns fill the right edge gap.
            double off = _waveOff % 20;
            int cols = (int)Math.Ceiling(r.Width / cell) + 2, rows = (int)Math.Ceiling(r.Height / cell);
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    if ((row + col) % 2 == 0)
                        dc.DrawRectangle(dark, null, new Rect(col * cell - off, row * cell, cell, cell));
        }

        /// <summary>
        /// Rec. 709 luma weights on 0–255 channels, giving 0–1; values above 0.6 get dark text.
        /// </summary>
        private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

        private static Color ColorOf(string hex)
        {
            try
            {
                // Any unparsable color string falls back to gray instead of breaking the render.
                return (Color)ColorConverter.ConvertFromString("#" + hex);
            }
            catch
            {
                return Colors.Gray;
            }
        }

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
