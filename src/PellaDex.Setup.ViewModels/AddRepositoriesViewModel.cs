/*
 * Lets the user pick local repositories and copies them into the installed PellaDex through the
 * workflow. The picker's selection decides whether the copy command is enabled. CopyAsync shows
 * each progress message in Status and puts per-repository warnings, or a SetupException's message,
 * in Message. The window is told to close only when Message stays empty.
 */
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.ViewModels;

/// <summary>Copies more local repositories into an installed PellaDex.</summary>
public sealed class AddRepositoriesViewModel : ObservableObject
{
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private string _status = "";
    private string _message = "";

    public AddRepositoriesViewModel(ISetupWorkflow workflow, IUiServices ui, WizardState state)
    {
        _workflow = workflow;
        _ui = ui;
        Picker = new LocalRepositoriesPageViewModel(state, ui) { WantLocalRepos = true };
        // Copying needs at least one selected path; the picker's CanGoNext changes prompt the
        // command to recheck this.
        CopyCommand = new AsyncCommand(CopyAsync, () => Picker.SelectedPaths.Count > 0);
        // The picker raises CanGoNext whenever the selection changes.
        Picker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PageViewModel.CanGoNext)) CopyCommand.RaiseCanExecuteChanged();
        };
    }

    public LocalRepositoriesPageViewModel Picker { get; }
    public AsyncCommand CopyCommand { get; }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }

    /// <summary>Every selected repository was copied; the window closes.</summary>
    public event EventHandler? CopyCompleted;

    private async Task CopyAsync()
    {
        Message = "";
        try
        {
            // An existing repository is replaced only after the progress page's confirmation;
            // ConfigureAwait(true) resumes on the UI context, where Status and Message are set.
            var copied = await _workflow.AddRepositoriesAsync(Picker.SelectedPaths,
                name => ProgressPageViewModel.ConfirmReplaceAsync(_ui, name),
                new InlineProgress<SetupProgress>(p => Status = p.Message), CancellationToken.None).ConfigureAwait(true);
            Message = string.Join(Environment.NewLine,
                copied.Where(r => r.Warning is not null).Select(r => r.Name + ": " + r.Warning));
        }
        catch (SetupException ex)
        {
            Message = ex.Message;
            return;
        }

        // Any warning or error leaves Message non-empty, so the window stays open for the user to
        // read it.
        if (Message.Length == 0) CopyCompleted?.Invoke(this, EventArgs.Empty);
    }
}
