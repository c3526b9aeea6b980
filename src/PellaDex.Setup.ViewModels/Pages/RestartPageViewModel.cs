/*
 * Asks the user to restart Windows and shows the message given at construction as the subtitle.
 * The restart happens only after a confirmation, while LaterCommand just closes the app.
 */
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// Shown when Windows has to restart before setup can go on. Setup continues when the user signs in again.
/// </summary>
public sealed class RestartPageViewModel : PageViewModel
{
    private readonly IUiServices _ui;

    public RestartPageViewModel(IUiServices ui, string message)
    {
        _ui = ui;
        Message = message;

        RestartNowCommand = new AsyncCommand(async () =>
        {
            var go = await _ui.ConfirmAsync("Restart now?",
                "Save your work first. Windows restarts right away, and setup continues when you sign in again.",
                "Restart now", "Not yet").ConfigureAwait(true);
            // Declining the confirmation leaves the page open and does nothing else.
            if (go) _ui.RestartComputer();
        });

        LaterCommand = new RelayCommand(() => _ui.CloseApp());
    }

    public override string Title => "Restart needed";
    public override string Subtitle => Message;
    public override bool ShowBack => false;
    public override bool ShowNext => false;

    public string Message { get; }
    public AsyncCommand RestartNowCommand { get; }
    public RelayCommand LaterCommand { get; }
}
