using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace IracingTelemetry.Overlay.Widgets;

/// <summary>Как виджет меняет размер в режиме правки: Fluid — содержимое следует за окном,
/// Uniform — содержимое равномерно масштабируется от NaturalSizeHint.</summary>
public enum WidgetResizeMode { Fluid, Uniform }

/// <summary>
/// Основа всех виджетов оверлея: окно без рамки, прозрачное, поверх всех окон, без кнопки
/// на панели задач и без активации при показе. Вне режима правки мышь проходит сквозь окно
/// в симулятор; в режиме правки окно можно тянуть мышью и менять размер за уголок.
/// </summary>
public abstract class WidgetWindow : Window
{
    public string WidgetId { get; protected set; } = "";
    public string DisplayName { get; protected set; } = "";
    public bool IsEditMode { get; private set; }

    /// <summary>Место на экране, пока пользователь не переставил виджет.</summary>
    protected virtual Point DefaultPosition => new(100, 100);
    protected virtual WidgetResizeMode ResizeBehavior => WidgetResizeMode.Uniform;
    /// <summary>Естественный размер содержимого; пустой — по содержимому.</summary>
    protected virtual Size NaturalSizeHint => Size.Empty;

    internal Point StartPosition => DefaultPosition;

    private bool _wrapping;

    protected WidgetWindow()
    {
        SetOverlayStyle(this);
        SizeToContent = SizeToContent.WidthAndHeight;
        MouseLeftButtonDown += (_, e) =>
        {
            if (IsEditMode && e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        SourceInitialized += (_, _) => SetClickThrough(this, !IsEditMode);
    }

    /// <summary>Uniform: содержимое кладётся в Viewbox естественного размера, и при изменении
    /// окна масштабируется равномерно.</summary>
    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (_wrapping || ResizeBehavior != WidgetResizeMode.Uniform || newContent is not UIElement el) return;
        _wrapping = true;
        Content = null;
        var hint = NaturalSizeHint;
        if (!hint.IsEmpty && el is FrameworkElement fe && double.IsNaN(fe.Width) && double.IsNaN(fe.Height))
        {
            fe.Width = hint.Width;
            fe.Height = hint.Height;
        }
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = el };
        _wrapping = false;
    }

    /// <summary>Вызывает OverlayManager: правка раскладки или обычный режим.</summary>
    public void SetEditMode(bool edit)
    {
        IsEditMode = edit;
        ResizeMode = edit ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        SetClickThrough(this, !edit);
        OnEditModeChanged(edit);
    }

    protected virtual void OnEditModeChanged(bool edit) { }

    /// <summary>Показывает/прячет содержимое, не закрывая окно.</summary>
    public void SetContentVisible(bool visible) => Opacity = visible ? 1 : 0;

    /// <summary>Окно оверлея: без рамки, прозрачное, поверх всех, без панели задач и без активации.</summary>
    internal static void SetOverlayStyle(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.Topmost = true;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
    }

    // ---------- Win32: клики насквозь ----------

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    /// <summary>WS_EX_TRANSPARENT пропускает мышь сквозь окно; пока окна нет, ничего не делает.</summary>
    internal static void SetClickThrough(Window window, bool on)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int ex = GetWindowLong(hwnd, GwlExStyle) | WsExToolWindow;
        SetWindowLong(hwnd, GwlExStyle, on ? ex | WsExTransparent : ex & ~WsExTransparent);
    }
}
