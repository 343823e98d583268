using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using IracingTelemetry.Overlay.Widgets;
using IracingTelemetry.Services;

namespace IracingTelemetry.Overlay;

/// <summary>
/// Держит все виджеты: восстанавливает их раскладку, глобальные горячие клавиши
/// (Ctrl+Shift+E — правка раскладки, Ctrl+Shift+H — спрятать/показать все),
/// при закрытии сохраняет раскладку в настройки.
/// </summary>
public sealed class OverlayManager : IDisposable
{
    private const int HotkeyEdit = 0xB001, HotkeyHide = 0xB002;
    private const uint ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    private readonly OverlaySettings _settings;
    private readonly List<WidgetWindow> _widgets = new();
    /// <summary>Виджеты, которые пользователь оставил включёнными.</summary>
    private readonly HashSet<WidgetWindow> _enabled = new();
    private HwndSource? _hotkeys;
    private bool _editMode, _allHidden;

    public OverlayManager(OverlaySettings settings) => _settings = settings;

    public IReadOnlyList<WidgetWindow> Widgets => _widgets;

    public bool EditMode
    {
        get => _editMode;
        set
        {
            _editMode = value;
            foreach (var w in _widgets) w.SetEditMode(value);
        }
    }

    public bool IsVisible(WidgetWindow widget) => _enabled.Contains(widget);

    /// <summary>Ставит виджет на сохранённое место (иначе — на место по умолчанию) и показывает,
    /// если он не был выключен.</summary>
    public void Add(WidgetWindow widget)
    {
        _widgets.Add(widget);
        if (_settings.Widgets.TryGetValue(widget.WidgetId, out var l))
        {
            widget.Left = l.Left;
            widget.Top = l.Top;
            if (l.Width > 0 && l.Height > 0)
            {
                widget.SizeToContent = SizeToContent.Manual;
                widget.Width = l.Width;
                widget.Height = l.Height;
            }
            if (!l.Visible) return;
        }
        else
        {
            widget.Left = widget.StartPosition.X;
            widget.Top = widget.StartPosition.Y;
        }
        _enabled.Add(widget);
        if (!_allHidden) widget.Show();
    }

    public void SetVisible(WidgetWindow widget, bool visible)
    {
        if (visible) { _enabled.Add(widget); if (!_allHidden) widget.Show(); }
        else { _enabled.Remove(widget); widget.Hide(); }
    }

    public void RegisterHotkeys()
    {
        // невидимое окно-приёмник сообщений WM_HOTKEY
        _hotkeys = new HwndSource(new HwndSourceParameters("IracingTelemetryHotkeys") { ParentWindow = new IntPtr(-3) });
        _hotkeys.AddHook(WndProc);
        if (!RegisterHotKey(_hotkeys.Handle, HotkeyEdit, ModControl | ModShift | ModNoRepeat, 0x45)) // E
            Log.Warn("Горячая клавиша Ctrl+Shift+E занята другой программой.");
        if (!RegisterHotKey(_hotkeys.Handle, HotkeyHide, ModControl | ModShift | ModNoRepeat, 0x48)) // H
            Log.Warn("Горячая клавиша Ctrl+Shift+H занята другой программой.");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey) return IntPtr.Zero;
        int id = wParam.ToInt32();
        if (id == HotkeyEdit) { EditMode = !EditMode; handled = true; }
        else if (id == HotkeyHide) { ToggleAllHidden(); handled = true; }
        return IntPtr.Zero;
    }

    private void ToggleAllHidden()
    {
        _allHidden = !_allHidden;
        foreach (var w in _widgets)
        {
            if (_allHidden) w.Hide();
            else if (_enabled.Contains(w)) w.Show();
        }
    }

    public void Dispose()
    {
        if (_hotkeys != null)
        {
            UnregisterHotKey(_hotkeys.Handle, HotkeyEdit);
            UnregisterHotKey(_hotkeys.Handle, HotkeyHide);
            _hotkeys.Dispose();
            _hotkeys = null;
        }
        foreach (var w in _widgets)
        {
            bool manual = w.SizeToContent == SizeToContent.Manual;
            _settings.Widgets[w.WidgetId] = new WidgetLayout
            {
                Left = w.Left,
                Top = w.Top,
                Width = manual ? w.ActualWidth : 0,
                Height = manual ? w.ActualHeight : 0,
                Visible = _enabled.Contains(w),
            };
        }
        _settings.Save();
        foreach (var w in _widgets)
        {
            try { w.Close(); } catch { }
        }
    }
}
