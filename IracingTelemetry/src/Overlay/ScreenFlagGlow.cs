using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IracingTelemetry.Models;
using IracingTelemetry.Overlay.Widgets;

namespace IracingTelemetry.Overlay;

/// <summary>
/// Свечение по краям основного экрана цветом главного «светящегося» флага
/// (<see cref="RaceFlagInfo.TopGlow"/>). Окно поверх всех, прозрачное, мышь проходит насквозь.
/// </summary>
public sealed class ScreenFlagGlow : Window
{
    private const double EdgeThickness = 36;

    private readonly Rectangle _top = new() { Height = EdgeThickness, VerticalAlignment = VerticalAlignment.Top };
    private readonly Rectangle _bottom = new() { Height = EdgeThickness, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly Rectangle _left = new() { Width = EdgeThickness, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Rectangle _right = new() { Width = EdgeThickness, HorizontalAlignment = HorizontalAlignment.Right };

    private bool _enabled = true;
    /// <summary>Флаг, которым светим сейчас; None — не светим.</summary>
    private RaceFlags _shown = RaceFlags.None;

    public ScreenFlagGlow()
    {
        WidgetWindow.SetOverlayStyle(this);
        IsHitTestVisible = false;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        var grid = new Grid();
        foreach (var r in new[] { _top, _bottom, _left, _right }) grid.Children.Add(r);
        Content = grid;
        SourceInitialized += (_, _) => WidgetWindow.SetClickThrough(this, true);
    }

    /// <summary>Выключено — свечение спрятано и Apply ничего не делает.</summary>
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled) Reset();
    }

    /// <summary>Перерисовывает только при смене светящегося флага.</summary>
    public void Apply(RaceFlags flags)
    {
        if (!_enabled) return;
        var glow = RaceFlagInfo.TopGlow(flags);
        var flag = glow?.Flag ?? RaceFlags.None;
        if (flag == _shown) return;
        _shown = flag;
        if (glow is null) { Hide(); return; }

        var c = Color.FromRgb(Convert.ToByte(glow.ColorHex[..2], 16),
                              Convert.ToByte(glow.ColorHex.Substring(2, 2), 16),
                              Convert.ToByte(glow.ColorHex.Substring(4, 2), 16));
        _top.Fill = Edge(c, new Point(0, 0), new Point(0, 1));
        _bottom.Fill = Edge(c, new Point(0, 1), new Point(0, 0));
        _left.Fill = Edge(c, new Point(0, 0), new Point(1, 0));
        _right.Fill = Edge(c, new Point(1, 0), new Point(0, 0));
        Show();
    }

    public void Reset()
    {
        _shown = RaceFlags.None;
        Hide();
    }

    /// <summary>Градиент от цвета у края экрана к прозрачному внутрь.</summary>
    private static Brush Edge(Color c, Point from, Point to)
    {
        var b = new LinearGradientBrush(Color.FromArgb(200, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B), from, to);
        b.Freeze();
        return b;
    }
}
