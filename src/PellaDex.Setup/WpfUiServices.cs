/*
 * Implements the view-model's UI services on WPF: folder and file pickers, a yes/no confirmation,
 * clipboard copy, opening URLs and Explorer, a timed restart, closing windows, and yielding to
 * rendering. Dialogs are parented to the active window, falling back to the main window.
 * Confirmation is marshalled to the captured dispatcher when called off the UI thread.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using PellaDex.Setup.ViewModels;
using Microsoft.Win32;

namespace PellaDex.Setup.App;

/// <summary>WPF implementation of the view-model's UI services interface.</summary>
public sealed class WpfUiServices : IUiServices
{
    /// <summary>
    /// Captured once; without an Application this is the constructing thread's dispatcher, so
    /// construction belongs on the UI thread.
    /// </summary>
    readonly Dispatcher _dispatcher;
    public WpfUiServices() =>
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Null when there is no application or window, in which case dialogs open unparented.
    /// </summary>
    static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;

    public string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        // ShowDialog returns bool?, so cancel and close both yield null here.
        return dlg.ShowDialog(Owner) == true ? dlg.FolderName : null;
    }

    public string? PickFile(string title, string filter)
    {
        var dlg = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public Task<bool> ConfirmAsync(string title, string message, string yes, string no)
    {
        // Off-thread callers get a task that completes when the user answers; on the UI thread the
        // box blocks and a completed task returns.
        if (!_dispatcher.CheckAccess())
            return _dispatcher.InvokeAsync(() => ConfirmOnUiThread(title, message, yes, no)).Task;
        return Task.FromResult(ConfirmOnUiThread(title, message, yes, no));
    }

    static bool ConfirmOnUiThread(string title, string message, string yes, string no)
    {
        var owner = Owner;
        // MessageBox buttons always read Yes and No, so the custom meanings are spelled out in the
        // text.
        var text = $"{message}\n\nYes: {yes}\nNo: {no}";
        var result = owner is null
            ? MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    public bool CopyToClipboard(string text)
    {
        // SetText throws COMException when the clipboard is locked by another app.
        try { Clipboard.SetText(text); return true; }
        catch (COMException) { return false; }
    }

    public void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public void OpenFolder(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });

    /// <summary>
    /// Restarts after a 5-second delay with the quoted message shown to the user.
    /// </summary>
    public void RestartComputer() =>
        Process.Start(new ProcessStartInfo("shutdown.exe",
            "/r /t 5 /c \"PellaDex setup: restarting to finish enabling Docker\"")
        { CreateNoWindow = true, UseShellExecute = false });

    /// <summary>Close every window so the application shuts down, including any
    /// window that is not the main window.</summary>
    public void CloseApp()
    {
        // Closing a window removes it from Windows, so the list is copied before iterating.
        foreach (var w in Application.Current.Windows.OfType<Window>().ToList())
            w.Close();
    }

    /// <summary>
    /// Awaiting the empty Render-priority callback lets queued work at that priority or higher,
    /// such as pending drawing, run first.
    /// </summary>
    public Task PumpUiForRenderAsync() =>
        _dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render).Task;
}
