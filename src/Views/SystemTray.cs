/*
 * Keeps the main window reachable when it is not on screen. A second copy of the program calls
 * RequestRestore, which signals a named event that the running copy waits on; the running copy
 * then shows and activates its window. When the close behaviour is Tray, HideToTray hides the
 * window behind a notification-area icon whose click restores it and whose menu can also exit.
 */
using System.Windows;

namespace PelleNor.Views;

public sealed class SystemTray : IDisposable
{
    private const string RestoreEventName = @"Local\PelleNorDesktopRestore";
    private readonly Window _window;
    private readonly EventWaitHandle _restore;
    private readonly RegisteredWaitHandle _wait;
    private readonly System.Windows.Forms.NotifyIcon _icon;

    /// <summary>
    /// Signals the running copy; does nothing when no copy is listening.
    /// </summary>
    public static void RequestRestore()
    {
        try { using var restore = EventWaitHandle.OpenExisting(RestoreEventName); restore.Set(); }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    public SystemTray(Window window, Action exit)
    {
        _window = window;
        _restore = new EventWaitHandle(false, EventResetMode.AutoReset, RestoreEventName);
        _wait = ThreadPool.RegisterWaitForSingleObject(_restore, (_, _) => window.Dispatcher.InvokeAsync(Restore), null, Timeout.Infinite, false);
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => Restore());
        menu.Items.Add("退出", null, (_, _) => exit());
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/PelleNor;component/Assets/ObviRel.ico")).Stream;
        _icon = new System.Windows.Forms.NotifyIcon { Icon = new System.Drawing.Icon(stream), Text = "PelleNor", ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) Restore(); };
    }

    public void HideToTray()
    {
        _icon.Visible = true;
        _window.Hide();
    }

    public void Restore()
    {
        _icon.Visible = false;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _restore.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
    }
}
