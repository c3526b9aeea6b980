/*
 * Test doubles and helpers for driving the setup view models without WPF. FakeUi stands in for the
 * app's dialogs and shell and records every call. UiThread is a SynchronizationContext that runs
 * posted callbacks one at a time on its own thread, so awaits inside a test body and inside async
 * commands resume there in order. Drive polls a condition every 20 ms for up to 30 s; this is how
 * tests wait for async commands to become enabled again and for the wizard to change pages. Tests
 * wrap their body in UiThread.Run, execute commands, and then await one of Drive's waits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using PellaDex.Setup.ViewModels;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.Tests.ViewModels;

/// <summary>The WPF app's dialogs and shell, recorded; ConfirmAsync answers from <see cref="Answers"/>, then yes.</summary>
public sealed class FakeUi : IUiServices
{
    public string? Folder { get; set; }
    public Queue<bool> Answers { get; } = new();
    public List<string> Asked { get; } = new();
    public List<string> Folders { get; } = new();
    public List<string> Urls { get; } = new();
    public string? Copied { get; private set; }
    public bool Closed { get; private set; }
    public bool Restarted { get; private set; }

    public string? PickFolder(string title) => Folder;
    public string? PickFile(string title, string filter) => null;

    public Task<bool> ConfirmAsync(string title, string message, string yes, string no)
    {
        Asked.Add(title);
        // The title is recorded for every call. Queued answers are used in order, and once the
        // queue is empty each confirmation answers yes.
        return Task.FromResult(Answers.Count == 0 || Answers.Dequeue());
    }

    /// <summary>
    /// The text is stored, and the method reports success for any non-null text.
    /// </summary>
    public bool CopyToClipboard(string text) => (Copied = text) is not null;
    public void OpenUrl(string url) => Urls.Add(url);
    public void OpenFolder(string path) => Folders.Add(path);
    public void RestartComputer() => Restarted = true;
    public void CloseApp() => Closed = true;
    public Task PumpUiForRenderAsync() => Task.CompletedTask;
}

/// <summary>One thread that runs every continuation in turn, as the WPF dispatcher does.</summary>
public sealed class UiThread : SynchronizationContext
{
    /// <summary>
    /// Holds the callbacks for the UI thread. Completing adding ends the consuming loop in Run, and
    /// with it the thread.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();
    private Thread _thread = null!;

    public override void Post(SendOrPostCallback d, object? state)
    {
        // After CompleteAdding, Add throws InvalidOperationException. Continuations posted once
        // the body has finished are therefore dropped.
        try { _queue.Add((d, state)); }
        catch (InvalidOperationException) { } // the test has ended
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        // On the UI thread itself, waiting for its own queue would never return. Once the queue is
        // closed, nothing would drain it. In both cases the callback runs inline.
        if (Thread.CurrentThread == _thread || _queue.IsAddingCompleted) { d(state); return; }
        using var done = new ManualResetEventSlim();
        // Otherwise the callback is queued and the caller blocks until it has run. The finally
        // releases the wait even if the callback throws.
        Post(_ => { try { d(state); } finally { done.Set(); } }, null);
        done.Wait();
    }

    public static Task Run(Func<Task> body)
    {
        var ui = new UiThread();
        var result = new TaskCompletionSource();
        ui._thread = new Thread(() =>
        {
            // Installing the context on the new thread makes every await in the body post its
            // continuation back to this queue.
            SetSynchronizationContext(ui);
            // The body is the first queued item. Its async lambda runs as async void, and the loop
            // below runs its continuations as they are posted.
            ui.Post(async _ =>
            {
                try { await body(); result.TrySetResult(); }
                catch (Exception e) { result.TrySetException(e); }
                finally { ui._queue.CompleteAdding(); }
            }, null);
            foreach (var (d, state) in ui._queue.GetConsumingEnumerable())
            {
                try { d(state); }
                catch (Exception e) { result.TrySetException(e); } // an async void command that threw
            }
        }) { IsBackground = true };
        ui._thread.Start();
        return result.Task;
    }
}

public static class Drive
{
    public static async Task Until(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked right away, then every 20 ms. A TimeoutException naming the
        // awaited thing is thrown after 30 s.
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("Waited 30 s for " + what + ".");
            await Task.Delay(20);
        }
    }

    /// <summary>Runs an AsyncCommand and waits until it has finished.</summary>
    public static async Task Run(AsyncCommand command, string what)
    {
        // This relies on the command being disabled while it runs. After Execute it waits for
        // CanExecute to turn true again, so a command that finished synchronously returns at once.
        Assert.True(command.CanExecute(null), what + " is disabled.");
        command.Execute(null);
        await Until(() => command.CanExecute(null), what + " to finish");
    }

    /// <summary>Presses Next and returns the page it led to.</summary>
    public static async Task<T> Next<T>(this WizardViewModel w) where T : PageViewModel
    {
        var from = w.Current;
        // Next may be disabled while a page validates, so it is awaited first. The wait after
        // Execute makes sure the page actually changed before the type is asserted.
        await Until(() => w.NextCommand.CanExecute(null), "Next on '" + from.Title + "'");
        w.NextCommand.Execute(null);
        await Until(() => w.Current != from, "Next to leave '" + from.Title + "'");
        return Assert.IsType<T>(w.Current);
    }

    /// <summary>Waits for the install on the Progress page to end on page T.</summary>
    public static async Task<T> Installed<T>(this WizardViewModel w) where T : PageViewModel
    {
        // Ends either when the wizard leaves the Progress page or when the install fails. A
        // failure fails the test and shows the progress error text.
        await Until(() => w.Current is not ProgressPageViewModel || w.Progress.Failed, "the install");
        Assert.False(w.Progress.Failed, w.Progress.ErrorMessage);
        return Assert.IsType<T>(w.Current);
    }

    /// <summary>Express from Welcome (or the Existing install page) to Summary, with nothing chosen on the way.</summary>
    public static async Task<SummaryPageViewModel> ToSummary(this WizardViewModel w)
    {
        Assert.True((await w.Next<SetupTypePageViewModel>()).IsExpress);
        await w.Next<HostedRepositoriesPageViewModel>();
        await w.Next<LocalRepositoriesPageViewModel>();
        return await w.Next<SummaryPageViewModel>();
    }
}
