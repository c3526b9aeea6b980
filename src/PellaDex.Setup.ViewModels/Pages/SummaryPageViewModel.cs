/*
 * Lists the chosen settings before installing and blocks Install while the validator reports
 * problems. Both lists are rebuilt from the current config each time the page is entered, so they
 * reflect the config at that moment.
 */
using System.Collections.ObjectModel;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class SummaryPageViewModel : PageViewModel
{
    private readonly WizardState _state;

    public ObservableCollection<string> Lines { get; } = [];
    public ObservableCollection<string> Problems { get; } = [];

    public SummaryPageViewModel(WizardState state) => _state = state;

    public override string Title => "Ready to install";
    public override string Subtitle => "Check your choices. Nothing is installed until you select Install.";

    /// <summary>
    /// A clean install gets a label that warns everything will be deleted.
    /// </summary>
    public override string NextText => _state.Kind == InstallKind.Clean ? "Delete everything and install" : "Install";

    public bool HasProblems => Problems.Count > 0;

    public override bool CanGoNext => Problems.Count == 0;

    public override System.Threading.Tasks.Task OnEnterAsync()
    {
        var config = _state.Config;

        Lines.Clear();
        Problems.Clear();

        Lines.Add("Address: " + config.OpenUrl);
        // An empty time zone shows the UTC default label.
        Lines.Add("Time zone: " + (config.Timezone.Length > 0 ? config.Timezone : "UTC (default)"));
        Lines.Add("Start automatically with Docker: " + (config.AutoStart ? "yes" : "no"));
        // h2 shows as built-in; any other engine shows as the engine name at host:port/database
        // name.
        Lines.Add("Database: " + (config.DbEngine == "h2"
            ? "built-in"
            : $"{config.DbEngine} at {config.DbHost}:{config.DbPort}/{config.DbName}"));

        if (config.LocalReposToCopy.Count > 0)
            Lines.Add($"Repositories to copy in: {config.LocalReposToCopy.Count}");
        if (config.SetupSshKey)
            Lines.Add("SSH key for private repositories: yes (" + config.SshHost + ")");
        if (config.TrustStorePath.Length > 0)
            Lines.Add("Company trust store: " + config.TrustStorePath);
        if (config.LargeCodebase)
            Lines.Add($"Large codebase tuning: yes ({config.MemoryPercent}% of memory)");
        Lines.Add("Version: " + config.ImageTag);

        if (_state.Kind == InstallKind.Clean)
            Lines.Add("Existing PellaDex, its image and ALL its data will be deleted first.");

        // The whole config is validated, not only one page's fields, and each problem's message is
        // listed.
        foreach (var problem in ConfigValidator.Validate(config))
            Problems.Add(problem.Message);

        // HasProblems and CanGoNext are raised by hand, because filling the collection does not
        // notify them.
        OnPropertyChanged(nameof(HasProblems));
        RaiseCanGoNext();
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
