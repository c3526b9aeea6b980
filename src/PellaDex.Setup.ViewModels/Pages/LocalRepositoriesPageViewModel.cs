/*
 * Backs the page where the user picks Git repositories on this computer to copy. Rows come from
 * two places: OnEnterAsync rebuilds them from the saved LocalReposToCopy, and BrowseAsync adds
 * repositories found under a chosen folder. Both then size the new rows through
 * EstimateSizesAsync. Every row's PropertyChanged calls RefreshNextState, which keeps CanGoNext
 * and ShowPickHint current. OnLeave saves the selected paths back to the config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>One selectable repository row.</summary>
public sealed class RepoItem : ObservableObject
{
    private bool _selected;
    private string _size = "";

    public RepoItem(string path, string displayName, bool selected)
    {
        Path = path;
        DisplayName = displayName;
        _selected = selected;
    }

    public string Path { get; }
    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public string SizeText
    {
        get => _size;
        set => Set(ref _size, value);
    }
}

public sealed class LocalRepositoriesPageViewModel : PageViewModel, IDisposable
{
    private readonly WizardState _state;
    private readonly IUiServices _ui;
    private bool _wantLocalRepos;
    /// <summary>
    /// Holds the source for the newest size run; each EstimateSizesAsync call cancels the previous
    /// one before replacing it, so older loops stop.
    /// </summary>
    private CancellationTokenSource? _sizeCts;
    private string _status = "";

    public ObservableCollection<RepoItem> Repos { get; } = [];

    public LocalRepositoriesPageViewModel(WizardState state, IUiServices ui)
    {
        _state = state;
        _ui = ui;
        // Browse is enabled only while opted in, and the WantLocalRepos setter raises
        // CanExecuteChanged so the button follows the checkbox.
        BrowseCommand = new AsyncCommand(BrowseAsync, () => _wantLocalRepos);
        SelectAllCommand = new RelayCommand(() => SetAll(true));
        SelectNoneCommand = new RelayCommand(() => SetAll(false));
    }

    public override string Title => "Repositories on this computer";
    public override string Subtitle => "Optional. You can add local repositories later in PellaDex.";
    public string OptInLabel => "Copy repositories from this computer into PellaDex";
    public string LocalHelp =>
        "We copy the repositories you pick into PellaDex's storage. Your originals are never changed.";
    public string PickHint => "Choose a folder and select at least one repository to continue.";

    public AsyncCommand BrowseCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }

    public bool WantLocalRepos
    {
        get => _wantLocalRepos;
        set
        {
            // Set returns false when the value is unchanged, which skips the command and Next
            // refresh.
            if (!Set(ref _wantLocalRepos, value)) return;
            BrowseCommand.RaiseCanExecuteChanged();
            RefreshNextState();
        }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool ShowPickHint => WantLocalRepos && !CanGoNext;
    public IReadOnlyList<string> SelectedPaths => [.. Repos.Where(r => r.IsSelected).Select(r => r.Path)];

    /// <summary>
    /// Opted out always passes. Opted in needs at least one ticked row, so two unticked rows give
    /// false and show the pick hint.
    /// </summary>
    public override bool CanGoNext => !WantLocalRepos || Repos.Any(r => r.IsSelected);

    public override async Task OnEnterAsync()
    {
        // Returning from later steps should remember earlier selections.
        WantLocalRepos = _state.Config.LocalReposToCopy.Count > 0;
        // Saved paths come back ticked because OnLeave stores only selected paths.
        Repos.Clear();
        var added = new List<RepoItem>();
        foreach (var p in _state.Config.LocalReposToCopy)
        {
            var item = new RepoItem(p, System.IO.Path.GetFileName(p), selected: true)
            {
                SizeText = "Calculating...",
            };
            item.PropertyChanged += (_, _) => RefreshNextState();
            Repos.Add(item);
            added.Add(item);
        }
        Status = added.Count > 0 ? $"Found {added.Count} repositories. Calculating sizes…" : "";
        RefreshNextState();
        // Awaited, so entering the page completes only after every row is sized or the run is
        // cancelled.
        if (added.Count > 0) await EstimateSizesAsync(added);
    }

    private void SetAll(bool value)
    {
        foreach (var r in Repos) r.IsSelected = value;
        RefreshNextState();
    }

    private void RefreshNextState()
    {
        RaiseCanGoNext();
        OnPropertyChanged(nameof(ShowPickHint));
    }

    public async Task BrowseAsync()
    {
        var chosen = _ui.PickFolder(
            "Choose a Git repository, or a folder that contains your Git repositories");
        // A null or empty result means the folder dialog was cancelled.
        if (string.IsNullOrEmpty(chosen)) return;

        Status = "Looking for Git repositories";
        var found = await Task.Run(() =>
            Operations.GitRepoFinder.Find(chosen, depth: 2, max: 300));

        if (found.Count == 0)
        {
            Status = "No Git repositories found there (we look two levels deep).";
            return;
        }

        // With 10 repositories found all are ticked; with 12 none are, so the user chooses.
        var preselect = found.Count <= 10;
        var added = new List<RepoItem>();
        foreach (var path in found)
        {
            // Paths already listed are skipped case-insensitively, so browsing twice keeps
            // existing rows and their ticks.
            if (Repos.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue; // already in the list
            // Shows the path relative to the chosen folder: C:\code and C:\code\app\web give
            // app\web. If the chosen folder is itself the repository, the folder name is shown
            // instead.
            var display = path.Length > chosen.Length
                ? path[chosen.Length..].TrimStart('\\', '/')
                : System.IO.Path.GetFileName(path);
            var item = new RepoItem(path, display.Length > 0 ? display : System.IO.Path.GetFileName(path), preselect)
            {
                SizeText = "Calculating...",
            };
            item.PropertyChanged += (_, _) => RefreshNextState();
            Repos.Add(item);
            added.Add(item);
        }

        Status = $"Found {found.Count} repositories. Calculating sizes…";
        RefreshNextState();
        // If every found path was already listed, added is empty and the status goes straight to
        // ready.
        await EstimateSizesAsync(added);
    }

    /// <summary>Size each repository in the background while the UI stays responsive,
    /// updating each row as numbers come in.</summary>
    private async Task EstimateSizesAsync(IReadOnlyList<RepoItem> items)
    {
        _sizeCts?.Cancel();
        _sizeCts = new CancellationTokenSource();
        var ct = _sizeCts.Token;

        for (var i = 0; i < items.Count; i++)
        {
            // A run that a newer run has replaced stops before its next row, so it does not
            // overwrite the newer Status.
            if (ct.IsCancellationRequested) return;
            var item = items[i];
            Status = $"Calculating repository sizes ({i + 1} of {items.Count})...";
            var bytes = await Task.Run(() => Operations.GitRepoFinder.EstimateBytes(item.Path, ct));
            // Sizes of 1 GiB or more show in GB, smaller ones in MB: 1,610,612,736 bytes gives 1.5
            // GB and 524,288,000 gives 500 MB.
            item.SizeText = bytes >= 1024L * 1024 * 1024
                ? $"{bytes / (1024.0 * 1024 * 1024):N1} GB"
                : $"{bytes / (1024.0 * 1024):N0} MB";
        }

        // Counts all listed rows, not just this batch.
        if (!ct.IsCancellationRequested)
            Status = $"Found {Repos.Count} repositories. Size estimates ready.";
    }

    public override void OnLeave()
    {
        // Opting out saves an empty list, so the next OnEnterAsync leaves the checkbox clear.
        _state.Config.LocalReposToCopy = WantLocalRepos ? SelectedPaths.ToList() : [];
    }

    public void Dispose() => _sizeCts?.Dispose();
}
