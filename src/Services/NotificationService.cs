/*
 * Runs the app's tray presence and new-mail balloon alerts. Register creates the tray icon and
 * hooks the main window so that minimizing or closing hides it to the tray instead of ending the
 * app. The tray menu and double-click bring the window back, and only the menu's Exit lets the
 * window really close. ShowNewEmail and the window handlers all route their balloons through
 * ShowInfo, which queues them on the WPF dispatcher. Unregister undoes the hooks and disposes the
 * icon, after which alerts are ignored.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Serilog;

namespace MeridianMail.Services;

/// <summary>
/// Desktop notification service for new emails
/// </summary>
public static class NotificationService
{
    private const int NotificationTimeoutMs = 7000;

    /// <summary>
    /// Guards Register and Unregister against repeated calls and makes ShowNewEmail a no-op while
    /// unregistered.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Set only by ExitApplication; while false, every close of the main window is cancelled.
    /// </summary>
    private static bool _allowExit;
    /// <summary>
    /// Limits the minimize tip to once per registration.
    /// </summary>
    private static bool _backgroundTipShown;
    private static Window? _mainWindow;
    private static NotifyIcon? _trayIcon;

    /// <summary>
    /// Register the notification service
    /// </summary>
    public static void Register(Window mainWindow)
    {
        // A second Register is ignored even if it passes a different window, which then stays
        // unhooked.
        if (_registered)
        {
            return;
        }

        _mainWindow = mainWindow;
        // Resetting the flags lets a Register after Unregister start fresh.
        _allowExit = false;
        _backgroundTipShown = false;
        _trayIcon = CreateTrayIcon();
        _trayIcon.Visible = true;
        // These two handlers are what turn close and minimize into hide-to-tray.
        mainWindow.Closing += MainWindow_Closing;
        mainWindow.StateChanged += MainWindow_StateChanged;
        _registered = true;

        Log.Information("App notifications registered");
    }

    /// <summary>
    /// Unregister the notification service
    /// </summary>
    public static void Unregister()
    {
        if (!_registered)
        {
            return;
        }

        // After detaching, closing the window is no longer cancelled.
        if (_mainWindow != null)
        {
            _mainWindow.Closing -= MainWindow_Closing;
            _mainWindow.StateChanged -= MainWindow_StateChanged;
        }

        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            // The menu is created in CreateTrayIcon and belongs to this class, so it is disposed
            // along with the icon.
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
        }

        _mainWindow = null;
        _trayIcon = null;
        _registered = false;
    }

    /// <summary>
    /// Show notification for new emails
    /// </summary>
    public static void ShowNewEmail(int count, string folder)
    {
        if (!_registered)
            return;

        // Failures are logged as warnings and never reach the caller.
        try
        {
            // For count 3 and folder "INBOX" this gives "3 new emails" and "You have 3 new
            // messages in Inbox."; a count of 0 also takes the plural wording.
            var title = count == 1 ? "New email" : $"{count} new emails";
            var body = count == 1
                ? $"You have a new message in {CleanFolderName(folder)}."
                : $"You have {count} new messages in {CleanFolderName(folder)}.";

            ShowInfo(title, body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to show notification");
        }
    }

    private static NotifyIcon CreateTrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.BackColor = System.Drawing.Color.FromArgb(36, 40, 46);
        menu.ForeColor = System.Drawing.Color.FromArgb(239, 243, 250);

        var openItem = new ToolStripMenuItem("Open Meridian Mail");
        openItem.Click += (_, _) => ShowMainWindow();

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => ExitApplication();

        menu.Items.Add(openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);

        var trayIcon = new NotifyIcon
        {
            Text = "Meridian Mail",
            Icon = LoadTrayIcon(),
            ContextMenuStrip = menu
        };
        // Double-clicking does the same as the Open menu item.
        trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        return trayIcon;
    }

    /// <summary>
    /// Tries Assets/icon.ico beside the app, then the icon tied to the running executable, then the
    /// generic system application icon.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
        if (File.Exists(iconPath))
        {
            return new Icon(iconPath);
        }

        try
        {
            // ProcessPath may be null, so the main module's file name is tried next.
            var processPath = Environment.ProcessPath
                              ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                return Icon.ExtractAssociatedIcon(processPath) ?? SystemIcons.Application;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Falling back to default tray icon");
        }

        return SystemIcons.Application;
    }

    private static void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // A null window compares unequal to Minimized, so this return also covers the unregistered
        // case.
        if (_mainWindow?.WindowState != WindowState.Minimized)
        {
            return;
        }

        _mainWindow.Hide();
        if (!_backgroundTipShown)
        {
            _backgroundTipShown = true;
            ShowInfo("Meridian Mail is still running", "Double-click the tray icon to reopen it.");
        }
    }

    private static void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowExit)
        {
            return;
        }

        // Cancelling keeps the process alive; unlike the minimize tip, this balloon appears on
        // every close.
        e.Cancel = true;
        _mainWindow?.Hide();
        ShowInfo("Meridian Mail is still running", "New mail alerts will keep appearing here.");
    }

    private static void ShowMainWindow()
    {
        // Invoke runs the work synchronously on the WPF dispatcher and does nothing when there is
        // no current Application.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_mainWindow == null)
            {
                return;
            }

            _mainWindow.Show();
            // Show alone does not restore a minimized window, so its state is reset before
            // activating.
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            _mainWindow.Activate();
        });
    }

    private static void ExitApplication()
    {
        // Set before Close so MainWindow_Closing lets the close through.
        _allowExit = true;
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            _mainWindow?.Close();
            System.Windows.Application.Current.Shutdown();
        });
    }

    private static void ShowInfo(string title, string body)
    {
        if (_trayIcon == null)
        {
            return;
        }

        // BeginInvoke queues the balloon without blocking the caller.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Unregister may have run before the queued balloon.
            if (_trayIcon == null)
            {
                return;
            }

            // Making the icon visible again ensures the balloon has an icon to attach to.
            _trayIcon.Visible = true;
            _trayIcon.ShowBalloonTip(NotificationTimeoutMs, title, body, ToolTipIcon.Info);
        });
    }

    private static string CleanFolderName(string folder)
    {
        // Blank names and any casing of "INBOX" become "Inbox"; other names pass through
        // unchanged.
        return string.IsNullOrWhiteSpace(folder)
            ? "Inbox"
            : folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? "Inbox"
                : folder;
    }
}
