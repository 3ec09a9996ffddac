using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace Copyra.Services;

/// <summary>
/// 系统托盘：图标（程序自身的图标）、提示文字、右键菜单 显示/设置/退出，双击显示窗口
/// </summary>
public class TrayService : ITrayService, IDisposable
{
    private TrayIcon? _trayIcon;
    private PopupMenu? _menu;
    private System.Drawing.Icon? _icon;

    public event EventHandler? ShowWindowRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    /// <summary>
    /// 在 UI 线程调用：托盘的消息窗口建在调用线程上（不用另开线程的 TrayIconWithContextMenu），
    /// 所以菜单和双击事件都在 UI 线程触发，Show/ShowNotification 可以紧接着调用
    /// </summary>
    public void Initialize()
    {
        // A second call returns early, so the icon, menu and handlers are only ever created once.
        if (_trayIcon != null) return;
        _icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _menu = new PopupMenu
        {
            Items =
            {
                new PopupMenuItem(Lang.Get("Tray_Show"), (_, _) => ShowWindowRequested?.Invoke(this, EventArgs.Empty)),
                new PopupMenuItem(Lang.Get("Tray_Settings"), (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty)),
                new PopupMenuSeparator(),
                new PopupMenuItem(Lang.Get("Tray_Exit"), (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty))
            }
        };
        // A handle of 0 is passed when no icon could be extracted from the executable.
        _trayIcon = new TrayIcon
        {
            Icon = _icon?.Handle ?? 0,
            ToolTip = Lang.Get("Tray_Tooltip")
        };
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftDoubleClick)
            {
                ShowWindowRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (e.MouseEvent == MouseEvent.IconRightMouseUp)
            {
                // 菜单所有者须在前台，点别处时菜单才会关闭
                SetForegroundWindow(_trayIcon.WindowHandle);
                // The menu is owned by the tray's message window and opens at the point reported
                // with the mouse event.
                _menu.Show(_trayIcon.WindowHandle, e.Point.X, e.Point.Y);
            }
        };
        _trayIcon.Create();
    }

    public void Show() => _trayIcon?.Show();

    public void Hide() => _trayIcon?.Hide();

    public void ShowNotification(string title, string message) => _trayIcon?.ShowNotification(title, message);

    public void Dispose()
    {
        // The tray icon is disposed before the icon whose handle it was given.
        _trayIcon?.Dispose();
        _trayIcon = null;
        _icon?.Dispose();
        _icon = null;
        GC.SuppressFinalize(this);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
