/*
 * Draws and edits the force curve of one annotation on a WPF canvas, with node T mapped across the
 * width and V up the height inside a margin M. Bind picks the annotation, and Render rebuilds the
 * drawing from its Force list. The mouse handlers hit-test nodes and change that list in place.
 * After an insert or a drag they call NormalizeForce, and after every edit they raise Changed and
 * redraw. _drag holds the node being moved from button down to button up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IracingTelemetry.Models;

namespace IracingTelemetry.Garage;

/// <summary>Редактор профиля силы для аннотации газа или тормоза, в виде
/// ломаной линии. ЛКМ ставит или двигает вершину; крайние вершины двигаются
/// только по высоте. ПКМ удаляет внутреннюю вершину.</summary>
public sealed class ForceGraph : Canvas
{
    /// <summary>
    /// Margin in pixels around the plot, and also the half-size of the square hit box used to pick
    /// a node.
    /// </summary>
    private const double M = 10;
    private static readonly Brush Grid = Frozen(0x22, 0x2A, 0x33);
    private static readonly Brush Line = Frozen(0xE6, 0x46, 0x50);
    private static readonly Brush Node = Frozen(0xF0, 0xF3, 0xF7);
    private static readonly Brush Bg = Frozen(0x14, 0x1A, 0x20);

    private CoachAnnotation? _a;
    private ForceNode? _drag;
    public event Action? Changed;

    public ForceGraph()
    {
        Background = Bg; Height = 140; ClipToBounds = true;
        MouseLeftButtonDown += OnDown; MouseMove += OnMove;
        MouseLeftButtonUp += (_, _) => { _drag = null; ReleaseMouseCapture(); };
        MouseRightButtonDown += OnRemove;
        SizeChanged += (_, _) => Render();
    }

    public void Bind(CoachAnnotation? a)
    {
        // Only annotations with HasForce are kept; anything else shows the placeholder text.
        _a = a is { HasForce: true } ? a : null; Render();
    }

    private void Render()
    {
        Children.Clear();
        if (_a is null)
        {
            var t = new TextBlock { Text = "нет профиля", Foreground = Grid,
                                    FontSize = 11 };
            Children.Add(t); SetLeft(t, M); SetTop(t, M);
            return;
        }
        Line.Freeze();
        foreach (double g in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            double y = YOf((float)g);
            Children.Add(new System.Windows.Shapes.Line { X1 = M, Y1 = y,
                X2 = ActualWidth - M, Y2 = y, Stroke = Grid,
                StrokeThickness = g is 0 or 1 ? 1 : .5 });
        }
        var stroke = _a.Kind == CoachAnnKind.Brake ? Line
                                                   : Frozen(0x35, 0xD1, 0x7E);
        var pl = new Polyline { Stroke = stroke, StrokeThickness = 2 };
        foreach (var n in _a.Force)
            pl.Points.Add(new System.Windows.Point(XOf(n.T), YOf(n.V)));
        Children.Add(pl);
        foreach (var n in _a.Force)
        {
            var dot = new Ellipse { Width = 12, Height = 12, Fill = Node,
                                    Stroke = stroke, StrokeThickness = 2,
                                    Cursor = Cursors.SizeAll, Tag = n };
            SetLeft(dot, XOf(n.T) - 6); SetTop(dot, YOf(n.V) - 6);
            Children.Add(dot);
        }
    }

    private void OnDown(object? _, MouseButtonEventArgs e)
    {
        if (_a is null) return;
        var p = e.GetPosition(this);
        foreach (var n in _a.Force)         // попал в существующую → двигать
        {
            // A press within M pixels of a node on both axes grabs it, and the first match in list
            // order wins.
            if (Math.Abs(XOf(n.T) - p.X) < M && Math.Abs(YOf(n.V) - p.Y) < M)
            { _drag = n; CaptureMouse(); return; }
        }
        // A press that hits no node adds one at the pointer. Capturing the mouse lets the same
        // press keep dragging that node even when the pointer leaves the canvas.
        var node = new ForceNode(TOf(p.X), VOf(p.Y));   // иначе вставить
        _a.Force.Add(node); _a.NormalizeForce(); _drag = node; CaptureMouse();
        Changed?.Invoke(); Render();
    }

    private void OnMove(object? _, System.Windows.Input.MouseEventArgs e)
    {
        if (_drag is null || _a is null) return;
        var p = e.GetPosition(this);
        // The first and last nodes keep their T, so only interior nodes move sideways, while V is
        // clamped to 0..1 for whichever node is dragged.
        if (!ReferenceEquals(_drag, _a.Force[0])
            && !ReferenceEquals(_drag, _a.Force[^1]))
            _drag.T = Math.Clamp(TOf(p.X), 0f, 1f);
        _drag.V = Math.Clamp(VOf(p.Y), 0f, 1f);
        _a.NormalizeForce(); Changed?.Invoke(); Render();
    }

    private void OnRemove(object? _, MouseButtonEventArgs e)
    {
        // Removal stops at two nodes, and the loop skips index 0 and the last index, so the end
        // nodes cannot be deleted.
        if (_a is null || _a.Force.Count <= 2) return;
        var p = e.GetPosition(this);
        for (int i = 1; i < _a.Force.Count - 1; i++)
        {
            if (Math.Abs(XOf(_a.Force[i].T) - p.X) < M
                && Math.Abs(YOf(_a.Force[i].V) - p.Y) < M)
            { _a.Force.RemoveAt(i); Changed?.Invoke(); Render(); return; }
        }
    }

    /// <summary>
    /// With a width of 220 and a height of 140, XOf(0.5) is 10 + 0.5·200 = 110 and YOf(1) is 10,
    /// because V grows upward from the bottom margin.
    /// </summary>
    private double XOf(float t) => M + t * (ActualWidth - 2 * M);
    private double YOf(float v) => ActualHeight - M - v * (ActualHeight - 2 * M);
    /// <summary>
    /// The inverse mappings divide by at least 1, so a canvas narrower or lower than 2·M causes no
    /// division by zero. Results can fall outside 0..1 when the pointer is in the margin.
    /// </summary>
    private float TOf(double x) => (float)((x - M) / Math.Max(1, ActualWidth - 2 * M));
    private float VOf(double y) => (float)((ActualHeight - M - y) / Math.Max(1, ActualHeight - 2 * M));

    private static Brush Frozen(byte r, byte g, byte b)
    { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }
}
