/*
 * Shows a Windows Forms notification icon for a WPF window. Its context menu lists the mounter's
 * sessions and offers open, unmount, unmount-all, show-window and exit actions. Apply turns the
 * icon on or off according to the ShowTrayIcon setting. When the setting is on, Apply creates the
 * icon once and builds the menu through Refresh, which runs again after each successful unmount so
 * the list follows the mounter's sessions. Opening a drive and exiting go through callbacks the
 * owner supplies, and Dispose removes the icon along with its menu and icon stream.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.App;

/// <summary>Notification icon with tray menu for active mounted ISO sessions.</summary>
internal sealed class TrayIconService : IDisposable
{
    private readonly Window _window;
    private readonly UniversalMounter _mounter;
    private readonly System.Action _exit;
    /// <summary>
    /// Called with a path ending in a backslash, which the Open action builds from the session's
    /// drive letter.
    /// </summary>
    private readonly System.Action<string> _openDrive; // drive letter like "E:\"
    private NotifyIcon? _icon;
    /// <summary>
    /// Kept open alongside the icon built from it and disposed together with the icon.
    /// </summary>
    private Stream? _iconStream;

    public TrayIconService(Window window, UniversalMounter mounter, System.Action exit, System.Action<string> openDrive)
    {
        _window = window;
        _mounter = mounter;
        _exit = exit;
        _openDrive = openDrive;
    }

    public void Apply()
    {
        // With the setting off, an existing icon is removed; otherwise EnsureIcon must run first,
        // because Refresh does nothing while the icon is null.
        if (!AppSettings.Current.ShowTrayIcon)
        {
            DisposeIcon();
            return;
        }
        EnsureIcon();
        Refresh();
    }

    public void Refresh()
    {
        if (_icon is null) return;

        // Builds a fresh menu on every call instead of editing the old one.
        var menu = new ContextMenuStrip();

        menu.Items.Add(L.T("Tray.Show"), null, (_, _) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());

        // Sessions with a blank source are left out, since the source supplies both the label and
        // the unmount target.
        var sessions = _mounter.Sessions.Where(item => !string.IsNullOrWhiteSpace(item.Source)).ToList();
        if (sessions.Count == 0)
        {
            menu.Items.Add(L.T("Tray.NoMounts")).Enabled = false;
        }
        else
        {
            foreach (var record in sessions)
            {
                var source = record.Source!;
                var label = string.IsNullOrWhiteSpace(record.DriveLetter)
                    ? Path.GetFileName(source)
                    : record.DriveLetter + "  " + Path.GetFileName(source);
                var item = new ToolStripMenuItem(label);
                item.DropDownItems.Add(L.T("Mounts.Open"), null, (_, _) =>
                {
                    if (!string.IsNullOrWhiteSpace(record.DriveLetter))
                    {
                        ShowWindow();
                        // Normalizes any form of the letter, so "E", "E:" and "E:\" all become
                        // "E:\".
                        _openDrive(record.DriveLetter.TrimEnd(':', '\\') + ":\\");
                    }
                });
                item.DropDownItems.Add(L.T("Mounts.Unmount"), null, (_, _) => TryUnmount(source));
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new ToolStripSeparator());
        // Passes the literal target "all" to the same dismount path as single entries.
        menu.Items.Add(L.T("Tray.UnmountAll"), null, (_, _) => TryUnmount("all"));
        menu.Items.Add(L.T("Tray.Exit"), null, (_, _) => _exit());

        // The previous menu is disposed before it is replaced, so each rebuild leaves only one
        // live menu.
        _icon.ContextMenuStrip?.Dispose();
        _icon.ContextMenuStrip = menu;
        _icon.Text = Truncate(L.T("App.Title"));
        _icon.Visible = true;
    }

    public void ShowWindow()
    {
        _window.ShowInTaskbar = true;
        _window.Show();
        // A minimized window is restored before Activate, so it is actually brought up rather than
        // only shown.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void HideWindow()
    {
        _window.Hide();
        _window.ShowInTaskbar = false;
    }

    private void EnsureIcon()
    {
        // Repeated calls reuse the existing icon.
        if (_icon is not null) return;

        // the application icon is taken from the embedded pack resources.
        _iconStream = System.Windows.Application.GetResourceStream(
            new System.Uri("pack://application:,,,/Assets/app.ico"))?.Stream;
        _icon = new NotifyIcon
        {
            Icon = _iconStream is not null ? new Icon(_iconStream) : SystemIcons.Application,
            Visible = true,
            Text = Truncate(L.T("App.Title"))
        };
        _icon.DoubleClick += (_, _) => ShowWindow();
    }

    private void TryUnmount(string target)
    {
        try
        {
            _mounter.Dismount(target);
            // The menu is rebuilt only after a successful dismount; a failure shows its message
            // over the window and leaves the menu unchanged.
            Refresh();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(_window, ex.Message, L.T("App.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DisposeIcon()
    {
        if (_icon is not null)
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Dispose();
            _icon = null;
        }
        _iconStream?.Dispose();
        _iconStream = null;
    }

    public void Dispose() => DisposeIcon();

    /// <summary>
    /// Keeps at most 63 characters, so a 70-character title becomes its first 63.
    /// </summary>
    private static string Truncate(string text) => text.Length > 63 ? text[..63] : text;
}
