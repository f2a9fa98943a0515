/*
 * Sets up localization and hooks handlers for unhandled exceptions on the UI dispatcher and on the
 * app domain. On startup it then creates and shows the main window and passes it the command-line
 * arguments. Both handlers go through ShowException. It appends the root exception's text to
 * error.log in the roaming app data folder, then shows it in an error dialog, except for one COM
 * error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>Application entry point.</summary>
public partial class App : Application
{
    public App()
    {
        L.Current.Initialize(null);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        // HandleStartup runs after Show, so the window is already on screen when the arguments are
        // processed.
        main.HandleStartup(e.Args);
    }

    private static void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ShowException(e.Exception);
        // Marking the exception handled stops the dispatcher from ending the process, so the app
        // keeps running once the dialog is closed.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object; a thrown value that is not an Exception is neither
        // logged nor shown.
        if (e.ExceptionObject is Exception ex)
        {
            ShowException(ex);
        }
    }

    /// <summary>Log an exception and show it as a dialog.</summary>
    private static void ShowException(Exception ex)
    {
        // GetBaseException follows InnerException to the innermost exception, so the log and the
        // dialog show the root cause rather than its wrappers.
        var inner = ex.GetBaseException();
        var message = inner.ToString();

        // Also write it to disk: a dialog is gone once it is closed.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                DateTime.Now.ToString("u") + Environment.NewLine + message + Environment.NewLine + Environment.NewLine);
        }
        catch (Exception)
        {
            // ignore
        }

        // WINCODEC_ERR_COMPONENTNOTFOUND is logged but not shown.
        if (inner is COMException com && com.HResult == -2003292336)
        {
            return;
        }

        // For example, a 4000-character text keeps its first 2500 characters plus "...", 2503 in
        // all; the log file still gets the full text.
        if (message.Length > 2500)
        {
            message = message.Substring(0, 2500) + "...";
        }

        System.Windows.MessageBox.Show(message, L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
